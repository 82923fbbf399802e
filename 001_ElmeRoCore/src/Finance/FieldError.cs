namespace ElmeRo.Core.Finance;

/// <summary>
/// A localisation key and its substitution arguments — how the Core layer reports a
/// validation failure without depending on the UI’s string resources.
/// </summary>
public sealed record FieldError(string Key, params object[] Args);
