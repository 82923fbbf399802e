using ElmeRo.Core.Models;

namespace ElmeRo.Core.Api;

/// <summary>
/// One bundle of the filters/search/sort the operator sets on the Invoices screen.
/// </summary>
public sealed record InvoiceQuery(
    int Page = 1,
    int PerPage = 25,
    string Sort = "-issued_at",
    string? Status = null,
    string? Kind = null,
    string? From = null,
    string? To = null,
    bool Overdue = false,
    string? Search = null,
    int? PlayerId = null);

/// <summary>The page of invoices plus the optional summary.</summary>
public sealed record InvoicesPage(PageOf<Invoice> Page, InvoiceSummary? Summary);
