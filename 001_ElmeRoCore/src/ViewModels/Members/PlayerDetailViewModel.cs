/*
 * Builds the state for one member's detail page. The constructor adds an info tab and one tab per
 * permitted list, and gives each tab a loader delegate that fetches a list for the member, caches
 * it and calls Apply. Apply rebuilds every display property from Member and the four cached lists.
 * LoadAsync refreshes only the member record; SelectTab marks a tab and asks it to load; RetryTab
 * reloads it. All requests use one cancellation source, which Dispose cancels. A language change
 * reruns Apply and rebuilds any stored page error.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Members;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.ViewModels.Members;

/// <summary>
/// Full-screen member page (<c>views.players-detail</c>). Construction adds
/// only the tabs the user may see — each section is gated on its own
/// permission string and the rest are skipped. All text is built in code and
/// refreshed on a language change.
/// </summary>
public sealed partial class PlayerDetailViewModel : ViewModelBase
{
    private readonly IMembersApi _api;
    private readonly Access _access;
    private readonly TimeProvider _clock;
    /// <summary>
    /// One token source is shared by LoadAsync, tab loads and tab retries, so the single Cancel in
    /// Dispose reaches every request started from this page.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// The raw exception is kept so OnLanguageChanged can rebuild the Error text in the new
    /// language. It is cleared at the start of each LoadAsync.
    /// </summary>
    private Exception? _loadError;

    /// <summary>
    /// These caches are filled by the tab loaders. They start empty so Apply can run before any tab
    /// has loaded and simply yield empty rows.
    /// </summary>
    private IReadOnlyList<Subscription> _subs = [];
    private IReadOnlyList<Debt> _debts = [];
    private IReadOnlyList<Invoice> _invoices = [];
    private IReadOnlyList<WeightEntry> _weights = [];

    public PlayerDetailViewModel(
        IMembersApi api,
        Access access,
        Member member,
        ILocalizer loc,
        TimeProvider clock) : base(loc)
    {
        _api = api;
        _access = access;
        _clock = clock;
        Member = member;

        // The info tab is added unconditionally, so it is always Tabs[0]. Its content comes from
        // Member, so its loader completes at once.
        Tabs.Add(Tab("info", _ => Task.CompletedTask));

        if (access.Can("subscriptions list"))
        {
            Tabs.Add(Tab("subscriptions", async ct =>
            {
                // Each loader stores its list and then calls Apply, which re-derives every display
                // property, not only this tab's rows.
                _subs = await api.PlayerSubscriptionsAsync(member.Id, ct);
                Apply();
            }));
        }

        // Invoices need both the V2 API flavor and the permission; on other flavors the tab is
        // never created, even with permission.
        if (api.Flavor == ApiFlavor.V2 && access.Can("invoices list"))
        {
            Tabs.Add(Tab("invoices", async ct =>
            {
                _invoices = await api.PlayerInvoicesAsync(member.Id, ct);
                Apply();
            }));
        }

        if (access.Can("debts list"))
        {
            Tabs.Add(Tab("debts", async ct =>
            {
                _debts = await api.PlayerDebtsAsync(member.Id, ct);
                Apply();
            }));
        }

        if (access.Can("weight histories list"))
        {
            Tabs.Add(Tab("weight", async ct =>
            {
                _weights = await api.PlayerWeightsAsync(member.Id, ct);
                Apply();
            }));
        }

        // Indexing is safe because info is always present. Selecting it directly, without
        // SelectTab, skips EnsureLoadedAsync; info has nothing to fetch. The following Apply also
        // sets the first tab labels.
        Tabs[0].IsSelected = true;
        SelectedTab = Tabs[0];
        Apply();
    }

    /// <summary>
    /// Describe turns a tab's load exception into localized text. Empty is evaluated when called,
    /// so it reads the caches as they are then. Weight checks the derived WeightSeries rather than
    /// _weights, so it counts as empty whenever PlayerMath.WeightSeries yields no points. Info and
    /// unknown keys are never empty.
    /// </summary>
    private DetailTabViewModel Tab(string key, Func<CancellationToken, Task> load) => new(key, load)
    {
        Describe = ex => ApiErrors.Describe(ex, Loc),
        Empty = () => key switch
        {
            "subscriptions" => _subs.Count == 0,
            "invoices" => _invoices.Count == 0,
            "debts" => _debts.Count == 0,
            "weight" => WeightSeries.Count == 0,
            _ => false,
        },
    };

    public ObservableCollection<DetailTabViewModel> Tabs { get; } = new();

    public Member Member { get; private set; }

    /// <summary>
    /// Changing the selected tab raises change notifications for the five Is* flags, which the view
    /// uses to switch content.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsInfo), nameof(IsSubscriptions),
        nameof(IsInvoices), nameof(IsDebts), nameof(IsWeight))]
    private DetailTabViewModel? _selectedTab;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private string _initials = "";

    [ObservableProperty]
    private string _phone = "";

    [ObservableProperty]
    private Badge _status = new("", "Accent.Gray");

    [ObservableProperty]
    private string? _daysLeft;

    [ObservableProperty]
    private IReadOnlyList<InfoLine> _info = [];

    [ObservableProperty]
    private IReadOnlyList<SubscriptionRowViewModel> _subscriptions = [];

    [ObservableProperty]
    private IReadOnlyList<DebtRowViewModel> _debtRows = [];

    [ObservableProperty]
    private IReadOnlyList<InvoiceRowViewModel> _invoiceRows = [];

    [ObservableProperty]
    private IReadOnlyList<WeightRowViewModel> _weightRows = [];

    [ObservableProperty]
    private string _debtTotal = "";

    [ObservableProperty]
    private string _invoiceTotal = "";

    [ObservableProperty]
    private string _invoicePaid = "";

    [ObservableProperty]
    private string _invoiceBalance = "";

    /// <summary>
    /// Points stay in the order PlayerMath.WeightSeries returns them; WeightRows lists the same
    /// points reversed.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<(string Date, double Kg)> _weightSeries = [];

    // --- Callbacks wired by the host ---

    public Action<Member>? EditRequested { get; init; }
    public Action<Member>? RemoveRequested { get; init; }
    public Action<Member>? DeleteRequested { get; init; }
    public Action? BackRequested { get; init; }

    // --- Permission gates ---

    public bool CanEdit => _access.Can("update players");
    /// <summary>
    /// These gates query Access on each read and raise no change notification of their own.
    /// </summary>
    public bool CanRemove => _access.Can("remove players from gym");
    public bool CanDelete => _access.Can("delete players");

    // --- Tab visibility ---

    public bool IsInfo => SelectedTab?.Key == "info";
    public bool IsSubscriptions => SelectedTab?.Key == "subscriptions";
    public bool IsInvoices => SelectedTab?.Key == "invoices";
    public bool IsDebts => SelectedTab?.Key == "debts";
    public bool IsWeight => SelectedTab?.Key == "weight";

    /// <summary>The outer page-error state, distinct from a tab's own error.</summary>
    public bool HasError => Error is not null;

    /// <summary>Refreshes the member record. The current tab is not touched.</summary>
    public async Task LoadAsync()
    {
        // IsLoading is set and the old error cleared before the await, so the view shows loading
        // rather than a stale error.
        IsLoading = true;
        Error = null;
        _loadError = null;

        try
        {
            // The refreshed record replaces Member and Apply re-derives the header, status and
            // info lines. The cached tab lists are kept, so no tab reloads.
            Member = await _api.PlayerAsync(Member.Id, _cts.Token);
            Apply();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Cancellation is swallowed in the catch above. Any other failure keeps the previous
            // Member and is stored both raw and as localized text.
            _loadError = ex;
            Error = ApiErrors.Describe(ex, Loc);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so IsLoading never stays set.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private Task Retry() => LoadAsync();

    [RelayCommand]
    private Task SelectTab(DetailTabViewModel? tab)
    {
        // A null tab is ignored, leaving the current selection unchanged.
        if (tab is null)
        {
            return Task.CompletedTask;
        }

        // When the tab is in Tabs, only it ends up flagged. A tab outside the collection leaves
        // every tab unflagged but still becomes SelectedTab.
        foreach (var t in Tabs)
        {
            t.IsSelected = ReferenceEquals(t, tab);
        }

        SelectedTab = tab;
        // The tab's load task is returned so the generated async command awaits it.
        return tab.EnsureLoadedAsync(_cts.Token);
    }

    /// <summary>
    /// A null tab yields a completed task instead of a null task.
    /// </summary>
    [RelayCommand]
    private Task RetryTab(DetailTabViewModel? tab) =>
        tab?.ReloadAsync(_cts.Token) ?? Task.CompletedTask;

    [RelayCommand] private void Edit() => EditRequested?.Invoke(Member);
    [RelayCommand] private void Remove() => RemoveRequested?.Invoke(Member);
    [RelayCommand] private void Delete() => DeleteRequested?.Invoke(Member);
    [RelayCommand] private void Back() => BackRequested?.Invoke();

    // --- Derivation ---

    private void Apply()
    {
        // Today comes from the injected TimeProvider, so status and days-left follow that clock
        // rather than the system time.
        var today = PlayerMath.Today(_clock);
        var member = Member;

        Name = MemberText.OrDash(member.Name, Loc);
        Initials = MemberText.Initials(member.Name);
        Phone = MemberText.OrDash(member.Phone, Loc);

        var latest = PlayerMath.Latest(member.Subscriptions);
        var status = PlayerMath.Status(latest, today);
        Status = new Badge(Loc[$"Players_Status_{MemberText.StatusKey(status)}"],
            MemberText.StatusAccent(status));
        // Set only for an Active status when DaysLeft returns a value. For example, 12 is
        // formatted through Players_DaysLeft, while an expired subscription gives null and the
        // info line then shows the status text alone.
        DaysLeft = status == SubscriptionStatus.Active && PlayerMath.DaysLeft(latest, today) is { } d
            ? Loc.Format("Players_DaysLeft", d)
            : null;

        var debt = PlayerMath.DebtOf(member);

        // Total debt label when the balance is null, balance label otherwise;
        // the amount only shows when positive.
        var balanceLabel = member.Balance is null ? "Players_D_totalDebt" : "Players_D_balance";

        // The order of these lines is the display order. Only phone and card number are marked
        // left-to-right.
        Info =
        [
            new InfoLine(Loc["Players_F_phone"], Phone, Ltr: true),
            new InfoLine(Loc["Players_F_cardNumber"], MemberText.OrDash(member.CardNumber, Loc), Ltr: true),
            new InfoLine(Loc["Players_F_gender"], MemberText.Gender(member.Gender, Loc), Ltr: false),
            new InfoLine(Loc["Players_F_city"], MemberText.OrDash(member.City?.Name, Loc), Ltr: false),
            new InfoLine(Loc["Players_F_birthday"], MemberText.Day(member.Birthday, Loc), Ltr: false),
            new InfoLine(Loc["Players_C_createdAt"], MemberText.Day(member.CreatedAt, Loc), Ltr: false),
            new InfoLine(Loc["Players_C_subscription"],
                DaysLeft is null ? Status.Text : $"{Status.Text} · {DaysLeft}", Ltr: false),
            new InfoLine(Loc[balanceLabel],
                debt > 0 ? Formatters.Money(debt, Loc) : Loc["Dash"], Ltr: false),
            new InfoLine(Loc["Players_F_notes"], MemberText.OrDash(member.Notes, Loc), Ltr: false),
        ];

        Subscriptions = _subs
            .Select(s =>
            {
                var st = PlayerMath.Status(s, today);
                return new SubscriptionRowViewModel(
                    MemberText.OrDash(s.Card?.Name, Loc),
                    MemberText.Day(s.StartDate, Loc),
                    MemberText.Day(s.ExpairDate, Loc),
                    new Badge(Loc[$"Players_Status_{MemberText.StatusKey(st)}"], MemberText.StatusAccent(st)));
            })
            .ToList();

        // The first amount falls back to Price when TotalPrice is null. The footer total comes
        // separately from PlayerMath.TotalDebt over all debts.
        DebtRows = _debts
            .Select(x => new DebtRowViewModel(
                MemberText.Day(x.CreatedAt, Loc),
                MemberText.OrDash(x.Details, Loc),
                Formatters.Money(x.TotalPrice ?? x.Price, Loc),
                Formatters.Money(x.Price, Loc)))
            .ToList();
        DebtTotal = Formatters.Money(PlayerMath.TotalDebt(_debts), Loc);

        // A null status is treated as "unpaid" for the label key, and the key is lowercased
        // invariantly, so "Paid" becomes Invoice_Status_paid. The accent receives the raw status.
        InvoiceRows = _invoices
            .Select(i => new InvoiceRowViewModel(
                MemberText.OrDash(i.Number, Loc),
                MemberText.Day(i.IssuedAt, Loc),
                Formatters.Money(i.Total, Loc),
                Formatters.Money(i.Balance, Loc),
                new Badge(Loc[$"Invoice_Status_{(i.Status ?? "unpaid").ToLowerInvariant()}"],
                    MemberText.InvoiceAccent(i.Status))))
            .ToList();

        var (invTotal, invPaid, invBalance) = PlayerMath.InvoiceTotals(_invoices);
        InvoiceTotal = Formatters.Money(invTotal, Loc);
        InvoicePaid = Formatters.Money(invPaid, Loc);
        InvoiceBalance = Formatters.Money(invBalance, Loc);

        // Rows show the series newest-last reversed. Kg uses "0.#" with the invariant culture, so
        // 72.46 becomes "72.5" and 80 becomes "80".
        WeightSeries = PlayerMath.WeightSeries(_weights);
        WeightRows = WeightSeries
            .Reverse()
            .Select(p => new WeightRowViewModel(p.Date,
                Loc.Format("Players_D_kg", p.Kg.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))))
            .ToList();

        // Tab labels are rebuilt on each Apply, which is how a language change relabels the tabs.
        foreach (var tab in Tabs)
        {
            tab.Label = Loc[$"Players_Tab_{tab.Key}"];
        }
    }

    protected override void OnLanguageChanged()
    {
        Apply();

        // Apply never touches Error, so a stored load failure is described again here in the new
        // language.
        if (_loadError is not null)
        {
            Error = ApiErrors.Describe(_loadError, Loc);
        }
    }

    public override void Dispose()
    {
        // Cancelling first signals pending requests before the base class disposes.
        _cts.Cancel();
        base.Dispose();
    }
}
