/*
 * Drives the gym's "my plan" page in one of two modes fixed at construction. With the V2 flag on,
 * one billing call fills the plan tiles, limits, banner, invoices and history together through
 * ApplyV2. With it off, the newest legacy subscription record fills the tiles, and a separate
 * paged query fills the history. LoadAsync is the entry point and does nothing when the session
 * role may not see the plan. Tiles, History and Invoices are rebuilt from scratch on each load,
 * and errors from every API call land in Error instead of propagating.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Billing;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Platform;

namespace ElmeRo.Core.ViewModels.Billing;

/// <summary>
/// My plan page — current plan tiles, plan history and platform invoices.
/// Uses the legacy subscription records when V2 is off.
/// </summary>
public sealed partial class MyPlanViewModel : DialogPageViewModel
{
    private readonly IBillingApi _api;
    private readonly IDocumentService _docs;
    /// <summary>
    /// Read only through Today, so an injected TimeProvider controls every day count.
    /// </summary>
    private readonly TimeProvider _clock;

    public MyPlanViewModel(IBillingApi api, ISessionContext session, ILocalizer loc,
        FeatureFlags flags, TimeProvider clock, IDocumentService docs) : base(loc)
    {
        _api = api;
        _docs = docs;
        _clock = clock;
        IsV2 = flags.IsV2;
        // A missing session passes a null role to the access check. Every load path returns early
        // when this is false.
        IsAllowed = BillingAccess.CanSeeMyPlan(session.Current?.Role);
        // The pager is handed LoadHistoryAsync, so page changes re-run the legacy history query
        // with the pager's current Page and PerPage.
        Pager = new PagerViewModel(loc, LoadHistoryAsync, 25);
    }

    public bool IsV2 { get; }
    public bool IsAllowed { get; }
    public PagerViewModel Pager { get; }

    public ObservableCollection<InfoTile> Tiles { get; } = new();
    public ObservableCollection<PlanHistoryRow> History { get; } = new();
    public ObservableCollection<PlatformInvoiceRow> Invoices { get; } = new();

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsBusy))] private bool _isLoading;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasPlan))] private string? _planName;
    [ObservableProperty] private string? _planDescription;
    [ObservableProperty] private Badge? _planStatus;
    [ObservableProperty] private string? _limits;   // shown only when the plan carries them
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasBanner))] private string? _banner;
    /// <summary>
    /// Stays "Orange" until BannerFor sets it. The tone is set even when there is no banner text.
    /// </summary>
    [ObservableProperty] private string _bannerTone = "Orange";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsBusy))] private bool _isWorking;

    /// <summary>
    /// Loading and a PDF download share one busy flag, so the view stays blocked while either is
    /// running.
    /// </summary>
    public bool IsBusy => IsLoading || IsWorking;
    public bool HasPlan => PlanName is not null;
    public bool HasBanner => Banner is not null;
    /// <summary>
    /// Computed from the collections, which raise no change for these properties, so loaders raise
    /// HasHistory and HasInvoices by hand after each rebuild.
    /// </summary>
    public bool HasHistory => History.Count > 0;
    public bool HasInvoices => Invoices.Count > 0;
    public string Subtitle => Loc["MyPlan_Subtitle"];
    /// <summary>
    /// Uses the local date, not UTC, so day counts change at local midnight.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    /* ──────── load ──────── */

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (!IsAllowed) return;
        IsLoading = true;
        Error = null;
        try
        {
            if (IsV2)
            {
                var gym = await _api.GetMyGymBillingAsync();
                ApplyV2(gym);
                // Returning inside try still runs the finally, so IsLoading is cleared on this
                // path too.
                return;
            }
            // legacy — the "current" subscription record + the paged history below
            var page = await _api.GetMyGymSubscriptionsAsync(1, 1);
            ApplyLegacyCurrent(page.Rows.OrderByDescending(r => BillingMath.FormatDay(r.ExpairDate),
                StringComparer.Ordinal).FirstOrDefault());
            await LoadHistoryAsync();
        }
        catch (Exception ex) { Error = BillingMath.ErrorMessage(ex, Loc); }
        finally { IsLoading = false; }
    }

    private async Task LoadHistoryAsync()
    {
        // Also guards calls coming from the pager, which can fire outside LoadAsync.
        if (IsV2 || !IsAllowed) return;   // V2 carries the history already
        try
        {
            var page = await _api.GetMyGymSubscriptionsAsync(Pager.Page, Pager.PerPage);
            // Cleared only after the fetch succeeds, so a failed request leaves the previous page
            // visible.
            History.Clear();
            foreach (var s in page.Rows)
            {
                var status = LegacyStatus(s);
                // Legacy rows carry no price or invoice, so both are empty, and the final flag is
                // false, while V2 rows pass true.
                History.Add(new PlanHistoryRow(
                    PlanNameOf(s),
                    new Badge(SubscriptionRules.Label(status, Loc), SubscriptionRules.Tone(status)),
                    BillingMath.FormatDay(s.StartDate), BillingMath.FormatDay(s.ExpairDate),
                    Alerts(s.IsSms, s.IsWhatsapp), "", "", false));
            }
            Pager.Apply(page);
            OnPropertyChanged(nameof(HasHistory));
        }
        catch (Exception ex) { Error = BillingMath.ErrorMessage(ex, Loc); }
    }

    private string Alerts(bool sms, bool whatsapp)
    {
        var parts = new List<string>();
        if (sms) parts.Add(Loc["Subs_Sms"]);
        if (whatsapp) parts.Add(Loc["Subs_Whatsapp"]);
        // With both channels on, the result is the two localized names joined as "A · B". With
        // neither, it is a dash.
        return parts.Count == 0 ? "—" : string.Join(" · ", parts);
    }

    private string PlanNameOf(LegacyGymSubscription s) =>
        s.Card?.Name ?? Loc.Format("MyPlan_PlanFallback", s.CardId?.ToString(CultureInfo.InvariantCulture) ?? "?");

    public SubscriptionStatus LegacyStatus(LegacyGymSubscription s)
    {
        // Checks run in this order, so an inactive record reads Inactive even when its expiry date
        // is in the future.
        if (!s.IsActive) return SubscriptionStatus.Inactive;
        var days = BillingMath.DaysUntil(s.ExpairDate, Today);
        // A missing or unparsable expiry counts as Expired. A result of 0 through 3 is Expiring,
        // so 3 days out is Expiring and 4 days out is Active.
        if (days is null or < 0) return SubscriptionStatus.Expired;
        return days <= 3 ? SubscriptionStatus.Expiring : SubscriptionStatus.Active;
    }

    private void ApplyLegacyCurrent(LegacyGymSubscription? s)
    {
        Tiles.Clear();
        Banner = null;                    // V2-only alert, reset whatever the mode
        // With no record, only PlanName is cleared, which turns HasPlan off.
        if (s is null) { PlanName = null; return; }
        PlanName = PlanNameOf(s);
        var status = LegacyStatus(s);
        PlanStatus = new Badge(SubscriptionRules.Label(status, Loc), SubscriptionRules.Tone(status));

        // "Remaining days": the record has no usage counter — counted from
        // expire_date only.
        decimal? price = decimal.TryParse(s.Card?.Price, NumberStyles.Number, CultureInfo.InvariantCulture,
            out var p) ? p : null;
        // Clamped at zero, so a record that expired 5 days ago shows 0, not -5.
        var daysLeft = Math.Max(0, BillingMath.DaysUntil(s.ExpairDate, Today) ?? 0);
        Tiles.Add(new InfoTile(Loc["Billing_Field_Price"], price is null ? "—" : BillingMath.Money(price, Loc), "Payment24", "Accent.Brand"));
        Tiles.Add(new InfoTile(Loc["Billing_Field_StartDate"], BillingMath.FormatDay(s.StartDate), "CalendarLtr24", "Accent.Indigo"));
        Tiles.Add(new InfoTile(Loc["Billing_Field_ExpiresAt"], BillingMath.FormatDay(s.ExpairDate), "CalendarCancel24", "Accent.Grape"));
        // Tile order matches ApplyV2, so the view gets the same four tiles in either mode.
        Tiles.Add(new InfoTile(Loc["Billing_Field_DaysLeft"], s.IsActive ? Overview.Formatters.Number(daysLeft) : "—", "Clock24", "Accent.Orange"));
    }

    public void ApplyV2(GymBilling b)
    {
        Tiles.Clear();
        Invoices.Clear();
        History.Clear();
        var sub = b.Subscription;

        // A gym with neither a plan nor a subscription shows the empty state and no banner.
        if (b.Plan is null && sub is null)
        {
            PlanName = null;
            Banner = null;
        }
        else
        {
            // A subscription without a plan still shows a plan name, using the fallback text with
            // "?".
            PlanName = b.Plan?.Name ?? Loc.Format("MyPlan_PlanFallback", b.Plan?.Id.ToString(CultureInfo.InvariantCulture) ?? "?");
            // A description that is empty in the current language is treated as absent.
            PlanDescription = b.Plan?.Description?.In(Loc.Language) is { Length: > 0 } d ? d : null;
            PlanStatus = sub?.Status is { } ps
                ? new Badge(BillingMath.PlanStatusLabel(ps, Loc), BillingMath.PlanStatusTone(ps))
                : null;
            // A DaysLeft of null shows a dash on the tile, unlike 0, which shows "0". Negative
            // values show as 0.
            var daysLeft = Math.Max(0, sub?.DaysLeft ?? 0);

            Tiles.Add(new InfoTile(Loc["Billing_Field_Price"],
                b.Plan?.Price is null ? "—" : BillingMath.Money(b.Plan.Price, Loc), "Payment24", "Accent.Brand"));
            Tiles.Add(new InfoTile(Loc["Billing_Field_StartDate"], BillingMath.FormatDay(sub?.StartDate), "CalendarLtr24", "Accent.Indigo"));
            Tiles.Add(new InfoTile(Loc["Billing_Field_ExpiresAt"], BillingMath.FormatDay(sub?.ExpiresAt), "CalendarCancel24", "Accent.Grape"));
            Tiles.Add(new InfoTile(Loc["Billing_Field_DaysLeft"],
                sub?.DaysLeft is null ? "—" : Overview.Formatters.Number(daysLeft), "Clock24", "Accent.Orange"));

            Limits = LimitsText(b.Plan);
            (Banner, BannerTone) = BannerFor(sub, Loc);
        }

        foreach (var inv in b.Invoices ?? [])
            Invoices.Add(new PlatformInvoiceRow(inv.Id, inv.Number ?? $"#{inv.Id}",
                inv.PeriodStart is null && inv.PeriodEnd is null
                    ? "—" : $"{BillingMath.FormatDay(inv.PeriodStart)} → {BillingMath.FormatDay(inv.PeriodEnd)}",
                BillingMath.Money(inv.Total, Loc), BillingMath.Money(inv.Balance, Loc),
                inv.Balance > 0 && inv.Status != "void",
                new Badge(BillingMath.StatusLabel(inv.Status, Loc), BillingMath.InvoiceStatusTone(inv.Status)),
                BillingMath.FormatDateTime(inv.IssuedAt), PdfCommand));

        foreach (var h in b.History ?? [])
            History.Add(new PlanHistoryRow(
                h.Plan?.Name ?? Loc.Format("MyPlan_PlanFallback", h.Plan?.Id.ToString(CultureInfo.InvariantCulture) ?? "?"),
                new Badge(BillingMath.PlanStatusLabel(h.Status, Loc), BillingMath.PlanStatusTone(h.Status)),
                BillingMath.FormatDay(h.StartDate), BillingMath.FormatDay(h.ExpiresAt),
                "", h.Price is null ? "—" : BillingMath.Money(h.Price, Loc), h.Invoice?.Number ?? "—", true));

        OnPropertyChanged(nameof(HasHistory));
        OnPropertyChanged(nameof(HasInvoices));
    }

    private string? LimitsText(GymPlan? plan) =>
        plan is null || (plan.MaxPlayers is null && plan.MaxStaff is null) ? null
            : Loc.Format("MyPlan_MaxPlayers", LimitValue(plan.MaxPlayers)) + " · " + Loc.Format("MyPlan_MaxStaff", LimitValue(plan.MaxStaff));

    /// <summary>Banner logic — expired/grace/suspended → red; trial/active within 14 days → orange.</summary>
    public static (string? Text, string Tone) BannerFor(GymPlanState? sub, ILocalizer loc)
    {
        if (sub is null) return (null, "Orange");
        if (sub.Status is "grace" or "expired" or "suspended")
            return (loc["MyPlan_Banner_" + sub.Status], "Red");
        // The day count is clamped in the text, so an active plan with DaysLeft of -2 reads as 0
        // days.
        if (sub.DaysLeft is { } d && d <= BillingMath.PlanWarningDays && sub.Status is "active" or "trial")
            return (loc.Format("MyPlan_Banner_soon", Overview.Formatters.Number(Math.Max(0, d))), "Orange");
        return (null, "Orange");
    }

    [RelayCommand]
    private async Task PdfAsync(string? arg)
    {
        // The argument is "id-lang", for example "42-en". An id with no suffix, or any suffix
        // other than "en", uses "ar".
        if (string.IsNullOrEmpty(arg)) return;
        var bits = arg.Split('-');
        // A non-numeric id ends the command without any error message.
        if (!int.TryParse(bits[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)) return;
        var lang = bits.Length > 1 && bits[1] == "en" ? "en" : "ar";
        IsWorking = true;
        Error = null;
        try
        {
            var file = await _api.GetPlatformInvoicePdfAsync(id, lang);
            // The file name prefers the invoice number shown in the list and falls back to the id.
            var number = Invoices.FirstOrDefault(i => i.Id == id)?.Number ?? id.ToString(CultureInfo.InvariantCulture);
            await _docs.OpenPdfAsync(file, $"{InvoiceDetailViewModel.FileSafe(number)}-{lang}.pdf");
        }
        catch (Exception ex) { Error = BillingMath.ErrorMessage(ex, Loc); }
        finally { IsWorking = false; }
    }

    protected override void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(Subtitle));
        Pager.Refresh();
        // The reload is not awaited. LoadAsync records its own failures in Error.
        _ = LoadAsync();
    }

    /// <summary>
    /// 0 is a real limit and prints as "0". Only null reads as unlimited.
    /// </summary>
    private string LimitValue(int? v) => v is { } x ? Overview.Formatters.Number(x) : Loc["MyPlan_Unlimited"];
}
