/*
 * Turns subscription records into display-ready rows for the subscriptions screen.
 * SubscriptionRowViewModel builds its text, badges and dates either from a legacy Subscription,
 * checked against today's date, or from a SubscriptionV2, whose status comes from the record
 * itself. SubscriptionRowItem wraps one such row with its price and alert text, and copies the
 * owning page's permission flags and commands onto it. ExpiredPlayerRowViewModel is a separate row
 * for a player, built from that player's last subscription.
 */
using System.Windows.Input;
using ElmeRo.Core.Billing;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.ViewModels.Billing;

/// <summary>
/// One row, prerendered. <see cref="Legacy"/> or <see cref="V2"/> holds the record the row
/// was built from; the other members are the displayed text/badges.
/// </summary>
public sealed class SubscriptionRowViewModel
{
    /// <summary>
    /// Legacy rows get their status from the record and today's date, but DaysLeft and IsActive
    /// follow the record's own IsActive flag.
    /// </summary>
    public SubscriptionRowViewModel(ILocalizer loc, DateOnly today, Subscription s)
    {
        Id = s.Id;
        // Uses the foreign key first, then the loaded player's Id, and falls back to 0 when
        // neither is present.
        PlayerId = s.PlayerId ?? s.Player?.Id ?? 0;
        PlayerName = s.Player?.Name ?? loc.Format("Subs_PlayerFallback", PlayerId);
        PlayerPhone = s.Player?.Phone;
        CardId = s.CardId ?? s.Card?.Id;
        // The card's loaded name wins; if only an id is known a localized placeholder is used;
        // with neither the row shows an em dash.
        CardName = s.Card?.Name ?? (CardId is { } cid ? loc.Format("Cards_Fallback", cid) : "—");
        // The card's price text is parsed with invariant culture, so "1,200.50" becomes 1200.50;
        // null or unparseable text leaves Price null and PriceText empty.
        Price = decimal.TryParse(s.Card?.Price, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var price) ? price : null;
        Start = BillingMath.FormatDay(s.StartDate);
        End = BillingMath.FormatDay(s.ExpairDate);
        var status = SubscriptionRules.StatusOf(s, today);
        IsActive = s.IsActive;
        DaysLeft = s.IsActive ? Formatters.Number(SubscriptionRules.DaysLeft(s.NumberOfDaysLeft, s.ExpairDate, today)) : "—";
        Status = new Badge(SubscriptionRules.Label(status, loc), SubscriptionRules.Tone(status));
        IsSms = s.IsSms;
        IsWhatsapp = s.IsWhatsapp;
        EndDate = s.ExpairDate;
        Legacy = s;
    }

    /// <summary>
    /// V2 rows need no date because the server supplies the status and the days left.
    /// </summary>
    public SubscriptionRowViewModel(ILocalizer loc, SubscriptionV2 s)
    {
        Id = s.Id;
        PlayerId = s.PlayerId;
        PlayerName = s.Player?.Name ?? loc.Format("Subs_PlayerFallback", s.PlayerId);
        PlayerPhone = s.Player?.Phone;
        CardId = s.CardId ?? s.Card?.Id;
        CardName = s.Card?.Name ?? (CardId is { } cid ? loc.Format("Cards_Fallback", cid) : "—");
        // The subscription's own price takes precedence over the card's list price.
        Price = s.Price ?? s.Card?.Price;
        Start = BillingMath.FormatDay(s.StartDate);
        End = BillingMath.FormatDay(s.ExpiresAt);
        var status = SubscriptionRules.StatusOf(s.Status);
        // Every status except Expired counts as active here, and IsActive feeds the renew/edit
        // Target.
        IsActive = status != SubscriptionStatus.Expired;
        // Days are shown only while Active or Expiring and are clamped at zero, so a server value
        // of -3 displays "0".
        DaysLeft = s.DaysLeft is { } days && status is SubscriptionStatus.Active or SubscriptionStatus.Expiring
            ? Formatters.Number(Math.Max(0, days))
            : "—";
        Status = new Badge(SubscriptionRules.Label(status, loc), SubscriptionRules.Tone(status));
        IsSms = s.IsSms;
        IsWhatsapp = s.IsWhatsapp;
        EndDate = s.ExpiresAt;
        InvoiceId = s.InvoiceId ?? s.Invoice?.Id;
        InvoiceNumber = s.Invoice?.Number;
        // With no invoice status, InvoiceStatus stays null and no invoice badge is built.
        if (s.Invoice?.Status is { } invStatus)
            InvoiceStatus = new Badge(BillingMath.StatusLabel(invStatus, loc), BillingMath.InvoiceStatusTone(invStatus));
        V2 = s;
    }

    public int Id { get; }
    public int PlayerId { get; }
    public string PlayerName { get; }
    public string? PlayerPhone { get; }
    public int? CardId { get; }
    public string CardName { get; }
    public decimal? Price { get; }
    /// <summary>
    /// An empty string rather than null marks a missing price; SubscriptionRowItem.HasPrice tests
    /// its length.
    /// </summary>
    public string PriceText(ILocalizer loc) => Price is { } p ? BillingMath.Money(p, loc) : "";
    public string Start { get; }
    public string End { get; }
    public string? EndDate { get; }
    public bool IsActive { get; }
    public string DaysLeft { get; }
    public Badge Status { get; }
    public bool IsSms { get; }
    public bool IsWhatsapp { get; }
    public bool HasAlerts => IsSms || IsWhatsapp;
    public int? InvoiceId { get; }
    public string? InvoiceNumber { get; }
    public Badge? InvoiceStatus { get; }
    /// <summary>The legacy record this row was built from, if any.</summary>
    public Subscription? Legacy { get; }
    public SubscriptionV2? V2 { get; }

    /// <summary>The target the renew / edit / delete flows act on.</summary>
    public SubscriptionTarget Target => new(Id, PlayerId, PlayerName, CardId, IsActive, IsSms, IsWhatsapp, Legacy, EndDate);
}

/// <summary>A subscription row, formatted and ready to bind. <see cref="CanManage"/> and the
/// commands are taken from the owning page so rows never touch services.</summary>
public sealed class SubscriptionRowItem
{
    /// <summary>
    /// Without a page, both permissions are false and every command is null, so the row offers no
    /// actions.
    /// </summary>
    public SubscriptionRowItem(SubscriptionRowViewModel row, ILocalizer loc, SubscriptionsViewModel? page = null)
    {
        Row = row;
        PriceText = row.PriceText(loc);
        // Present labels are joined with " · "; when neither alert flag is set, the empty join is
        // replaced by an em dash.
        AlertsText = string.Join(" · ", new[]
        {
            row.IsSms ? loc["Subs_Sms"] : null,
            row.IsWhatsapp ? loc["Subs_Whatsapp"] : null,
        }.Where(s => s is not null)) is { Length: > 0 } joined ? joined : "—";

        // Permissions and commands are copied once, so later changes on the page do not reach rows
        // that already exist.
        CanManage = page?.CanManage ?? false;
        CanModify = page?.CanModify ?? false;
        RenewCommand = page?.RenewCommand;
        EditCommand = page?.EditCommand;
        DeleteCommand = page?.DeleteCommand;
        PrintReceiptCommand = page?.PrintReceiptCommand;
        OpenInvoiceCommand = page?.OpenInvoiceCommand;
    }

    public SubscriptionRowViewModel Row { get; }
    public string PriceText { get; }
    public bool HasPrice => PriceText.Length > 0;
    public string AlertsText { get; }
    public bool CanManage { get; }
    public bool CanModify { get; }

    /// <summary>Only v2 rows have an invoice to open.</summary>
    public bool IsV2 => Row.V2 is not null;

    public ICommand? RenewCommand { get; }
    public ICommand? EditCommand { get; }
    public ICommand? DeleteCommand { get; }
    public ICommand? PrintReceiptCommand { get; }
    public ICommand? OpenInvoiceCommand { get; }
}

/// <summary>Expired players tab row.</summary>
public sealed class ExpiredPlayerRowViewModel
{
    public ExpiredPlayerRowViewModel(ILocalizer loc, DateOnly today, ExpiredPlayer p,
        IReadOnlyList<PickerOption> cards)
    {
        PlayerName = p.Name ?? loc.Format("Subs_PlayerFallback", p.Id);
        PlayerPhone = p.Phone;
        Last = SubscriptionRules.LastSubscriptionOf(p);
        var cardId = Last?.CardId;
        // The card name comes first from the page's card options, then from the last
        // subscription's loaded card, then from an id placeholder.
        CardName = cards.FirstOrDefault(c => c.Id == cardId)?.Name
            ?? Last?.Card?.Name
            ?? (cardId is { } cid ? loc.Format("Cards_Fallback", cid) : "—");
        End = BillingMath.FormatDay(Last?.ExpairDate);
        var days = BillingMath.DaysUntil(Last?.ExpairDate, today);
        // Days until expiry are capped at zero and then negated, so -5 gives "5 days ago" and a
        // future date gives 0; an unknown date shows an em dash.
        Ended = days is null ? "—" : loc.Format("Subs_DaysAgo", Formatters.Number(Math.Abs(Math.Min(days.Value, 0))));
    }

    public string PlayerName { get; }
    public string? PlayerPhone { get; }
    public string CardName { get; }
    public string End { get; }
    public string Ended { get; }
    public Subscription? Last { get; }
    public bool CanRenew => Last is not null;
    /// <summary>
    /// The Renew button needs both a subscription to renew from and the page's permission.
    /// </summary>
    public bool ShowRenew => CanRenew && CanManage;
    /// <summary>
    /// Set by the page through an object initializer after the row is constructed.
    /// </summary>
    public bool CanManage { get; init; }
    public ICommand? RenewCommand { get; init; }
}
