namespace ElmeRo.Core.Platform;

using ElmeRo.Core.Billing;

/// <summary>Запись платформенных действий документов в тестах: что сохранено/
/// показано/распечатано. <see cref="SaveResult"/> — результат выбора пути
/// сохранения (null — отмена диалога).</summary>
public sealed class RecordingDocumentService : IDocumentService
{
   public Task OpenPdfAsync(byte[] pdf, string fileName)
   {
      Opened.Add(fileName);
      return Task.CompletedTask;
   }

   public Task<string?> SaveAsync(byte[] content, string suggestedName, string filterLabel)
   {
      Saved.Add(suggestedName);
      // The file name is recorded even when SaveResult is null, so a cancelled save still appears
      // in Saved.
      return Task.FromResult(SaveResult);
   }

   public bool Print(PrintableDocument document)
   {
      Printed.Add(document);
      // Printing is always reported as successful.
      return true;
   }

   public List<string> Opened { get; } = [];
   public List<string> Saved { get; } = [];
   public List<PrintableDocument> Printed { get; } = [];
   public string? SaveResult { get; set; } = "saved.csv";
}
