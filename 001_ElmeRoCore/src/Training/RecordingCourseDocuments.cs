namespace ElmeRo.Core.Training;

/// <summary>Records the sheets and file names handed to it.</summary>
public sealed class RecordingCourseDocuments : ICourseDocuments
{
    /// <summary>
    /// Sheets and file names are kept in call order for later checks.
    /// </summary>
    public List<CoursePrintSheet> Printed { get; } = new();
    public List<string> Opened { get; } = new();
    /// <summary>
    /// Printing always reports success.
    /// </summary>
    public bool Print(CoursePrintSheet sheet) { Printed.Add(sheet); return true; }
    public Task OpenPdfAsync(byte[] pdf, string fileName) { Opened.Add(fileName); return Task.CompletedTask; }
}
