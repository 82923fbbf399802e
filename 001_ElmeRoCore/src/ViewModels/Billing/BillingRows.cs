/*
 * Immutable records holding preformatted text for plan-history and platform-invoice rows.
 */
namespace ElmeRo.Core.ViewModels.Billing;

using System.Windows.Input;

public sealed record PlanHistoryRow(
    string Plan, Badge Status, string Start, string End,
    string Alerts, string Price, string Invoice, bool V2 = false)
{
    /// <summary>
    /// Mirrors V2, so rows created without V2 set report false.
    /// </summary>
    public bool HasPrice => V2;
}

public sealed record PlatformInvoiceRow(
    int Id, string Number, string Period, string Total,
    string Balance, bool IsOwed, Badge Status, string Issued, ICommand? PdfCommand = null)
{
    /// <summary>
    /// These append a language suffix to Id, so Id 42 gives "42-ar" and "42-en".
    /// </summary>
    public string ArabicArg => $"{Id}-ar";
    public string EnglishArg => $"{Id}-en";
}
