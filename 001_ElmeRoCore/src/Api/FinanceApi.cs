/*
 * Routes finance operations (debts, hand-pays, player lookup, purchase and sale ledgers, and a
 * cash summary) to one of two server route sets, chosen once at construction. Every read goes
 * through GetAsync, which deserializes with ApiJson.Options and turns undecodable or null results
 * into BadResponse errors. FromV2 and the per-entity mappers convert v2 list envelopes into the
 * same Paginated shape the legacy routes return directly. Legacy hand-pay reads and the legacy
 * cash summary share per-player debt snapshots cached in _source. Each debt or hand-pay mutation
 * clears that cache once its send completes; ledger mutations leave it alone.
 */
using System.Collections.Concurrent;
using System.Globalization;
using ElmeRo.Core.Finance;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.Api;

/// <summary>
/// Implementation of <see cref="IFinanceApi"/> over the panel. One class,
/// two route sets, chosen by the capability flag: v2 (<c>admin/v1/*</c>,
/// server paging) or legacy (<c>my/*</c>, <c>hand/pay</c>, <c>debt</c>).
/// </summary>
/// <remarks>
/// Hand-pays on legacy ride the whole debts tree (no hand-pay list endpoint):
/// a capped snapshot is fetched once and flattened/sorted/paginated locally.
/// </remarks>
public sealed class FinanceApi : IFinanceApi
{
    /// <summary>
    /// Legacy snapshots fetch at most this many debts; when the server's total is larger, results
    /// are flagged as truncated.
    /// </summary>
    public const int SourceTake = 500; // the snapshot cap
    /// <summary>
    /// Upper bound for v2 per_page, and also the take used by GetOpenDebtsOfAsync on both route
    /// sets.
    /// </summary>
    public const int V2MaxPerPage = 100; // v2 page size cap

    private readonly IApiTransport _http;

    /// <summary>
    /// Snapshot cache keyed by player id, with 0 standing for the all-players snapshot; a
    /// concurrent dictionary because overlapping async calls may read and write it.
    /// </summary>
    private readonly ConcurrentDictionary<int, Paginated<Debt>> _source = new();

    public FinanceApi(IApiTransport http, FeatureFlags flags)
    {
        _http = http;
        // The flag is read only here, so later changes to it do not switch routes on an existing
        // instance.
        IsV2 = flags.IsV2;
    }

    public bool IsV2 { get; }

    /// <summary>v2 path, relative to the transport's versionless base.</summary>
    private static string V2(string path) => "admin/v1/" + path;

    /// <summary>Invariant-culture numeric query value.</summary>
    private static string Inv(decimal v) => v.ToString(CultureInfo.InvariantCulture);
    private static string Inv(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>GET + deserialize, mapping decode failure or an empty body to a <c>bad_response</c>.</summary>
    private async Task<T> GetAsync<T>(string path, IReadOnlyDictionary<string, string>? query, CancellationToken ct)
    {
        // GET requests carry query parameters only, never a body.
        var body = await _http.SendAsync(HttpMethod.Get, path, query, body: null, ct).ConfigureAwait(false);
        try
        {
            var value = System.Text.Json.JsonSerializer.Deserialize<T>(body, ApiJson.Options);
            // A body that decodes to null, such as a literal null, is reported with status 200
            // because the transport itself returned without error.
            if (value is null)
                throw new ApiException(ApiErrorKind.BadResponse, 200, "Empty response", null, null);
            return value;
        }
        catch (System.Text.Json.JsonException e)
        {
            // The JsonException is kept as the inner exception so the decode error is still
            // available to callers.
            throw new ApiException(ApiErrorKind.BadResponse, 200, null, null, e);
        }
    }

    /// <summary>Mutations: method + body, response ignored.</summary>
    private Task SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
        => _http.SendAsync(method, path, query: null, body, ct);

    /// <summary>Debt and hand-pay mutations drop the cached debt snapshots.</summary>
    private void Invalidate() => _source.Clear();

    // ---------- query writers ----------

    /// <summary>Legacy list query: <c>take</c>, <c>page</c> floor, sort/filter present iff set.</summary>
    internal static Dictionary<string, string> LegacyList(
        int page, int take, SortSpec? sort, string? details, params string[] include)
    {
        // The page is floored at 1, so 0 or -3 become "1"; take is passed through unclamped.
        var q = new Dictionary<string, string>
        {
            ["take"] = Inv(take),
            ["page"] = Inv(Math.Max(1, page)),
        };
        if (sort is not null) q["sort"] = sort.ToQuery();
        // Whitespace-only details are omitted; otherwise they are trimmed, so "  rent " becomes
        // "rent".
        if (!string.IsNullOrWhiteSpace(details)) q["filter[details]"] = details.Trim();
        // Relations are comma-joined, so "player" and "handPay" become "player,handPay".
        if (include.Length > 0) q["include"] = string.Join(",", include);
        return q;
    }

    /// <summary>
    /// v2 list query: <c>per_page</c> (1..100), <c>filter[search]</c>, and
    /// <c>sort=[-]col</c> mapped to v2 columns where they were renamed.
    /// </summary>
    internal static Dictionary<string, string> V2List(
        int page, int take, SortSpec? sort, string? search,
        IReadOnlyDictionary<string, string>? sortMap = null)
    {
        // per_page is clamped to 1..100, so a take of 0 becomes 1 and 250 becomes 100.
        var q = new Dictionary<string, string>
        {
            ["per_page"] = Inv(Math.Clamp(take, 1, V2MaxPerPage)),
            ["page"] = Inv(Math.Max(1, page)),
        };
        if (sort is not null)
        {
            // Fields found in the map are renamed and all others pass through. With DebtsSortV2, a
            // descending "price" sort is sent as "-remaining".
            var col = sortMap is not null && sortMap.TryGetValue(sort.Field, out var mapped)
                ? mapped
                : sort.Field;
            q["sort"] = (sort.Descending ? "-" : "") + col;
        }
        if (!string.IsNullOrWhiteSpace(search)) q["filter[search]"] = search.Trim();
        return q;
    }

    /// <summary>
    /// v2 envelope → <see cref="Paginated{T}"/>. Missing meta coerces to a
    /// single complete page so a malformed body still renders something.
    /// </summary>
    internal static Paginated<TOut> FromV2<TIn, TOut>(
        V2List<TIn>? list, Func<TIn, TOut> map)
    {
        // A null envelope or null Data yields an empty page instead of throwing.
        var data = (list?.Data ?? []).Select(map).ToList();
        var m = list?.Meta;
        var current = m?.CurrentPage is > 0 ? m.CurrentPage : 1;
        // Falling back to at least 1 keeps the LastPage division below from dividing by zero.
        var perPage = m?.PerPage is > 0 ? m.PerPage : Math.Max(1, data.Count);
        var total = m?.Total ?? data.Count;
        // From is the 1-based index of the first row: page 3 with perPage 25 gives 51, and 20 rows
        // then give To = 70. Both are null on an empty page.
        int? from = data.Count > 0 ? (current - 1) * perPage + 1 : (int?)null;
        // Without a usable last_page, it is ceil(total / perPage) with a minimum of 1. Total 51
        // and perPage 25 give 3; total 0 gives 1.
        return new Paginated<TOut>
        {
            CurrentPage = current,
            PerPage = perPage,
            Total = total,
            LastPage = m?.LastPage is > 0 ? m.LastPage : Math.Max(1, (int)Math.Ceiling(total / (double)perPage)),
            From = from,
            To = from is null ? null : from + data.Count - 1,
            Data = data,
        };
    }

    /// <summary>v2 payment → neutral hand-pay (payer taken from the payment or its player).</summary>
    internal static HandPay PayFromV2(V2Payment p) => new()
    {
        Id = p.Id,
        Details = p.Details,
        Price = p.Amount,
        OldPrice = p.RemainingBefore ?? p.BalanceBefore,
        CurrentPrice = p.RemainingAfter ?? p.BalanceAfter,
        PlayerId = p.PlayerId ?? p.Player?.Id,
        DebtId = p.DebtId,
        CreatedAt = p.CreatedAt,
        Player = p.Player,
    };

    /// <summary>v2 debt → neutral debt, with its payments mapped as its hand-pays.</summary>
    internal static Debt DebtFromV2(V2Debt d) => new()
    {
        Id = d.Id,
        Details = d.Details,
        Price = d.Remaining,
        TotalPrice = d.Total,
        PlayerId = d.PlayerId ?? d.Player?.Id,
        CreatedAt = d.CreatedAt,
        Player = d.Player,
        HandPay = d.Payments?.Select(PayFromV2).ToList(),
    };

    /// <summary>v2 ledger entry → neutral entry.</summary>
    internal static LedgerEntry LedgerFromV2(V2LedgerEntry e) => new()
    {
        Id = e.Id,
        Details = e.Details,
        Price = e.Amount ?? e.Price,
        CreatedAt = e.CreatedAt,
        Captain = e.CreatedBy ?? e.RecordedBy,
    };

    // ---------- debts ----------

    // v2 sorts columns renamed from legacy (debt: price→remaining, total_price→total).
    private static readonly Dictionary<string, string> DebtsSortV2 =
        new() { ["price"] = "remaining", ["total_price"] = "total" };
    /// <summary>
    /// v2 payments expose the legacy "price" column as "amount".
    /// </summary>
    private static readonly Dictionary<string, string> PaysSortV2 =
        new() { ["price"] = "amount" };

    /// <summary>
    /// v2 asks the server to embed payments so DebtFromV2 can fill each debt's hand-pays. Legacy
    /// includes the player and handPay relations and deserializes straight into
    /// Paginated&lt;Debt&gt;.
    /// </summary>
    public async Task<Paginated<Debt>> GetDebtsAsync(DebtsQuery query, CancellationToken ct = default)
    {
        if (IsV2)
        {
            var vq = V2List(query.Page, query.Take, query.Sort, query.Details, DebtsSortV2);
            if (query.PlayerId is { } pid) vq["filter[player_id]"] = Inv(pid);
            // When OnlyOpen is false, no status filter is sent, so debts of any status come back.
            if (query.OnlyOpen) vq["filter[status]"] = "open";
            vq["include"] = "payments";
            var v2 = await GetAsync<V2List<V2Debt>>(V2("debts"), vq, ct).ConfigureAwait(false);
            return FromV2(v2, DebtFromV2);
        }

        var q = LegacyList(query.Page, query.Take, query.Sort, query.Details, "player", "handPay");
        if (query.PlayerId is { } legacyPid) q["player_id"] = Inv(legacyPid);
        // Legacy expresses "only open" through the player_has_debts flag rather than a status
        // filter.
        if (query.OnlyOpen) q["player_has_debts"] = "1";
        return await GetAsync<Paginated<Debt>>("my/debts", q, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The amount goes out as "amount" on v2 and as "price" on legacy.
    /// </summary>
    public async Task CreateDebtAsync(int playerId, decimal amount, string? details, CancellationToken ct = default)
    {
        if (IsV2)
        {
            await SendAsync(HttpMethod.Post, V2("debts"),
                new { player_id = playerId, amount, details }, ct).ConfigureAwait(false);
        }
        else
        {
            await SendAsync(HttpMethod.Post, "debt",
                new { details, price = amount, player_id = playerId }, ct).ConfigureAwait(false);
        }
        // Runs only after the send succeeds; if the send throws, the cached snapshots are kept.
        Invalidate();
    }

    public async Task UpdateDebtAsync(int id, string? details, CancellationToken ct = default)
    {
        // Only details are sent; the amount cannot be changed through this call.
        await SendAsync(HttpMethod.Put,
            IsV2 ? V2("debts/" + Inv(id)) : "debt/" + Inv(id),
            new { details }, ct).ConfigureAwait(false);
        Invalidate();
    }

    public async Task DeleteDebtAsync(int id, CancellationToken ct = default)
    {
        await SendAsync(HttpMethod.Delete, IsV2 ? V2("debts/" + Inv(id)) : "debt/" + Inv(id), null, ct)
            .ConfigureAwait(false);
        Invalidate();
    }

    /// <summary>
    /// Returns only the first page of at most 100 open debts; further pages are not requested.
    /// </summary>
    public async Task<IReadOnlyList<Debt>> GetOpenDebtsOfAsync(int playerId, CancellationToken ct = default)
    {
        var page = await GetDebtsAsync(
            new DebtsQuery(1, V2MaxPerPage, null, null, playerId, OnlyOpen: true), ct).ConfigureAwait(false);
        return page.Data;
    }

    /// <summary>
    /// Cached capped snapshot of the player's debts (incl. their payments).
    /// Used by legacy hand-pay reads and the legacy cash summary.
    /// </summary>
    private async Task<Paginated<Debt>> GetSourceAsync(int? playerId, bool refresh, CancellationToken ct)
    {
        var key = playerId ?? 0;
        // With refresh false, a cached snapshot is reused; with refresh true, it is always
        // refetched and overwritten.
        if (!refresh && _source.TryGetValue(key, out var cached)) return cached;

        // Newest debts come first by id, so when the cap of 500 is hit, the oldest debts are the
        // ones left out.
        var q = LegacyList(1, SourceTake,
            new SortSpec("id", Descending: true), null, "player", "handPay");
        // The page key is removed, so the request carries only take, sort, include and the
        // optional player filter.
        q.Remove("page");
        if (playerId is { } pid) q["player_id"] = Inv(pid);

        var src = await GetAsync<Paginated<Debt>>("my/debts", q, ct).ConfigureAwait(false);
        // When calls overlap, the last completed fetch for a key is the one kept.
        _source[key] = src;
        return src;
    }

    // ---------- hand pays ----------

    public async Task<HandPaysPage> GetHandPaysAsync(HandPaysQuery query, bool refresh = true, CancellationToken ct = default)
    {
        // v2 pages on the server. Legacy has no hand-pay list, so it derives rows from the debt
        // snapshot.
        if (IsV2)
        {
            // Server-side pagination; no search filter is sent.
            var vq = V2List(query.Page, query.Take, query.Sort, null, PaysSortV2);
            if (query.PlayerId is { } pid) vq["filter[player_id]"] = Inv(pid);
            var v2 = await GetAsync<V2List<V2Payment>>(V2("hand-pays"), vq, ct).ConfigureAwait(false);
            // Each row carries the nested debt's details when the payment includes its debt.
            var page = FromV2(v2, p => new HandPayRow(PayFromV2(p), p.Player, p.DebtId, p.Debt?.Details));
            return new HandPaysPage(page, Truncated: false);
        }

        // Legacy: slice the capped snapshot locally.
        var src = await GetSourceAsync(query.PlayerId, refresh, ct).ConfigureAwait(false);
        // The snapshot's debts go through DebtMath's Flatten, Sort and Paginate in that order, so
        // paging applies to the sorted rows.
        var flat = DebtMath.Flatten(src.Data);
        var sorted = DebtMath.Sort(flat, query.Sort);
        var paged = DebtMath.Paginate(sorted, query.Page, query.Take);
        // For example, a server total of 620 exceeds 500, so the page is marked truncated because
        // debts beyond the first 500 were never fetched.
        return new HandPaysPage(paged, Truncated: src.Total > SourceTake);
    }

    public async Task CreateHandPayAsync(
        int playerId, int debtId, decimal amount, string? details, CancellationToken ct = default)
    {
        // Whitespace-only details become null, and the body then omits the details key entirely
        // instead of sending null.
        var d = string.IsNullOrWhiteSpace(details) ? null : details.Trim();
        if (IsV2)
        {
            // The debt is identified by its path; player_id is not sent.
            object body = d is null ? new { amount } : new { amount, details = d };
            await SendAsync(HttpMethod.Post, V2("debts/" + Inv(debtId) + "/payments"), body, ct)
                .ConfigureAwait(false);
        }
        else
        {
            object body = d is null
                ? new { price = amount, player_id = playerId, debt_id = debtId }
                : new { price = amount, player_id = playerId, debt_id = debtId, details = d };
            await SendAsync(HttpMethod.Post, "hand/pay", body, ct).ConfigureAwait(false);
        }
        // Also clears snapshots of unrelated players, since the cache is cleared as a whole.
        Invalidate();
    }

    public async Task DeleteHandPayAsync(int id, CancellationToken ct = default)
    {
        await SendAsync(HttpMethod.Delete, IsV2 ? V2("hand-pays/" + Inv(id)) : "hand/pay/" + Inv(id), null, ct)
            .ConfigureAwait(false);
        Invalidate();
    }

    // ---------- actuation ----------

    public async Task<IReadOnlyList<PlayerRef>> SearchPlayersAsync(string search, CancellationToken ct = default)
    {
        // A null search is treated as empty, and an empty term sends no search parameter at all.
        var term = (search ?? "").Trim();
        if (IsV2)
        {
            var q = new Dictionary<string, string>();
            if (term.Length > 0) q["search"] = term;
            var v2 = await GetAsync<V2List<PlayerRef>>(V2("lookups/players"), q, ct).ConfigureAwait(false);
            return v2.Data;
        }

        // Legacy: a small name-filtered set for the autofill.
        var q2 = new Dictionary<string, string> { ["take"] = "20" };
        // Legacy lookups request at most 20 players, filtered by name only when a term was given.
        if (term.Length > 0) q2["filter[name]"] = term;
        // Only the Data of the first page is returned.
        var legacy = await GetAsync<Paginated<PlayerRef>>("player/info", q2, ct).ConfigureAwait(false);
        return legacy.Data;
    }

    // ---------- ledger (purchases / sales) ----------

    private static (string /*legacy segment*/, string /*legacy list path*/, string /*v2 resource*/) Routes(LedgerKind kind)
        => kind == LedgerKind.Purchases
            ? ("purchase", "my/purchases", "purchases")
            : ("sale", "my/sales", "sales");

    /// <summary>
    /// Both route sets use the same normalized range, taking its FromText and ToText for their date
    /// filters.
    /// </summary>
    public async Task<Paginated<LedgerEntry>> GetLedgerAsync(LedgerKind kind, LedgerQuery query, CancellationToken ct = default)
    {
        // Routes returns the legacy mutation segment, the legacy list path and the v2 resource
        // name, in that order.
        var (_, legacyPath, v2Path) = Routes(kind);
        var range = query.Range.Normalized();

        if (IsV2)
        {
            var vq = V2List(query.Page, query.Take, query.Sort, query.Details);
            vq["filter[from]"] = range.FromText;
            vq["filter[to]"] = range.ToText;
            var v2 = await GetAsync<V2List<V2LedgerEntry>>(V2(v2Path), vq, ct).ConfigureAwait(false);
            return FromV2(v2, LedgerFromV2);
        }

        var q = LegacyList(query.Page, query.Take, query.Sort, query.Details, "captain");
        // Legacy takes datetimes, so the range is widened to cover whole days: the start day from
        // 00:00:00 and the end day through 23:59:59.
        q["FromDate"] = range.FromText + " 00:00:00";
        q["ToDate"] = range.ToText + " 23:59:59";
        return await GetAsync<Paginated<LedgerEntry>>(legacyPath, q, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The price is sent as "price" on legacy and as "amount" on v2; ledger mutations do not clear
    /// the debt snapshots.
    /// </summary>
    public Task CreateLedgerAsync(LedgerKind kind, string details, decimal price, CancellationToken ct = default)
    {
        if (!IsV2)
            return SendAsync(HttpMethod.Post, Routes(kind).Item1, new { details, price }, ct);
        return SendAsync(HttpMethod.Post, V2(Routes(kind).Item3), new { details, amount = price }, ct);
    }

    /// <summary>
    /// Both details and price are resent in full on update.
    /// </summary>
    public Task UpdateLedgerAsync(LedgerKind kind, int id, string details, decimal price, CancellationToken ct = default)
    {
        if (!IsV2)
            return SendAsync(HttpMethod.Put, Routes(kind).Item1 + "/" + Inv(id), new { details, price }, ct);
        return SendAsync(HttpMethod.Put, V2(Routes(kind).Item3 + "/" + Inv(id)), new { details, amount = price }, ct);
    }

    /// <summary>
    /// The delete path is built from the same resource names as update.
    /// </summary>
    public Task DeleteLedgerAsync(LedgerKind kind, int id, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete,
            IsV2 ? V2(Routes(kind).Item3 + "/" + Inv(id)) : Routes(kind).Item1 + "/" + Inv(id),
            null, ct);

    // ---------- cash report ----------

    public async Task<CashSummaryLoad> GetCashSummaryAsync(
        DateRange range, bool withDebts = true, CancellationToken ct = default)
    {
        // The normalized range is reused for both the request and the CashSummaryMath result.
        range = range.Normalized();

        if (IsV2)
        {
            // One call returns the whole summary.
            var vq = new Dictionary<string, string>
            {
                ["from"] = range.FromText,
                ["to"] = range.ToText,
            };
            var one = await GetAsync<V2Item<V2FinanceSummary>>(V2("finance/summary"), vq, ct).ConfigureAwait(false);
            return new CashSummaryLoad(
                CashSummaryMath.FromV2(one.Data, range),
                Truncated: false, DebtsError: null);
        }

        // The totals request and the refreshed debt snapshot are both started before either is
        // awaited, so they run concurrently.
        var q = range.FinanceQuery();
        var totalsTask = GetAsync<FinanceTotals>("total/my/purchases", q, ct);
        var debtsTask = withDebts ? GetSourceAsync(null, refresh: true, ct) : null;

        // A failure of the totals request propagates and fails the whole summary.
        var totals = await totalsTask.ConfigureAwait(false);

        Paginated<Debt>? debts = null;
        Exception? debtsError = null;
        // With withDebts false, no snapshot is fetched, and debts and the error both stay null.
        if (debtsTask is not null)
        {
            try
            {
                // Cancellation still propagates from here; any other failure only fills
                // DebtsError.
                debts = await debtsTask.ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                debtsError = e; // advisory section: don't fail the whole summary
            }
        }

        // Truncated is false when debts were skipped or failed, because a null total counts as 0.
        return new CashSummaryLoad(
            CashSummaryMath.FromLegacy(totals, debts?.Data, range),
            Truncated: (debts?.Total ?? 0) > SourceTake,
            DebtsError: debtsError);
    }
}
