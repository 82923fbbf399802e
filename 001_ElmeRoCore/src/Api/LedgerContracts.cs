/*
 * Immutable records that carry a ledger query's date range, paging and sort, and return loaded
 * hand-pay pages or cash summaries with truncation flags.
 */
using ElmeRo.Core.Finance;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.Api;

public sealed record LedgerQuery(DateRange Range, int Page = 1, int Take = 25, SortSpec? Sort = null, string? Details = null);

public sealed record HandPaysPage(Paginated<HandPayRow> Page, bool Truncated);

public sealed record CashSummaryLoad(CashSummary? Summary, bool Truncated, Exception? DebtsError);
