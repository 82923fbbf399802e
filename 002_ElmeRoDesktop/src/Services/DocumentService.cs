using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using ElmeRo.Core.Billing;
using ElmeRo.Core.Platform;

namespace ElmeRo.Desktop.Services;

/// <summary>
/// Receipts and invoices on paper and on disk: printed through the print dialog, PDFs opened in
/// the default viewer, files saved through the save dialog.
/// </summary>
public sealed class DocumentService : IDocumentService
{
    /// <summary>80 mm till paper in device-independent units (1/96 inch).</summary>
    private const double ReceiptWidth = 80 / 25.4 * 96;

    private readonly WpfFileSaver _files = new();

    /// <summary>Lays the blocks out on the document's paper and prints them; false when the print dialog is dismissed.</summary>
    public bool Print(PrintableDocument document)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
        {
            return false;
        }
        var receipt = document.Paper == PaperKind.Receipt80;
        var flow = Build(document, receipt ? ReceiptWidth : dialog.PrintableAreaWidth, dialog.PrintableAreaHeight, receipt);
        dialog.PrintDocument(((IDocumentPaginatorSource)flow).DocumentPaginator, document.Name);
        return true;
    }

    /// <summary>
    /// Writes the PDF to the app's temp folder under its file name (overwriting one of that name)
    /// and opens it with the default viewer.
    /// </summary>
    public async Task OpenPdfAsync(byte[] pdf, string fileName)
    {
        var dir = Path.Combine(Path.GetTempPath(), "ElmeRo");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, Path.GetFileName(fileName));
        await File.WriteAllBytesAsync(path, pdf);
        _files.Open(path);
    }

    /// <summary><paramref name="filterLabel"/> is the dialog's whole filter, e.g. "CSV (*.csv)|*.csv".</summary>
    public async Task<string?> SaveAsync(byte[] content, string suggestedName, string filterLabel)
    {
        var dialog = new SaveFileDialog
        {
            FileName = suggestedName,
            Filter = filterLabel,
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(Application.Current?.MainWindow) != true)
        {
            return null;
        }
        await File.WriteAllBytesAsync(dialog.FileName, content);
        return dialog.FileName;
    }

    private static FlowDocument Build(PrintableDocument document, double pageWidth, double pageHeight, bool receipt)
    {
        var flow = new FlowDocument
        {
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            PagePadding = new Thickness(receipt ? 12 : 54),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = Application.Current?.TryFindResource("AppFont") as FontFamily ?? new FontFamily("Segoe UI"),
            FontSize = receipt ? 11 : 12,
            Foreground = Brushes.Black,
            Background = Brushes.White,
            FlowDirection = document.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };
        foreach (var block in document.Blocks)
        {
            switch (block)
            {
                case PrintHeading heading:
                    flow.Blocks.Add(new Paragraph(new Run(heading.Text))
                    {
                        FontSize = heading.Size,
                        FontWeight = FontWeights.Bold,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 6),
                    });
                    break;
                case PrintParagraph paragraph:
                    flow.Blocks.Add(new Paragraph(new Run(paragraph.Text))
                    {
                        TextAlignment = paragraph.Centered ? TextAlignment.Center : TextAlignment.Left,
                        FontWeight = paragraph.Bold ? FontWeights.Bold : FontWeights.Normal,
                    });
                    break;
                case PrintRows rows:
                    flow.Blocks.Add(Table(2, null, rows.Rows.Select(r => new[]
                    {
                        Cell(r.Label, r.Strong),
                        // A value marked left to right (a number, a phone) keeps that order in a right-to-left sheet.
                        Cell(r.Value, r.Strong, r.LeftToRight ? FlowDirection.LeftToRight : null),
                    })));
                    break;
                case PrintTable table:
                    flow.Blocks.Add(Table(table.Headers.Count,
                        table.Headers.Select(h => Cell(h, bold: true)),
                        table.Rows.Select(r => r.Select(v => Cell(v)))));
                    break;
            }
        }
        return flow;
    }

    /// <summary>A table of equal columns, with an optional shaded header row.</summary>
    private static Table Table(int columns, IEnumerable<TableCell>? header, IEnumerable<IEnumerable<TableCell>> rows)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 10) };
        for (var i = 0; i < columns; i++)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        }
        var group = new TableRowGroup();
        if (header is not null)
        {
            var top = new TableRow { Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)) };
            foreach (var cell in header) top.Cells.Add(cell);
            group.Rows.Add(top);
        }
        foreach (var cells in rows)
        {
            var row = new TableRow();
            foreach (var cell in cells) row.Cells.Add(cell);
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        return table;
    }

    private static TableCell Cell(string text, bool bold = false, FlowDirection? direction = null)
    {
        var cell = new TableCell(new Paragraph(new Run(text)) { Margin = new Thickness(0) })
        {
            Padding = new Thickness(4, 2, 4, 2),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        };
        if (direction is { } flow)
        {
            cell.FlowDirection = flow;
        }
        return cell;
    }
}
