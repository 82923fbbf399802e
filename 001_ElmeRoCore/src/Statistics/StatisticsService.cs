/*
 * Answers the statistics questions behind the chart views in one of two ways, fixed when the
 * service is built. With the new API it calls the server's statistics endpoints and only unwraps
 * their data envelope, with no caching. Otherwise it pulls raw legacy lists and hands them to
 * LegacyStats, which computes the same shapes locally. Legacy loads go through a keyed cache of
 * in-flight tasks that expires after Stale, so repeated or concurrent questions share one request;
 * the cache is dropped when a lookup sees a different session than it was filled for. Renewing
 * clears the cache and then raises Changed.
 */
using System.Globalization;
using System.Text.Json;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Statistics;

/// <summary>Serves the charts from the new API or from the legacy one.</summary>
public sealed class StatisticsService : IStatisticsService
{
    /// <summary>How long a loaded answer stays good — leaving and coming back is instant.</summary>
    public static readonly TimeSpan Stale = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Prefix for every new-API path: statistics calls append "statistics/" plus the endpoint, and
    /// renewals append "subscriptions/{id}/renew".
    /// </summary>
    public const string V2Prefix = "admin/v1/";

    /// <summary>Rows requested per page.</summary>
    public const int PageSize = 1000;

    /// <summary>The ceiling on pages fetched in one question.</summary>
    public const int MaxPages = 20;

    private readonly IElmeRoApi _api;
    private readonly IApiTransport _http;
    private readonly IApiBinaryTransport _files;
    private readonly ISessionContext _session;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Guards both _cache and _cacheOwner; every read and write of them happens under this lock,
    /// while the awaited loads themselves run outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The value is the load task, not its result, so a caller arriving while a load is still
    /// running awaits the same request; At is the UTC start of that load, and Stale is measured
    /// from it.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset At, Task<object> Task)> _cache = [];
    /// <summary>
    /// The session object the cache was filled for. It is compared by reference, so any new Session
    /// instance empties the cache on the next lookup.
    /// </summary>
    private Session? _cacheOwner;

    public StatisticsService(IElmeRoApi api, IApiTransport http, ISessionContext session, FeatureFlags flags, TimeProvider clock, IApiBinaryTransport? files = null)
    {
        _api = api;
        _http = http;
        // When neither a binary transport is passed nor the text transport implements one, _files
        // ends up null; SupportsPdf checks for that before GetPdfAsync uses it.
        _files = files ?? (http as IApiBinaryTransport)!;
        _session = session;
        _clock = clock;
        // The flag is read once, so this instance keeps the API choice it was built with.
        IsV2 = flags.IsV2;
    }

    public bool IsV2 { get; }

    /// <summary>
    /// Staff figures exist only on the new API; on the legacy path GetStaffAsync returns an empty
    /// list.
    /// </summary>
    public bool SupportsStaff => IsV2;

    /// <summary>The PDF report is download-only, so the capability names the download itself.</summary>
    public bool SupportsPdf => IsV2 && _files is not null;

    /// <summary>Raised when the answers ought to be colder — a renewal.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Decides whether legacy loads fetch finance data, and it is part of the dataset cache key.
    /// </summary>
    private bool Money => GymAccess.SeesFinance(_session.Current?.Role);
    /// <summary>
    /// Takes the gym object's Uuid first and the user's GymId as fallback; it is null when there is
    /// no session.
    /// </summary>
    private string? GymUuid => _session.Current?.User.Gym?.Uuid ?? _session.Current?.User.GymId;
    /// <summary>
    /// Local date as text; it keys the running-subscriptions cache, so that entry rolls over at
    /// local midnight.
    /// </summary>
    private string Today => StatsDates.Text(DateOnly.FromDateTime(_clock.GetLocalNow().DateTime));

    // ---------------------------------------------------------------- api

    public async Task<StatsOverview> GetOverviewAsync(StatsParams p, CancellationToken ct = default)
    {
        if (IsV2)
        {
            return await V2ObjectAsync<StatsOverview>("overview", p, ct).ConfigureAwait(false);
        }

        // Reading Money once keeps two decisions consistent within this call: whether debts are
        // fetched, and whether their outstanding total is reported.
        var money = Money;
        // All three loads start before any await, so they run concurrently. A role without finance
        // gets an already-completed empty debt list, and the outstanding total is then 0.
        var datasetTask = DatasetAsync(p);
        var runningTask = RunningAsync();
        var debtsTask = money ? DebtsRowsAsync() : Task.FromResult<IReadOnlyList<LegacyDebt>>([]);
        var ds = await datasetTask.ConfigureAwait(false);
        var running = await runningTask.ConfigureAwait(false);
        var debts = await debtsTask.ConfigureAwait(false);
        return LegacyStats.Overview(ds,
            expiring7: LegacyStats.Expiring(running, Today, 7).Count,
            debtsOutstanding: money ? LegacyStats.DebtStats(debts).Outstanding : 0m);
    }

    public async Task<IReadOnlyList<PlayersPoint>> GetPlayersSeriesAsync(StatsParams p, CancellationToken ct = default) =>
        IsV2
            ? await V2ListAsync<PlayersPoint>("players/series", p, ct).ConfigureAwait(false)
            : LegacyStats.PlayersSeries(await DatasetAsync(p).ConfigureAwait(false), p.Granularity, Today);

    public async Task<IReadOnlyList<SubscriptionsPoint>> GetSubscriptionsSeriesAsync(StatsParams p, CancellationToken ct = default) =>
        IsV2
            ? await V2ListAsync<SubscriptionsPoint>("subscriptions/series", p, ct).ConfigureAwait(false)
            : LegacyStats.SubscriptionsSeries(await DatasetAsync(p).ConfigureAwait(false), p.Granularity);

    public async Task<IReadOnlyList<RevenuePoint>> GetRevenueSeriesAsync(StatsParams p, CancellationToken ct = default) =>
        IsV2
            ? await V2ListAsync<RevenuePoint>("revenue/series", p, ct).ConfigureAwait(false)
            : LegacyStats.RevenueSeries(await DatasetAsync(p).ConfigureAwait(false), p.Granularity);

    public async Task<IReadOnlyList<ByCardRow>> GetByCardAsync(StatsParams p, CancellationToken ct = default) =>
        IsV2
            ? await V2ListAsync<ByCardRow>("subscriptions/by-card", p, ct).ConfigureAwait(false)
            : LegacyStats.ByCard(await DatasetAsync(p).ConfigureAwait(false));

    public async Task<DebtStats> GetDebtsAsync(StatsParams p, CancellationToken ct = default) =>
        IsV2
            ? await V2ObjectAsync<DebtStats>("debts", p, ct).ConfigureAwait(false)
            : LegacyStats.DebtStats(await DebtsRowsAsync().ConfigureAwait(false));

    public async Task<IReadOnlyList<StaffRow>> GetStaffAsync(StatsParams p, CancellationToken ct = default) =>
        IsV2
            ? await V2ListAsync<StaffRow>("staff", p, ct).ConfigureAwait(false)
            : [];

    public async Task<ExpiringPage> GetExpiringAsync(int days, int page, int perPage, CancellationToken ct = default)
    {
        // Pages are one-based, and 0 or a negative page becomes 1, so the legacy Skip below never
        // gets a negative count.
        page = Math.Max(1, page);
        if (IsV2)
        {
            var query = new Dictionary<string, string>
            {
                ["days"] = I(days),
                ["page"] = I(page),
                ["per_page"] = I(perPage),
            };
            var response = Deserialize<ListEnvelope<ExpiringRow>>(
                await _http.SendAsync(HttpMethod.Get, V2Prefix + "statistics/expiring", query, ct: ct).ConfigureAwait(false));
            // The total takes the envelope's Meta.Total first, then the row count of this page,
            // and then 0 when the body deserialized to null.
            return new ExpiringPage(response?.Data ?? [], response?.Meta?.Total ?? response?.Data.Count ?? 0);
        }

        var all = LegacyStats.Expiring(await RunningAsync().ConfigureAwait(false), Today, days);
        // Example: with perPage 20 and page 3, rows 40 to 59 of the locally filtered list are
        // returned, while the count covers the whole list.
        return new ExpiringPage(all.Skip((page - 1) * perPage).Take(perPage).ToList(), all.Count);
    }

    public async Task RenewAsync(ExpiringRow row, CancellationToken ct = default)
    {
        if (IsV2)
        {
            // The new API renews from the subscription id alone; a missing id is sent as 0.
            await _http.SendAsync(HttpMethod.Post, V2Prefix + "subscriptions/" + I(row.SubscriptionId.GetValueOrDefault()) + "/renew",
                body: new Dictionary<string, object?> { ["mode"] = "from_last" }, ct: ct).ConfigureAwait(false);
        }
        else
        {
            // The legacy call rebuilds the subscription from the player and card, with SMS and
            // WhatsApp off. The card comes from CardId first and from the nested Card's Id as
            // fallback.
            await _http.SendAsync(HttpMethod.Post, "add/by/last/subscription", body: new Dictionary<string, object?>
            {
                ["player_id"] = row.Player.Id,
                ["card_id"] = row.CardId ?? row.Card?.Id,
                ["is_active"] = 1,
                ["is_sms"] = 0,
                ["is_whatsapp"] = 0,
            }, ct: ct).ConfigureAwait(false);
        }

        // The cache is cleared before Changed is raised, so a listener that reloads inside its
        // handler gets post-renewal data rather than cached answers.
        Invalidate();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public Task<byte[]> GetPdfAsync(StatsParams p, CancellationToken ct = default)
    {
        // Without a binary transport or the new API, the call fails with a NotFound ApiException
        // instead of returning empty bytes.
        if (!SupportsPdf)
        {
            throw new ApiException(ApiErrorKind.NotFound, 404, "The PDF report needs the new API.");
        }

        // Sends the same filters as the charts plus section and format, through the binary
        // transport with the PDF media type.
        var query = p.ToQuery();
        query["section"] = "overview";
        query["format"] = "pdf";
        return _files.GetBytesAsync(V2Prefix + "statistics/export", query, "application/pdf", ct);
    }

    public void Invalidate()
    {
        lock (_gate)
        {
            _cache.Clear();
        }
    }

    /// <summary>
    /// Deserializes the envelope's data object into T. If the root is not an object, or data is
    /// missing or not an object, the result is default, which is null for these reference types.
    /// </summary>
    private async Task<T> V2ObjectAsync<T>(string path, StatsParams p, CancellationToken ct)
        where T : class
    {
        using var doc = Parse(await _http.SendAsync(HttpMethod.Get, V2Prefix + "statistics/" + path, p.ToQuery(), ct: ct).ConfigureAwait(false));
        return doc.RootElement.ValueKind == JsonValueKind.Object
               && doc.RootElement.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object
            ? Read<T>(d) : default!;
    }

    /// <summary>Unwraps the envelope without trusting it.</summary>
    private async Task<IReadOnlyList<T>> V2ListAsync<T>(string path, StatsParams p, CancellationToken ct)
    {
        // Any shape other than an object whose data is an array yields an empty list, and a null
        // deserialization also becomes empty.
        using var doc = Parse(await _http.SendAsync(HttpMethod.Get, V2Prefix + "statistics/" + path, p.ToQuery(), ct: ct).ConfigureAwait(false));
        return doc.RootElement.ValueKind == JsonValueKind.Object
               && doc.RootElement.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Array
            ? Read<List<T>>(d) ?? []
            : [];
    }

    private static JsonDocument Parse(string? text)
    {
        try
        {
            // Null or blank text is parsed as the JSON literal null, so the callers' ValueKind
            // checks reject it instead of Parse throwing. Malformed JSON is rethrown as
            // BadResponse carrying status 200.
            return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "null" : text);
        }
        catch (JsonException ex)
        {
            throw new ApiException(ApiErrorKind.BadResponse, 200, inner: ex);
        }
    }

    private static T Read<T>(JsonElement e)
    {
        try
        {
            // Like Parse, this turns serializer failures into a BadResponse ApiException, so
            // callers only need to handle one exception type.
            return JsonSerializer.Deserialize<T>(e, ApiJson.Options)!;
        }
        catch (JsonException ex)
        {
            throw new ApiException(ApiErrorKind.BadResponse, 200, inner: ex);
        }
    }

    private static T Deserialize<T>(string? text)
    {
        try
        {
            // A body of literal null yields default here; GetAsync turns that into an error, while
            // GetExpiringAsync tolerates it.
            return JsonSerializer.Deserialize<T>(text!, ApiJson.Options)!;
        }
        catch (JsonException ex)
        {
            throw new ApiException(ApiErrorKind.BadResponse, 200, inner: ex);
        }
    }

    /// <summary>One question, one request.</summary>
    private async Task<T> Cached<T>(string key, Func<Task<T>> load)
        where T : class
    {
        Task<object> task;
        lock (_gate)
        {
            var owner = _session.Current;
            if (!ReferenceEquals(owner, _cacheOwner))
            {
                _cache.Clear();
                _cacheOwner = owner;
            }

            var now = _clock.GetUtcNow();
            // A hit counts only while younger than Stale and neither faulted nor canceled; a
            // still-running task counts, which is how concurrent callers share it. Example: an
            // entry loaded at 10:00:00 is reused at 10:00:59, but a call at 10:01:00 starts a new
            // load.
            if (_cache.TryGetValue(key, out var hit) && now - hit.At < Stale && !hit.Task.IsFaulted && !hit.Task.IsCanceled)
            {
                task = hit.Task;
            }
            else
            {
                // Load runs synchronously until its first await, so the request starts while the
                // lock is held, and the lock is released once the loader awaits.
                task = Load();
                _cache[key] = (now, task);
            }
        }

        try
        {
            // The cast holds because each key prefix ("dataset|", "running|", "debts") is only
            // ever loaded with one type.
            return (T)await task.ConfigureAwait(false);
        }
        catch
        {
            lock (_gate)
            {
                // The entry is removed only if it still holds this same failed task, so a newer
                // load started by another caller is kept.
                if (_cache.TryGetValue(key, out var hit) && ReferenceEquals(hit.Task, task))
                {
                    _cache.Remove(key);
                }
            }

            throw;
        }

        async Task<object> Load() => await load().ConfigureAwait(false);
    }

    /// <summary>Every charted series re-orders a finite window, so the window is the key.</summary>
    internal Task<LegacyDataset> DatasetAsync(StatsParams p)
    {
        // Both values are captured before the closure, so the fetch uses the same role and gym
        // that formed the key.
        var money = Money;
        var gym = GymUuid;
        return Cached($"dataset|{p.From}|{p.To}|{p.Compare}|{money}|{gym}", () => FetchDatasetAsync(p.Range, p.Compare, money));
    }

    /// <summary>Expiry is movement out of the gym, not movement into it, so the window cannot stand in for it.</summary>
    private Task<IReadOnlyList<LegacySubscription>> RunningAsync()
    {
        // Captured once, so the key and the fetch agree even if midnight passes between them.
        var today = Today;
        return Cached("running|" + today, () => FetchRunningAsync(today));
    }

    /// <summary>
    /// Only Rows are kept; the Truncated flag of the debt list is not passed on.
    /// </summary>
    private Task<IReadOnlyList<LegacyDebt>> DebtsRowsAsync() =>
        Cached<IReadOnlyList<LegacyDebt>>("debts", async () =>
            (await FetchAllPagesAsync<LegacyDebt>("my/debts", new Dictionary<string, string> { ["player_has_debts"] = "1", ["include"] = "player" }).ConfigureAwait(false))
                .Rows);

    internal async Task<(List<T> Rows, bool Truncated)> FetchAllPagesAsync<T>(string endpoint, Dictionary<string, string> query, int take = PageSize)
    {
        // Each page gets its own copy of the caller's query, so the caller's dictionary is left
        // unchanged and the parallel pages never share one.
        Task<Paginated<T>> Page(int n) => GetAsync<Paginated<T>>(endpoint, new Dictionary<string, string>(query) { ["take"] = I(take), ["page"] = I(n) });
        var first = await Page(1).ConfigureAwait(false);
        var last = Math.Max(1, first.LastPage);
        // The first page reveals LastPage, and pages 2 up to min(LastPage, MaxPages) are then
        // fetched together. Example: LastPage 35 fetches pages 2 to 20 and reports Truncated;
        // LastPage 0 or 1 fetches nothing more.
        var rest = await Task.WhenAll(Enumerable.Range(2, Math.Max(0, Math.Min(last, MaxPages) - 1)).Select(Page)).ConfigureAwait(false);
        // Task.WhenAll returns results in request order, so rows stay in page order.
        var rows = new List<T>(first.Data);
        foreach (var page in rest)
        {
            rows.AddRange(page.Data);
        }

        return (rows, last > MaxPages);
    }

    /// <summary>
    /// Pages are read one at a time, newest first, because each stop decision needs the previous
    /// page. The loop stops on a short page, on the last page, or once the oldest row on a page
    /// falls before since. Truncated is true only when MaxPages pages ran out before any stop.
    /// </summary>
    internal async Task<(List<LegacyPerson> Rows, bool Truncated)> FetchPlayersSinceAsync(string since, int take = 500)
    {
        var rows = new List<LegacyPerson>();
        for (var page = 1; page <= MaxPages; page++)
        {
            var response = await GetAsync<Paginated<LegacyPerson>>("player/info",
                new Dictionary<string, string> { ["take"] = I(take), ["page"] = I(page), ["sort"] = "-created_at" }).ConfigureAwait(false);
            rows.AddRange(response.Data);
            var oldest = response.Data.Count > 0 ? StatsDates.DateOf(response.Data[^1].CreatedAt) : null;
            if (response.Data.Count < take || page >= Math.Max(1, response.LastPage) || (oldest is not null && string.CompareOrdinal(oldest, since) < 0))
            {
                // Rows older than since on the final page are dropped. Rows with no readable date
                // compare as the empty string and so fall below any non-empty since.
                return (rows.Where(r => string.CompareOrdinal(StatsDates.DateOf(r.CreatedAt) ?? "", since) >= 0).ToList(), false);
            }
        }

        return (rows.Where(r => string.CompareOrdinal(StatsDates.DateOf(r.CreatedAt) ?? "", since) >= 0).ToList(), true);
    }

    /// <summary>The legacy list filters on expiry month, so the months reach thirteen past the window's end.</summary>
    public static string ExpiryMonths(Overview.DateRange window) => string.Join(",", StatsDates.MonthPrefixes(window.From, window.To.AddMonths(13)));

    private async Task<LegacyDataset> FetchDatasetAsync(Overview.DateRange range, bool compare, bool money)
    {
        // When comparing, the fetch window stretches back to the start of the previous range, so
        // one set of requests serves both periods.
        var previous = compare ? StatsDates.PreviousRange(range) : (Overview.DateRange?)null;
        var window = new Overview.DateRange(previous?.From ?? range.From, range.To);

        // The six requests start together and are awaited as a group, so the .Result reads below
        // cannot block.
        var total = _api.CountAsync("player/info");
        var active = _api.CountAsync("player/info", new Dictionary<string, string> { ["player_not_expaired"] = "1" });
        var expired = _api.CountAsync("player/info", new Dictionary<string, string> { ["player_expaired"] = "1" });
        var subs = FetchAllPagesAsync<LegacySubscription>("my/subscriptions",
            new Dictionary<string, string> { ["include"] = "card,player", ["filter[expair_date]"] = ExpiryMonths(window) });
        var players = FetchPlayersSinceAsync(window.FromText);
        // A role without finance gets a completed null, which leaves the dataset's Money null and
        // adds nothing to Truncated.
        var moneyTask = money ? FetchMoneyAsync(range, previous, window) : Task.FromResult<(LegacyMoney Money, bool Truncated)?>(null);
        await Task.WhenAll(total, active, expired, subs, players, moneyTask).ConfigureAwait(false);
        var m = moneyTask.Result;
        return new LegacyDataset
        {
            Range = range,
            Previous = previous,
            Counts = (total.Result, active.Result, expired.Result),
            Subscriptions = subs.Result.Rows,
            Players = players.Result.Rows,
            Money = m?.Money,
            Truncated = subs.Result.Truncated || players.Result.Truncated || m?.Truncated == true,
        };
    }

    /// <summary>Finance reads a window in midnight-to-midnight local time, so the bounds carry the day.</summary>
    private async Task<(LegacyMoney Money, bool Truncated)?> FetchMoneyAsync(Overview.DateRange range, Overview.DateRange? previous, Overview.DateRange window)
    {
        // The window covers whole local days, from the first day's first second to the last day's
        // last second.
        var datesQuery = new Dictionary<string, string>
        {
            ["FromDate"] = window.FromText + " 00:00:00",
            ["ToDate"] = window.ToText + " 23:59:59",
        };
        var sales = FetchAllPagesAsync<LegacyMoneyRow>("my/sales", datesQuery);
        var purchases = FetchAllPagesAsync<LegacyMoneyRow>("my/purchases", datesQuery);
        // Courses filter by creation month, which can take in days outside the window at both
        // ends, so they are trimmed back to the window below.
        var courses = FetchAllPagesAsync<LegacyMoneyRow>("my/gym/course",
            new Dictionary<string, string> { ["filter[created_at]"] = string.Join(",", StatsDates.MonthPrefixes(window.From, window.To)) });
        // Totals are asked for the plain range, not the stretched window; the previous range's
        // totals are requested separately and only when comparing.
        var totals = _api.GetFinanceTotalsAsync(range);
        var prevTotals = previous is { } p ? _api.GetFinanceTotalsAsync(p) : Task.FromResult<Models.FinanceTotals?>(null);
        await Task.WhenAll(sales, purchases, courses, totals, prevTotals).ConfigureAwait(false);
        var money = new LegacyMoney
        {
            Sales = sales.Result.Rows,
            Purchases = purchases.Result.Rows,
            Courses = courses.Result.Rows.Where(r => StatsDates.InRange(StatsDates.DateOf(r.CreatedAt), window)).ToList(),
            Totals = totals.Result,
            PreviousTotals = prevTotals.Result,
        };
        return (money, sales.Result.Truncated || purchases.Result.Truncated || courses.Result.Truncated);
    }

    private async Task<IReadOnlyList<LegacySubscription>> FetchRunningAsync(string today)
    {
        var window = StatsDates.Parse(today);
        return (await FetchAllPagesAsync<LegacySubscription>("my/subscriptions",
            new Dictionary<string, string>
            {
                ["include"] = "card,player",
                ["filter[expair_date]"] = string.Join(",", StatsDates.MonthPrefixes(window.AddMonths(-1), window.AddMonths(13))),
            }).ConfigureAwait(false)).Rows;
    }

    private async Task<T> GetAsync<T>(string path, IReadOnlyDictionary<string, string> query)
    {
        var text = await _http.SendAsync(HttpMethod.Get, path, query, ct: CancellationToken.None).ConfigureAwait(false);
        // A body that deserializes to null becomes an "Empty response" error, so callers can read
        // Data and LastPage without null checks.
        return Deserialize<T>(text) ?? throw new ApiException(ApiErrorKind.BadResponse, 200, "Empty response");
    }

    /// <summary>
    /// Invariant culture keeps numbers in query strings and paths free of locale-specific digits or
    /// grouping.
    /// </summary>
    private static string I(int n) => n.ToString(CultureInfo.InvariantCulture);
}

/// <summary>What a view shows while the new API is missing.</summary>
public sealed class UnavailableTransport : IApiTransport
{
    /// <summary>
    /// Every call fails with a NotFound ApiException, thrown as soon as SendAsync is called rather
    /// than through a returned task.
    /// </summary>
    public Task<string> SendAsync(HttpMethod method, string path, IReadOnlyDictionary<string, string>? query = null, object? body = null, CancellationToken ct = default) =>
        throw new ApiException(ApiErrorKind.NotFound, 404, "Not available");
}
