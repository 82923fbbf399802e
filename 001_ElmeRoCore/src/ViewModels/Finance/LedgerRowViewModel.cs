using ElmeRo.Core.Finance;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.ViewModels.Finance;

/// <summary>
/// One ledger row, localized up front so the grid binds plain strings (the sentinel "—"
/// for a missing note or recorder) and culture-aware money.
/// </summary>
public sealed class LedgerRowViewModel
{
    public LedgerRowViewModel(LedgerEntry entry, ILocalizer loc)
    {
        Entry = entry;
        // Price is formatted once here, so a later change of localizer culture is not reflected in
        // this row.
        PriceText = Formatters.Money(entry.Price, loc);
    }

    public LedgerEntry Entry { get; }
    public int Id => Entry.Id;

    /// <summary>
    /// Whitespace-only details also show the dash; the null-forgiving is safe after that check.
    /// </summary>
    public string Details => string.IsNullOrWhiteSpace(Entry.Details) ? "—" : Entry.Details!;
    public string PriceText { get; }
    public string RecordedBy => string.IsNullOrWhiteSpace(Entry.Captain?.Name) ? "—" : Entry.Captain!.Name!;
    /// <summary>
    /// Only null or empty dates get the dash, unlike the whitespace checks above.
    /// </summary>
    public string Date => string.IsNullOrEmpty(Entry.CreatedAt) ? "—" : DebtMath.DateOnly(Entry.CreatedAt);
}
