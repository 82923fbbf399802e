namespace ElmeRo.Core.Platform;

using System.Threading.Tasks;
using ElmeRo.Core.Billing;

/// <summary>
/// Where receipts leave the app: printed, saved to disk, or opened in the OS's PDF handler.
/// </summary>
public interface IDocumentService
{
    /// <summary>Prints the document; false when printing could not proceed.</summary>
    bool Print(PrintableDocument document);

    /// <summary>Opens the PDF in the OS default viewer.</summary>
    Task OpenPdfAsync(byte[] pdf, string fileName);

    /// <summary>Saves bytes through a save dialog; returns the path, or null if cancelled.</summary>
    Task<string?> SaveAsync(byte[] content, string suggestedName, string filterLabel);
}
