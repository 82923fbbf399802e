namespace ElmeRo.Core.Content;

/// <summary>The typed form before validation and the wire body. <see cref="MuscleId"/> is set only
/// for the full library — the workout editor's exercise picker sends name, details and image.</summary>
public sealed record ExerciseValues(
    string Name,
    string Details,
    UploadFile? Image,
    string VideoUrl,
    int? MuscleId,
    string Equipment);
