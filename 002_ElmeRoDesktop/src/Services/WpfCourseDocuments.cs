/*
 * Prints a course sheet and opens PDFs for it. BuildDocument turns a CoursePrintSheet into a
 * flowing document at the printable page size. The document holds the title, optional gym line, a
 * meta line, optional notes, and a five-column table per day whose first column merges consecutive
 * rows of the same muscle group. Print shows the dialog and sends that document to it.
 * OpenPdfAsync writes given PDF bytes to a temp folder and opens them with the shell.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ElmeRo.Core.Training;

namespace ElmeRo.Desktop.Services;

using WpfPrintDialog = System.Windows.Controls.PrintDialog;

/// <summary>Native print/PDF service for the course print sheet.</summary>
public sealed class WpfCourseDocuments : ICourseDocuments
{
    /// <summary>
    /// Returns false if the dialog is cancelled, true once the document has been handed to the
    /// printer.
    /// </summary>
    public bool Print(CoursePrintSheet sheet)
    {
        var dialog = new WpfPrintDialog();
        if (dialog.ShowDialog() != true)
        {
            return false;
        }
        var document = BuildDocument(sheet, dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, sheet.Title);
        return true;
    }

    /// <summary>
    /// The page size comes from the caller (Print passes the printable area), and an infinite
    /// column width keeps the text in a single column. The font is looked up from the app's
    /// resources, with Segoe UI as the fallback when there is no application or resource.
    /// </summary>
    public static FlowDocument BuildDocument(CoursePrintSheet sheet, double pageWidth, double pageHeight)
    {
        var font = System.Windows.Application.Current?.TryFindResource("AppFont") as FontFamily ?? new FontFamily("Segoe UI");
        var doc = new FlowDocument
        {
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            PagePadding = new Thickness(54),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = font,
            FontSize = 12,
            Foreground = Brushes.Black,
            Background = Brushes.White,
            FlowDirection = sheet.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };
        doc.Blocks.Add(new Paragraph(new Run(sheet.Title)) { FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
        if (!string.IsNullOrEmpty(sheet.Gym))
        {
            doc.Blocks.Add(new Paragraph(new Run(sheet.Gym)) { Margin = new Thickness(0) });
        }
        // Meta pairs go on one line as bold "label: " followed by the value, separated by runs of
        // spaces. An empty list still adds an empty paragraph.
        var meta = new Paragraph { Margin = new Thickness(0, 6, 0, 10) };
        for (var i = 0; i < sheet.Meta.Count; i++)
        {
            if (i > 0)
            {
                meta.Inlines.Add(new Run("     "));
            }
            meta.Inlines.Add(new Run(sheet.Meta[i].Item1 + ": ") { FontWeight = FontWeights.SemiBold });
            meta.Inlines.Add(new Run(sheet.Meta[i].Item2));
        }
        doc.Blocks.Add(meta);
        if (sheet.Details is { } details)
        {
            doc.Blocks.Add(new Paragraph(new Run(details)));
        }
        if (sheet.EmptyText is { } empty)
        {
            doc.Blocks.Add(new Paragraph(new Run(empty)));
        }
        var border = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99));
        foreach (var day in sheet.Days)
        {
            // KeepWithNext stops a day heading from being left alone at the bottom of a page
            // without its table.
            doc.Blocks.Add(new Paragraph(new Run(day.Title)) { FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 6), KeepWithNext = true });
            var table = new Table { CellSpacing = 0, BorderBrush = border, BorderThickness = new Thickness(0.5) };
            // Star widths share the width in these proportions across the five columns, which the
            // header row and each full row fill.
            foreach (var width in new[] { 1.2, 2.0, 1.0, 0.9, 1.9 })
            {
                table.Columns.Add(new TableColumn { Width = new GridLength(width, GridUnitType.Star) });
            }
            var group = new TableRowGroup();
            var header = new TableRow { Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)) };
            foreach (var cell in sheet.Headers)
            {
                header.Cells.Add(Cell(cell, border, bold: true));
            }
            group.Rows.Add(header);
            for (var i = 0; i < day.Rows.Count; i++)
            {
                var row = day.Rows[i];
                var tr = new TableRow();
                // A row flagged FirstOfMuscle gets a cell spanning it and every following
                // unflagged row. For example, flags T,F,F,T,F give spans of 3 and 2. The other
                // rows add only four cells, since the spanned cell already takes their first
                // column.
                if (row.FirstOfMuscle)
                {
                    var span = 1;
                    while (i + span < day.Rows.Count && !day.Rows[i + span].FirstOfMuscle)
                    {
                        span++;
                    }
                    // A null muscle is shown as an empty merged cell.
                    var merged = Cell(row.Muscle ?? "", border);
                    merged.RowSpan = span;
                    tr.Cells.Add(merged);
                }
                tr.Cells.Add(Cell(row.Exercise, border));
                var scheme = Cell(row.Scheme, border);
                scheme.FlowDirection = FlowDirection.LeftToRight; // numbers stay Western
                tr.Cells.Add(scheme);
                tr.Cells.Add(Cell(row.Rest, border));
                tr.Cells.Add(Cell(row.Extra, border));
                group.Rows.Add(tr);
            }
            table.RowGroups.Add(group);
            doc.Blocks.Add(table);
        }
        doc.Blocks.Add(new Paragraph(new Run(sheet.Footer)) { Margin = new Thickness(0, 16, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)) });
        return doc;
    }

    /// <summary>
    /// Each cell wraps its text in a zero-margin paragraph, so the cell padding alone sets the
    /// spacing. Bold is used for header cells.
    /// </summary>
    private static TableCell Cell(string text, Brush border, bool bold = false)
    {
        var cell = new TableCell(new Paragraph(new Run(text)) { Margin = new Thickness(0) })
        {
            BorderBrush = border,
            BorderThickness = new Thickness(0.5),
            Padding = new Thickness(6, 4, 6, 4),
        };
        cell.FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal;
        return cell;
    }

    /// <summary>
    /// The file goes into an ElmeRo folder under the temp path; CreateDirectory does nothing if it
    /// exists. GetFileName drops any directory part of the name, so the write stays in that folder.
    /// A file of the same name is overwritten. Unlike WpfFileSaver.Open, failures here are not
    /// caught.
    /// </summary>
    public async Task OpenPdfAsync(byte[] pdf, string fileName)
    {
        var dir = Path.Combine(Path.GetTempPath(), "ElmeRo");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, Path.GetFileName(fileName));
        await File.WriteAllBytesAsync(path, pdf);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
