/*
 * Drives the Security audit log page: the filter properties feed CurrentFilters, and its trimmed,
 * non-blank query is used both to fetch a page of entries with its facets and to export. Every
 * filter setter calls FiltersChanged, which refreshes the preset highlight and the filter count.
 * It then reloads at once or, for the typed search, IP and field boxes, after a cancellable delay
 * whose reload is posted back through the dispatcher. ApplyFilters sets many properties under the
 * _suppress flag so that only one reload runs, at the end. ReloadAsync drops stale results using a
 * version counter and a cancellation source, and on success rebuilds rows, facets and dropdown
 * options from the shared _entries and _facets. When IsUpgradeRequired is set, loading, reloading
 * and export all return early.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Formatting;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;
using ElmeRo.Core.Platform;
using ElmeRo.Core.Security;
using ElmeRo.Core.ViewModels;

namespace ElmeRo.Core.ViewModels.Security;

/// <summary>The Security audit log. Every filter reloads the first page (after a debounce
/// for the typed fields); the export downloads whatever the table is filtered to and
/// saves it through the platform's file saver. Deep links come in through
/// <see cref="Apply"/>.</summary>
public sealed partial class AuditLogViewModel : PageViewModelBase, IAcceptsArgument
{
    /// <summary>
    /// Sent as the page size with every log query; Pager.Page starts at 1, and ReloadAsync resets
    /// it to 1 by default.
    /// </summary>
    public const int PageSize = 25;

    private readonly ISecurityApi _api;
    private readonly PageServices _services;
    /// <summary>
    /// Fetched once by LoadAsync; it stays null if that fetch fails with anything but Forbidden,
    /// and BuildOptions then falls back to facet data and AuditMath.Surfaces.
    /// </summary>
    private AuditOptions? _options;
    /// <summary>
    /// Belongs to the newest reload; starting another reload cancels it, which aborts the older
    /// page request.
    /// </summary>
    private CancellationTokenSource? _reloadCts;
    private CancellationTokenSource? _debounceCts;
    /// <summary>
    /// While true, the property change handlers skip FiltersChanged and a sort change does not
    /// reload; ApplyFilters sets it around its batch of assignments.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// Raised by each reload, and a response is applied only if its version still equals this
    /// field, so a slower earlier request that finishes late is discarded.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Kept so that BuildRows can rebuild the rows after a language change without another request.
    /// </summary>
    private IReadOnlyList<AuditEntry> _entries = [];
    private AuditFacets _facets = new();

    public AuditLogViewModel(PageServices services, ILocalizer loc, TimeProvider clock)
        : base(loc, services.Dispatcher, clock)
    {
        _services = services;
        _api = services.Security;
        // Without the flag, the page shows no content and never calls the API.
        IsUpgradeRequired = !services.Flags.IsV2;
        Presets = new ObservableCollection<ChipViewModel>(
            AuditMath.Presets(Today).Select(p => new ChipViewModel(p.Key, "")));
        EventChips = new ObservableCollection<ChipViewModel>(
            AuditMath.MainEvents.Select(e => new ChipViewModel(e, "")));
        Translate();
        MarkActivePreset();
    }

    public bool IsUpgradeRequired { get; }
    public bool ShowContent => !IsUpgradeRequired && !HasPageError;
    /// <summary>
    /// Read from the clock on every access, so presets, preset matching and the export file name
    /// follow the current day.
    /// </summary>
    public string Today => BaghdadTime.Day(Clock.GetUtcNow());
    public ObservableCollection<ChipViewModel> Presets { get; }
    public ObservableCollection<ChipViewModel> EventChips { get; }
    public ObservableCollection<AuditRowViewModel> Rows { get; } = [];
    public Pager Pager { get; } = new();
    /// <summary>Debounce for the typed fields; tests set it to zero.</summary>
    public TimeSpan DebounceDelay { get; set; } = TimeSpan.FromMilliseconds(400);

    public bool IsEmpty => !IsLoading && Rows.Count == 0;
    public string Sort => SortDescending ? "-created_at" : "created_at";
    public string SortText => SortDescending ? "↓" : "↑";
    /// <summary>
    /// Counts the keys CurrentFilters produces, so a whitespace-only search box does not count as a
    /// filter.
    /// </summary>
    public int ActiveFilterCount => CurrentFilters().Count;
    public bool HasFilters => ActiveFilterCount > 0;
    public string ClearFiltersText => Loc.Format("Audit_ClearAll", ActiveFilterCount);

    // -- filters --

    [ObservableProperty] private IReadOnlyList<OptionItem> _actorOptions = [];
    [ObservableProperty] private IReadOnlyList<OptionItem> _subjectTypeOptions = [];
    [ObservableProperty] private IReadOnlyList<OptionItem> _surfaceOptions = [];
    [ObservableProperty] private IReadOnlyList<FacetItem> _eventFacets = [];
    [ObservableProperty] private IReadOnlyList<FacetItem> _topPeople = [];
    [ObservableProperty] private IReadOnlyList<FacetItem> _topIps = [];
    [ObservableProperty] private IReadOnlyList<TimelineBar> _timeline = [];
    [ObservableProperty] private string _totalText = "0";

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private DateTime? _fromDate;
    [ObservableProperty] private DateTime? _toDate;
    [ObservableProperty] private string _actorId = "";
    [ObservableProperty] private string _subjectType = "";
    [ObservableProperty] private string _surface = "";
    [ObservableProperty] private string _ip = "";
    [ObservableProperty] private string _field = "";
    [ObservableProperty] private string _events = "";
    [ObservableProperty] private string _logName = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SortText))]
    private bool _sortDescending = true;  // newest first

    /// <summary>
    /// Search, Ip and Field are typed fields and so are debounced; dates and dropdown choices
    /// reload immediately.
    /// </summary>
    partial void OnSearchChanged(string value) => FiltersChanged(debounce: true);
    partial void OnFromDateChanged(DateTime? value) => FiltersChanged();
    partial void OnToDateChanged(DateTime? value) => FiltersChanged();
    partial void OnActorIdChanged(string value) => FiltersChanged();
    partial void OnSubjectTypeChanged(string value) => FiltersChanged();
    partial void OnSurfaceChanged(string value) => FiltersChanged();
    partial void OnIpChanged(string value) => FiltersChanged(debounce: true);
    partial void OnFieldChanged(string value) => FiltersChanged(debounce: true);

    partial void OnEventsChanged(string value)
    {
        // A chip is active when AuditMath.CsvHas finds its key in the comma-separated Events
        // value, so chips stay in sync however Events is set.
        foreach (var chip in EventChips) chip.IsActive = AuditMath.CsvHas(value, chip.Key);
        FiltersChanged();
    }

    partial void OnLogNameChanged(string value) => FiltersChanged();

    partial void OnSortDescendingChanged(bool value)
    {
        // A sort change skips FiltersChanged, so counts and the preset highlight are untouched,
        // and it reloads from page 1.
        if (!_suppress) _ = ReloadAsync();
    }

    /// <summary>The query the API and the export both use — blank values are left out.</summary>
    public Dictionary<string, string> CurrentFilters()
    {
        var filters = new Dictionary<string, string>();
        Add("search", Search);
        // Dates are sent as BaghdadTime.Day text, not as the DateTime value.
        Add("from", FromDate is { } f ? BaghdadTime.Day(f) : null);
        Add("to", ToDate is { } t ? BaghdadTime.Day(t) : null);
        Add("causer_id", ActorId);
        Add("subject_type", SubjectType);
        Add("surface", Surface);
        Add("ip", Ip);
        Add("field", Field);
        Add("event", Events);
        Add("log_name", LogName);
        return filters;

        void Add(string k, string? v)
        {
            // Values are trimmed before storing; for example a search of "  abc " is sent as
            // "abc", and "   " is left out entirely.
            if (!string.IsNullOrWhiteSpace(v)) filters[k] = v.Trim();
        }
    }

    private void FiltersChanged(bool debounce = false)
    {
        if (_suppress) return;
        MarkActivePreset();
        OnPropertyChanged(nameof(ActiveFilterCount));
        OnPropertyChanged(nameof(HasFilters));
        OnPropertyChanged(nameof(ClearFiltersText));
        // Counts and the preset highlight still update on the upgrade page, but nothing is loaded.
        if (IsUpgradeRequired) return;
        // Cancels any pending debounced reload, because the reload started here reads all current
        // filters, typed ones included.
        _debounceCts?.Cancel();
        // A zero or negative DebounceDelay makes typed fields reload synchronously, like the other
        // filters.
        if (!debounce || DebounceDelay <= TimeSpan.Zero)
        {
            _ = ReloadAsync();
            return;
        }
        var cts = _debounceCts = new CancellationTokenSource();
        _ = DebouncedAsync(cts.Token);
    }

    private async Task DebouncedAsync(CancellationToken ct)
    {
        // The delay runs on the injected TimeProvider, so a test clock can control it;
        // cancellation by a newer change ends the method quietly.
        try { await Task.Delay(DebounceDelay, Clock, ct); }
        catch (OperationCanceledException) { return; }
        // The reload is posted to the dispatcher, the same context where the immediate reloads
        // start.
        Dispatcher.Post(() => _ = ReloadAsync());
    }

    /// <summary>Apply a set of filter keys (a preset, or a copied deep link). Loading
    /// happens once, not once per key.</summary>
    public void ApplyFilters(IReadOnlyDictionary<string, string> f)
    {
        _suppress = true;
        // A key missing from the dictionary becomes "", which clears that filter.
        string V(string k) => f.TryGetValue(k, out var v) ? v : "";
        Search = V("search");
        // Parsing uses the invariant culture; a missing or unparsable date leaves the bound null.
        FromDate = DateTime.TryParse(V("from"), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var from) ? from : null;
        ToDate = DateTime.TryParse(V("to"), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var to) ? to : null;
        ActorId = V("causer_id");
        SubjectType = V("subject_type");
        Surface = V("surface");
        Ip = V("ip");
        Field = V("field");
        Events = V("event");
        LogName = V("log_name");
        // The flag is cleared before the single FiltersChanged call, because that call would
        // return early otherwise.
        _suppress = false;
        FiltersChanged();
    }

    [RelayCommand]
    private void ApplyPreset(ChipViewModel? chip)
    {
        // A null chip or an unknown key matches no preset and changes nothing.
        var preset = AuditMath.Presets(Today).FirstOrDefault(p => p.Key == chip?.Key);
        if (preset is not null) ApplyFilters(preset.Filters);
    }

    [RelayCommand]
    private void ToggleEvent(ChipViewModel? chip)
    {
        if (chip is null) return;
        // The Events change handler then updates the chips and triggers the reload.
        Events = AuditMath.ToggleCsv(Events, chip.Key);
    }

    [RelayCommand]
    private void ClearFilters() => ApplyFilters(new Dictionary<string, string>());

    [RelayCommand]
    private void FilterEvent(FacetItem? item)
    {
        // A facet click replaces the whole event filter with that single value instead of toggling
        // it.
        if (item is not null) Events = item.Value;
    }

    [RelayCommand]
    private void FilterActor(FacetItem? item)
    {
        // System actors carry an empty value from BuildFacets, so clicking one clears the actor
        // filter.
        if (item is not null) ActorId = item.Value;
    }

    [RelayCommand]
    private void FilterIp(FacetItem? item)
    {
        if (item is not null) Ip = item.Value;
    }

    [RelayCommand]
    private void ToggleSort() => SortDescending = !SortDescending;

    /// <summary>The preset to highlight — the one whose filters equal the current set.</summary>
    private void MarkActivePreset()
    {
        var current = CurrentFilters();
        foreach (var chip in Presets)
        {
            var filters = AuditMath.Presets(Today).First(p => p.Key == chip.Key).Filters;
            // A preset is active only on an exact match: same number of keys and the same value
            // for each, so a one-key preset does not light up when an IP filter is also set.
            chip.IsActive = filters.Count == current.Count
                            && filters.All(kv => current.TryGetValue(kv.Key, out var v) && v == kv.Value);
        }
    }

    // -- loading --

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Upgrade-required pages skip options and reload alike.
        if (IsUpgradeRequired) return;
        PageError = null;
        if (_options is null)
        {
            // Options load only once per view model; a Forbidden response fails the whole page and
            // stops here.
            try { _options = await _api.GetAuditOptionsAsync(); }
            catch (ApiException e) when (e.Kind == ApiErrorKind.Forbidden)
            {
                FailPage(e);
                return;
            }
            catch (Exception)
            {
                // Options are a nicety; the dropdowns fall back to the facets.
                _options = null;
            }
            // BuildOptions runs even after a failure, so the dropdowns always get their "any"
            // entries.
            BuildOptions();
        }
        // Keeps the current page instead of resetting to page 1.
        await ReloadAsync(resetPage: false);
    }

    public async Task ReloadAsync(bool resetPage = true)
    {
        if (IsUpgradeRequired) return;
        if (resetPage) Pager.Page = 1;
        _reloadCts?.Cancel();
        var cts = _reloadCts = new CancellationTokenSource();
        var version = ++_loadVersion;
        // Filters and sort are captured before the await, so edits made during the request do not
        // alter it.
        var filters = CurrentFilters();
        var sort = Sort;
        IsLoading = true;
        try
        {
            var page = await _api.GetAuditLogAsync(new V2Query(Pager.Page, PageSize, sort, filters), cts.Token);
            // The facets request is not cancelled with the page request, and it only starts after
            // the page arrives.
            var facets = await _api.GetAuditFacetsAsync(filters, CancellationToken.None);
            // A cancelled or superseded reload drops both results; the newer reload will apply its
            // own.
            if (cts.IsCancellationRequested || version != _loadVersion) return;
            _entries = page.Data;
            _facets = facets;
            // The pager takes the page metadata from the response.
            Pager.Apply(page.Meta);
            BuildRows();
            BuildFacets();
            OnPropertyChanged(nameof(IsEmpty));
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // Other failures go to ShowFailure from the base class.
            ShowFailure(e);
        }
        finally { if (version == _loadVersion) { IsLoading = false; OnPropertyChanged(nameof(IsEmpty)); } }
    }

    [RelayCommand]
    private Task NextPage()
    {
        // Paging stops at the pager's bounds; the page number changes before the reload reads it.
        if (!Pager.CanNext) return Task.CompletedTask;
        Pager.Page++;
        return ReloadAsync(resetPage: false);
    }

    [RelayCommand]
    private Task PrevPage()
    {
        if (!Pager.CanPrev) return Task.CompletedTask;
        Pager.Page--;
        return ReloadAsync(resetPage: false);
    }

    // -- detail --

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTable), nameof(HasDetail))]
    private AuditDetailViewModel? _detail;
    [ObservableProperty] private bool _isDetailLoading;
    [ObservableProperty] private bool _isExporting;
    public bool HasDetail => Detail is not null;
    public bool ShowTable => Detail is null;

    [RelayCommand]
    public async Task OpenEntryAsync(AuditRowViewModel? row)
    {
        // While the request runs, IsDetailLoading is true; the table stays until the detail
        // arrives.
        if (row is null) return;
        IsDetailLoading = true;
        try
        {
            var detail = await _api.GetAuditEntryAsync(row.Entry.Id);
            // A non-null Detail hides the table through ShowTable and HasDetail.
            Detail = new AuditDetailViewModel(detail, Loc);
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.NotFound)
        {
            // A missing entry gives an error notice instead of a page failure.
            ShowNotice(NoticeKind.Error, Loc["Error_NotFound"]);
        }
        catch (Exception e)
        {
            ShowFailure(e);
        }
        finally { IsDetailLoading = false; }
    }

    [RelayCommand]
    private void CloseDetail() => Detail = null;

    [RelayCommand]
    private void OpenSession()
    {
        // Navigates only when the open detail has a session id, passing it as the argument of the
        // "sessions" page.
        if (Detail?.SessionId is { } sessionId) RequestPage("sessions", sessionId);
    }

    /// <summary>A deep link into the log: apply its filters to the filter bar and
    /// reload.</summary>
    public void Apply(object argument)
    {
        // Arguments of any other type are ignored.
        if (argument is IReadOnlyDictionary<string, string> filters) ApplyFilters(filters);
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        // The IsExporting guard stops a second export from starting while one runs.
        if (IsUpgradeRequired || IsExporting) return;
        IsExporting = true;
        try
        {
            // The export sends the current filters and sort rather than the loaded page, so it
            // covers every filtered entry.
            var bytes = await _api.ExportAuditLogAsync(CurrentFilters(), Sort);
            var saved = await _services.Files.SaveAsync(AuditMath.ExportFileName(Today), bytes);
            // The user cancelling the dialog is not a failure and gets no notice.
            if (saved) ShowNotice(NoticeKind.Success, Loc["Audit_Exported"]);
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.Forbidden)
        {
            // Forbidden gets a fixed hint in place of the error description used for other
            // failures.
            ShowNotice(NoticeKind.Error, Loc["Audit_ExportFailed"] + " — " + Loc["Audit_ExportFailedHint"]);
        }
        catch (Exception e)
        {
            ShowNotice(NoticeKind.Error, Loc["Audit_ExportFailed"] + " — " + ApiErrors.Describe(e, Loc));
        }
        finally { IsExporting = false; }
    }

    // -- building --

    private void BuildRows()
    {
        // Rows are rebuilt from _entries on each call.
        Rows.Clear();
        foreach (var e in _entries)
        {
            // With a limit of 2, two names plus an extra count of 3 produce both names joined by
            // ", ", then a space and Audit_More formatted with 3.
            var (fields, extra) = AuditMath.ChangedFields(e, 2);
            var changed = string.Join(", ", fields) + (extra > 0 ? " " + Loc.Format("Audit_More", extra) : "");
            // The subject cell shows the label if it is not blank, otherwise "#" and the id,
            // otherwise the dash text.
            Rows.Add(new AuditRowViewModel(
                e, BaghdadTime.TimeText(e.CreatedAt), BaghdadTime.DateText(e.CreatedAt),
                AuditLabels.Event(e.Event, Loc), AuditMath.EventAccent(e.Event),
                AuditLabels.Actor(e.Causer, Loc),
                AuditLabels.Role(e.Causer?.Role, Loc),
                !string.IsNullOrWhiteSpace(e.Subject?.Label) ? e.Subject!.Label! : e.Subject?.Id is { } id ? "#" + id : Loc["Dash"],
                AuditLabels.SubjectType(e.Subject?.Type, Loc),
                changed.Length == 0 ? Loc["Dash"] : changed,
                AuditLabels.Surface(e.Surface, Loc),
                e.IpAddress ?? Loc["Dash"]));
        }
        OnPropertyChanged(nameof(IsEmpty));
    }

    private void BuildFacets()
    {
        TotalText = Formatters.Number(_facets.Total)!;
        // Every event facet is kept, highest count first, while people and IPs are cut to the top
        // five.
        EventFacets = _facets.Events
            .OrderByDescending(kv => kv.Value)
            .Select(kv => new FacetItem(kv.Key, AuditLabels.Event(kv.Key, Loc), kv.Value,
                AuditMath.EventAccent(kv.Key))).ToList();
        TopPeople = _facets.Actors.OrderByDescending(a => a.Count).Take(5)
            .Select(a => new FacetItem(a.Id?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
                a.Name ?? Loc["Audit_System"], a.Count, "Accent.Gray")).ToList();
        TopIps = _facets.Ips.OrderByDescending(i => i.Count).Take(5)
            .Select(i => new FacetItem(i.Ip, i.Ip, i.Count, "Accent.Gray")).ToList();
        Timeline = AuditMath.TimelineBars(_facets.Timeline);
        // Options are rebuilt after each load, so the actor dropdown follows the actors in the
        // current facets.
        BuildOptions();
    }

    private void BuildOptions()
    {
        // Named actors of the window, then the id typed in the Actor box — the box is
        // the filter, so the current value must be an option even off-window.
        var actors = new List<OptionItem> { new("", Loc["Audit_AnyActor"]) };
        // Only actors with an id become options, labelled with the name or "#id" and the count in
        // parentheses.
        actors.AddRange(_facets.Actors.Where(a => a.Id is not null)
            .Select(a => new OptionItem(a.Id!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                $"{a.Name ?? $"#{a.Id}"} ({a.Count})")));
        if (!string.IsNullOrEmpty(ActorId) && actors.All(o => o.Value != ActorId))
            actors.Add(new OptionItem(ActorId, "#" + ActorId));
        ActorOptions = actors;

        // Subject types come from the options whenever they loaded, even an empty list; the facets
        // are used only when options are null. Blanks and duplicates are removed.
        var subjectTypes = (_options?.SubjectTypes.Select(o => o.Value) ?? _facets.SubjectTypes.Select(t => t.Type))
            .Where(t => !string.IsNullOrEmpty(t)).Distinct();
        SubjectTypeOptions = new[] { new OptionItem("", Loc["Audit_AnyType"]) }
            .Concat(subjectTypes.Select(t => new OptionItem(t, AuditLabels.SubjectType(t, Loc)))).ToList();

        // Surfaces fall back to AuditMath.Surfaces when options are null or have no surfaces.
        var surfaces = (_options?.Surfaces.Count > 0
                ? _options.Surfaces.Select(o => o.Value)
                : AuditMath.Surfaces)
            .Where(s => !string.IsNullOrEmpty(s)).Distinct();
        SurfaceOptions = new OptionItem[] { new("", Loc["Audit_AnySurface"]) }
            .Concat(surfaces.Select(s => new OptionItem(s, AuditLabels.Surface(s, Loc)))).ToList();
    }

    private void Translate()
    {
        // Preset labels come from the localizer under "Audit_Preset_" plus the preset key.
        foreach (var chip in Presets) chip.Label = Loc["Audit_Preset_" + chip.Key];
        foreach (var chip in EventChips) chip.Label = AuditLabels.Event(chip.Key, Loc);
    }

    /// <summary>
    /// A language switch rebuilds all text from the stored entries and facets without a new
    /// request, and rebuilds an open detail from its entry.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        Translate();
        BuildRows();
        BuildFacets();
        OnPropertyChanged(nameof(ClearFiltersText));
        if (Detail is not null) Detail = new AuditDetailViewModel(Detail.Entry, Loc);
    }

    public override void Dispose()
    {
        // Cancels any reload or pending debounce in flight before the base class disposes.
        _reloadCts?.Cancel();
        _debounceCts?.Cancel();
        base.Dispose();
    }
}
