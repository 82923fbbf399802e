namespace ElmeRo.Core.Training;

using System.Threading.Tasks;

/// <summary>
/// Where a course sheet can go: the OS print pipeline, or the default PDF viewer.
/// </summary>
public interface ICourseDocuments
{
    /// <summary>Prints the sheet; false when it could not be printed.</summary>
    bool Print(CoursePrintSheet sheet);

    /// <summary>Opens the bytes in the default PDF handler.</summary>
    Task OpenPdfAsync(byte[] pdf, string fileName);
}
