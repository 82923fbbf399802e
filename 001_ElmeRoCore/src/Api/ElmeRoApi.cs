/*
 * Wraps the gym admin HTTP API: sign-in, subscriptions, invoices, training courses, activity log,
 * login sessions, and gym and profile settings. Most public methods build a query dictionary and
 * choose either a legacy path or an admin/v1 path. They then call SendAsync<T>, SendRawAsync or
 * SendBytesAsync, and all three of these end in SendBytesAsync. SendBytesAsync builds the URL,
 * adds the bearer token, client headers and gym header, sends the request, and turns transport
 * failures and non-success statuses into ApiException. Every request reads the session context for
 * the current token and the picked gym. A 401 on the session's own token calls NotifyExpired.
 * Legacy responses arrive as Paginated<T> and v2 responses as V2List, V2Item, V2One or V2Page, and
 * callers turn them into PageOf or TrainingPage.
 */
using ElmeRo.Core.Auth;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;
using ElmeRo.Core.Training;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElmeRo.Core.Api;

/// <summary>
/// One sealed class serves six interfaces, so billing, training, security and raw-transport callers
/// all share one HttpClient, one session and one error mapping.
/// </summary>
public sealed class ElmeRoApi : IBillingApi, IElmeRoApi, IApiTransport, IApiBinaryTransport, ITrainingApi, ISecurityApi
{
    /// <summary>
    /// V2 adds this prefix to a path, and several v2 calls also insert it through string
    /// interpolation.
    /// </summary>
    public const string V2Prefix = "admin/v1/";

    /// <summary>
    /// SendBytesAsync compares the request path with this value to skip the session's Authorization
    /// header and to skip session expiry on a 401.
    /// </summary>
    public const string LoginPath = "auth/login";

    /// <summary>
    /// This header carries the picked gym's uuid. It is added only to requests that use the
    /// session's own token.
    /// </summary>
    public const string GymHeader = "X-Gym-Id";

    /// <summary>
    /// This holds the same text as V2Prefix.
    /// </summary>
    public const string V1 = "admin/v1/";

    /// <summary>
    /// This holds the same text as V2Prefix.
    /// </summary>
    private const string TrainingV2 = "admin/v1/";

    /// <summary>
    /// Requests are built with relative paths, so they resolve against this client's BaseAddress.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// The token and picked gym are read from this context on every call rather than cached, so
    /// signing in again or switching gym takes effect on the next request.
    /// </summary>
    private readonly ISessionContext _session;
    /// <summary>
    /// This is read only after a send has thrown, to tell Offline apart from Unreachable.
    /// </summary>
    private readonly INetworkStatus _network;
    private readonly ILogger<ElmeRoApi> _log;
    /// <summary>
    /// Gives extra headers for each path, applied before the gym header.
    /// </summary>
    private readonly IClientHeaders _clientHeaders;

    /// <summary>
    /// Strips leading slashes, then adds the prefix. V2("/invoices") and V2("invoices") both give
    /// "admin/v1/invoices".
    /// </summary>
    private static string V2(string path) => V2Prefix + path.TrimStart('/');

    /// <summary>
    /// Formats with the invariant culture, so ids and page numbers in paths and queries do not
    /// depend on the machine's regional settings.
    /// </summary>
    private static string S(int n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The log and client headers are optional and fall back to no-op instances, so the fields are
    /// never null after construction.
    /// </summary>
    public ElmeRoApi(HttpClient http, ISessionContext session, INetworkStatus network, ILogger<ElmeRoApi>? log = null, IClientHeaders? clientHeaders = null)
    {
        _http = http;
        _session = session;
        _network = network;
        _log = log ?? NullLogger<ElmeRoApi>.Instance;
        _clientHeaders = clientHeaders ?? NoClientHeaders.Instance;
        // A BaseAddress the caller has already set is kept. The default is used only when none was
        // given.
        if (_http.BaseAddress is null) _http.BaseAddress = new Uri("https://api.gym-admin.example/api/");
        // HttpClient defaults to 100s, which overrides the configured ApiConfig.Timeout.
        if (_http.Timeout == TimeSpan.FromSeconds(100)) _http.Timeout = ApiConfig.Timeout;
    }

    /// <summary>
    /// The path equals LoginPath, so no session token is attached even if one exists. A 401 here
    /// becomes an exception but does not expire the session.
    /// </summary>
    public Task<LoginResponse> LoginAsync(string phone, string password, CancellationToken ct = default)
        => SendAsync<LoginResponse>(HttpMethod.Post, LoginPath, null, new { phone, password }, ct);

    /// <summary>
    /// Returns the signed-in user from the session's current token.
    /// </summary>
    public Task<User> GetMeAsync(CancellationToken ct = default)
        => SendAsync<User>(HttpMethod.Get, "auth/details", null, null, ct);

    /// <summary>
    /// The response body is read and then thrown away. Only a failure status matters here.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct = default)
        => await SendRawAsync(HttpMethod.Get, "auth/logout", null, null, ct).ConfigureAwait(false);

    // ------------------------------------------------------------------ billing

    public async Task<PageOf<Subscription>> GetSubscriptionsLegacyAsync(LegacySubscriptionQuery query, CancellationToken ct = default)
    {
        // Query for the legacy subscription list. "include" asks the server to embed the player
        // and card, and sort is passed through exactly as given.
        var q = new Dictionary<string, string>
        {
            ["take"] = S(query.Take),
            ["page"] = S(query.Page),
            ["sort"] = query.Sort,
            ["include"] = "player,card",
        };
        // Optional filters are added only when set. IsActive is sent as "1" or "0", and empty date
        // strings are left out entirely.
        if (query.PlayerId is { } playerId) q["player_id"] = S(playerId);
        if (query.IsActive is { } active) q["filter[is_active]"] = active ? "1" : "0";
        if (!string.IsNullOrEmpty(query.StartDate)) q["filter[start_date]"] = query.StartDate;
        if (!string.IsNullOrEmpty(query.ExpairDate)) q["filter[expair_date]"] = query.ExpairDate;
        // The legacy endpoint returns a Paginated envelope, which FromLegacy turns into the shared
        // PageOf shape.
        var page = await SendAsync<Paginated<Subscription>>(HttpMethod.Get, "my/subscriptions", q, null, ct).ConfigureAwait(false);
        return PageOf<Subscription>.FromLegacy(page);
    }

    public async Task<PageOf<ExpiredPlayer>> GetExpiredPlayersAsync(int page, int take, CancellationToken ct = default)
    {
        // The player_expaired flag turns the general player listing into the expired-players view.
        var q = new Dictionary<string, string>
        {
            ["take"] = S(take),
            ["page"] = S(page),
            ["player_expaired"] = "1",
        };
        var result = await SendAsync<Paginated<ExpiredPlayer>>(HttpMethod.Get, "player/info", q, null, ct).ConfigureAwait(false);
        return PageOf<ExpiredPlayer>.FromLegacy(result);
    }

    public async Task<bool> HasPreviousSubscriptionAsync(int playerId, CancellationToken ct = default)
    {
        // take=1 keeps the response small. Only the count is needed.
        var q = new Dictionary<string, string> { ["take"] = "1", ["player_id"] = S(playerId) };
        var page = await SendAsync<Paginated<Subscription>>(HttpMethod.Get, "my/subscriptions", q, null, ct).ConfigureAwait(false);
        // Checks both the reported Total and the rows actually returned. For example, Total 0 with
        // one row in Data still gives true.
        return Math.Max(page.Total, page.Data.Count) > 0;
    }

    /// <summary>
    /// The endpoint comes from the caller, so the path is not fixed here. The body is serialized as
    /// JSON.
    /// </summary>
    public async Task SaveSubscriptionLegacyAsync(string endpoint, IReadOnlyDictionary<string, object?> body, CancellationToken ct = default)
        => await SendRawAsync(HttpMethod.Post, endpoint, null, body, ct).ConfigureAwait(false);

    public async Task UpdateSubscriptionLegacyAsync(int id, IReadOnlyDictionary<string, object?> body, CancellationToken ct = default)
        => await SendRawAsync(HttpMethod.Put, "subscription/" + S(id), null, body, ct).ConfigureAwait(false);

    public async Task DeleteSubscriptionLegacyAsync(int id, CancellationToken ct = default)
        => await SendRawAsync(HttpMethod.Delete, "subscription/" + S(id), null, null, ct).ConfigureAwait(false);

    /// <summary>
    /// Lists the gym's own subscriptions, with the latest expair_date first, and embeds each card.
    /// </summary>
    public async Task<PageOf<LegacyGymSubscription>> GetMyGymSubscriptionsAsync(int page, int take, CancellationToken ct = default)
    {
        var q = new Dictionary<string, string>
        {
            ["take"] = S(take),
            ["page"] = S(page),
            ["sort"] = "-expair_date",
            ["include"] = "card",
        };
        var result = await SendAsync<Paginated<LegacyGymSubscription>>(HttpMethod.Get, "my/subscriptions/gym", q, null, ct).ConfigureAwait(false);
        return PageOf<LegacyGymSubscription>.FromLegacy(result);
    }

    public async Task<IReadOnlyList<PlayerOption>> SearchPlayersAsync(string search, bool v2, CancellationToken ct = default)
    {
        // Trimming first means a whitespace-only search counts as empty and sends no filter.
        search = search.Trim();
        if (v2)
        {
            // With an empty search the query is null, so BuildPath adds no "?" at all.
            var v2Query = search.Length > 0 ? new Dictionary<string, string> { ["search"] = search } : null;
            var found = await SendAsync<V2Item<List<PlayerOption>>>(HttpMethod.Get, V2("lookups/players"), v2Query, null, ct).ConfigureAwait(false);
            // A v2 response whose data is null gives an empty list instead of null.
            return found.Data ?? new List<PlayerOption>();
        }
        // The legacy search always returns at most 30 players and filters by name only.
        var q = new Dictionary<string, string> { ["take"] = "30" };
        if (search.Length > 0) q["filter[name]"] = search;
        var page = await SendAsync<Paginated<PlayerOption>>(HttpMethod.Get, "player/info", q, null, ct).ConfigureAwait(false);
        return page.Data;
    }

    public async Task<IReadOnlyList<CardOption>> GetCardOptionsAsync(bool v2, CancellationToken ct = default)
    {
        if (v2)
        {
            // The v2 lookup already returns CardOption records, so no conversion is needed.
            var found = await SendAsync<V2Item<List<CardOption>>>(HttpMethod.Get, V2("lookups/cards"), null, null, ct).ConfigureAwait(false);
            return found.Data ?? new List<CardOption>();
        }
        // The legacy path reads up to 100 cards sorted by name, then maps them to CardOption
        // below.
        var q = new Dictionary<string, string> { ["take"] = "100", ["sort"] = "name" };
        var page = await SendAsync<Paginated<Card>>(HttpMethod.Get, "my/cards", q, null, ct).ConfigureAwait(false);
        // Legacy cards hold price and days as strings. These are parsed with the invariant
        // culture, and any value that fails to parse becomes null. For example, "1,250.50" gives
        // 1250.50, while "abc" gives a null Price.
        return page.Data.Select(c => new CardOption
        {
            Id = c.Id,
            Name = c.Name,
            Price = decimal.TryParse(c.Price, NumberStyles.Number, CultureInfo.InvariantCulture, out var price) ? price : null,
            Days = int.TryParse(c.Days, NumberStyles.Integer, CultureInfo.InvariantCulture, out var days) ? days : null,
        }).ToList();
    }

    /// <summary>
    /// Builds the v2 paging keys. per_page is clamped to the range 1 to MaxPerPage, so 0 becomes 1
    /// and anything above the ceiling becomes the ceiling.
    /// </summary>
    private static Dictionary<string, string> V2Page(int page, int perPage) => new()
    {
        ["page"] = S(page),
        ["per_page"] = S(Math.Clamp(perPage, 1, V2Query.MaxPerPage)),
    };

    public async Task<PageOf<SubscriptionV2>> GetSubscriptionsV2Async(V2SubscriptionQuery query, CancellationToken ct = default)
    {
        var q = V2Page(query.Page, query.PerPage);
        // v2 subscriptions are always listed newest first. Each filter below is sent only when it
        // has a value.
        q["sort"] = "-created_at";
        if (query.PlayerId is { } playerId) q["filter[player_id]"] = S(playerId);
        if (!string.IsNullOrEmpty(query.Status)) q["filter[status]"] = query.Status;
        if (!string.IsNullOrEmpty(query.From)) q["filter[from]"] = query.From;
        if (!string.IsNullOrEmpty(query.To)) q["filter[to]"] = query.To;
        var list = await SendAsync<V2List<SubscriptionV2, NoSummary>>(HttpMethod.Get, V2("subscriptions"), q, null, ct).ConfigureAwait(false);
        return PageOf<SubscriptionV2>.FromV2(list);
    }

    public async Task<PageOf<SubscriptionV2>> GetExpiringSubscriptionsV2Async(int days, int page, int perPage, CancellationToken ct = default)
    {
        var q = V2Page(page, perPage);
        // days sets how far ahead to look. Paging follows the same clamped rules as the other v2
        // lists.
        q["days"] = S(days);
        var list = await SendAsync<V2List<SubscriptionV2, NoSummary>>(HttpMethod.Get, V2("subscriptions/expiring"), q, null, ct).ConfigureAwait(false);
        return PageOf<SubscriptionV2>.FromV2(list);
    }

    /// <summary>
    /// A response with null data gives an empty SubscriptionResultV2 rather than an exception.
    /// </summary>
    public async Task<SubscriptionResultV2> CreateSubscriptionV2Async(IReadOnlyDictionary<string, object?> body, CancellationToken ct = default)
        => (await SendAsync<V2Item<SubscriptionResultV2>>(HttpMethod.Post, V2("subscriptions"), null, body, ct).ConfigureAwait(false)).Data
            ?? new SubscriptionResultV2();

    /// <summary>
    /// Renewal is a POST to the item's /renew sub-path and returns a result the same way creation
    /// does.
    /// </summary>
    public async Task<SubscriptionResultV2> RenewSubscriptionV2Async(int id, IReadOnlyDictionary<string, object?> body, CancellationToken ct = default)
        => (await SendAsync<V2Item<SubscriptionResultV2>>(HttpMethod.Post, V2("subscriptions/" + S(id) + "/renew"), null, body, ct).ConfigureAwait(false)).Data
            ?? new SubscriptionResultV2();

    /// <summary>
    /// Update and delete ignore the response body. Only a failure status raises an exception.
    /// </summary>
    public async Task UpdateSubscriptionV2Async(int id, IReadOnlyDictionary<string, object?> body, CancellationToken ct = default)
        => await SendRawAsync(HttpMethod.Put, V2("subscriptions/" + S(id)), null, body, ct).ConfigureAwait(false);

    public async Task DeleteSubscriptionV2Async(int id, CancellationToken ct = default)
        => await SendRawAsync(HttpMethod.Delete, V2("subscriptions/" + S(id)), null, null, ct).ConfigureAwait(false);

    /// <summary>
    /// Invoice filters are kept separate from paging so the list call and the CSV export apply
    /// exactly the same filters.
    /// </summary>
    internal static Dictionary<string, string> InvoiceFilters(InvoiceQuery query)
    {
        var q = new Dictionary<string, string> { ["sort"] = query.Sort };
        if (!string.IsNullOrEmpty(query.Status)) q["filter[status]"] = query.Status;
        if (!string.IsNullOrEmpty(query.Kind)) q["filter[kind]"] = query.Kind;
        if (!string.IsNullOrEmpty(query.From)) q["filter[from]"] = query.From;
        if (!string.IsNullOrEmpty(query.To)) q["filter[to]"] = query.To;
        // Overdue is sent only when true. A false value leaves the key out.
        if (query.Overdue) q["filter[overdue]"] = "1";
        // Search is skipped when blank and trimmed otherwise. The other string filters are skipped
        // only when null or empty.
        if (!string.IsNullOrWhiteSpace(query.Search)) q["filter[search]"] = query.Search.Trim();
        if (query.PlayerId is { } playerId) q["filter[player_id]"] = S(playerId);
        return q;
    }

    public async Task<InvoicesPage> GetInvoicesAsync(InvoiceQuery query, CancellationToken ct = default)
    {
        var q = V2Page(query.Page, query.PerPage);
        // Filters are copied over the paging keys. None of the filter keys overlap "page" or
        // "per_page".
        foreach (var (key, value) in InvoiceFilters(query)) q[key] = value;
        var list = await SendAsync<V2List<Invoice, InvoiceSummary>>(HttpMethod.Get, V2("invoices"), q, null, ct).ConfigureAwait(false);
        // The summary comes from the response meta and is null when the server sends no meta.
        return new InvoicesPage(PageOf<Invoice>.FromV2(list), list.Meta?.Summary);
    }

    /// <summary>
    /// Unlike the subscription calls, an invoice response with null data throws BadResponse tagged
    /// with status 200. Callers always get either an Invoice or an exception.
    /// </summary>
    private async Task<Invoice> InvoiceFrom(HttpMethod method, string path, IReadOnlyDictionary<string, string>? query, object? body, CancellationToken ct)
        => (await SendAsync<V2Item<Invoice>>(method, V2(path), query, body, ct).ConfigureAwait(false)).Data
            ?? throw new ApiException(ApiErrorKind.BadResponse, (int)HttpStatusCode.OK, "Empty invoice");

    public Task<Invoice> GetInvoiceAsync(int id, CancellationToken ct = default)
        => InvoiceFrom(HttpMethod.Get, "invoices/" + S(id), null, null, ct);

    public Task<Invoice> CreateInvoiceAsync(IReadOnlyDictionary<string, object?> body, CancellationToken ct = default)
        => InvoiceFrom(HttpMethod.Post, "invoices", null, body, ct);

    public Task<Invoice> RecordPaymentAsync(int invoiceId, IReadOnlyDictionary<string, object?> body, CancellationToken ct = default)
        => InvoiceFrom(HttpMethod.Post, "invoices/" + S(invoiceId) + "/payments", null, body, ct);

    /// <summary>
    /// Voiding a payment posts the reason as a JSON body and returns the updated invoice.
    /// </summary>
    public Task<Invoice> VoidPaymentAsync(int invoiceId, int paymentId, string reason, CancellationToken ct = default)
        => InvoiceFrom(HttpMethod.Post, $"invoices/{S(invoiceId)}/payments/{S(paymentId)}/void", null,
            new Dictionary<string, object?> { ["reason"] = reason }, ct);

    public Task<Invoice> VoidInvoiceAsync(int invoiceId, string reason, bool cancelSubscription, CancellationToken ct = default)
    {
        // cancel_subscription goes in the query string, not the body, and only when requested.
        var query = cancelSubscription ? new Dictionary<string, string> { ["cancel_subscription"] = "1" } : null;
        return InvoiceFrom(HttpMethod.Post, "invoices/" + S(invoiceId) + "/void", query,
            new Dictionary<string, object?> { ["reason"] = reason }, ct);
    }

    public Task<byte[]> GetInvoicePdfAsync(int invoiceId, string lang, bool receipt, CancellationToken ct = default)
    {
        var query = new Dictionary<string, string> { ["lang"] = lang };
        // Without format=receipt the default PDF layout is returned.
        if (receipt) query["format"] = "receipt";
        // The Accept header is set to PDF, and the raw bytes come back without any JSON decoding.
        return SendBytesAsync(HttpMethod.Get, V2("invoices/" + S(invoiceId) + "/pdf"), query, null, ct, "application/pdf");
    }

    public Task<byte[]> ExportInvoicesCsvAsync(InvoiceQuery query, CancellationToken ct = default)
    {
        var q = InvoiceFilters(query);
        // The export uses the filters only, with no paging keys, plus format=csv.
        q["format"] = "csv";
        return SendBytesAsync(HttpMethod.Get, V2("invoices/export"), q, null, ct, "text/csv");
    }

    /// <summary>
    /// Missing billing data gives an empty GymBilling object.
    /// </summary>
    public async Task<GymBilling> GetMyGymBillingAsync(CancellationToken ct = default)
        => (await SendAsync<V2Item<GymBilling>>(HttpMethod.Get, V2("my-gym/billing"), null, null, ct).ConfigureAwait(false)).Data
            ?? new GymBilling();

    /// <summary>
    /// Platform invoices live under the gym's billing path. They are a different set of invoices
    /// from those reached through GetInvoicePdfAsync.
    /// </summary>
    public Task<byte[]> GetPlatformInvoicePdfAsync(int invoiceId, string lang, CancellationToken ct = default)
        => SendBytesAsync(HttpMethod.Get, V2("my-gym/billing/invoices/" + S(invoiceId) + "/pdf"),
            new Dictionary<string, string> { ["lang"] = lang }, null, ct, "application/pdf");

    // ------------------------------------------------------------------ low-level

    /// <summary>
    /// <c>take=1</c> keeps the transfer tiny while <see cref="Paginated{T}.Total"/>
    /// still comes back in full — the whole body isn't needed just to count.
    /// </summary>
    public async Task<int> CountAsync(string endpoint, IReadOnlyDictionary<string, string>? query = null, CancellationToken ct = default)
    {
        // take=1 is set first, so a "take" key in the caller's query overrides it.
        var countQuery = new Dictionary<string, string> { ["take"] = "1" };
        if (query is not null)
            foreach (var (k, v) in query) countQuery[k] = v;
        // Rows are read as JsonElement because only Total is used, so this works for any endpoint
        // that returns a Paginated envelope.
        var page = await SendAsync<Paginated<JsonElement>>(HttpMethod.Get, endpoint, countQuery, null, ct).ConfigureAwait(false);
        return page.Total;
    }

    /// <summary>
    /// The range is normalized before it is turned into query keys.
    /// </summary>
    public Task<FinanceTotals> GetFinanceTotalsAsync(DateRange range, CancellationToken ct = default)
        => SendAsync<FinanceTotals>(HttpMethod.Get, "total/my/purchases", range.Normalized().FinanceQuery(), null, ct);

    public async Task<IReadOnlyList<CardPurchase>> GetCardPurchasesAsync(DateRange range, CancellationToken ct = default)
    {
        // FromDate and ToDate come from the normalized range's text form. take caps the result at
        // 100 rows.
        var normalized = range.Normalized();
        var query = new Dictionary<string, string>
        {
            ["take"] = "100",
            ["FromDate"] = normalized.FromText,
            ["ToDate"] = normalized.ToText,
        };
        // This endpoint returns a bare JSON array, not a Paginated envelope.
        var purchases = await SendAsync<List<CardPurchase>>(HttpMethod.Get, "my/gym/card/perchase", query, null, ct).ConfigureAwait(false);
        return purchases;
    }

    public async Task<IReadOnlyList<Card>> GetMyCardsAsync(CancellationToken ct = default)
    {
        // Returns only the first 100 cards. No further pages are requested.
        var query = new Dictionary<string, string> { ["take"] = "100" };
        var page = await SendAsync<Paginated<Card>>(HttpMethod.Get, "my/cards", query, null, ct).ConfigureAwait(false);
        return page.Data;
    }

    /// <summary>
    /// Builds a relative URL from a path and an optional query. Keys and values are escaped in the
    /// dictionary's enumeration order. For example, "/x" with {a: "b c"} gives "x?a=b%20c".
    /// </summary>
    internal static string BuildPath(string path, IReadOnlyDictionary<string, string>? query)
    {
        // The leading slash is removed so the path resolves under BaseAddress's own path instead
        // of the host root.
        path = path.TrimStart('/');
        if (query is null || query.Count == 0) return path;
        var sb = new StringBuilder(path).Append('?');
        var first = true;
        foreach (var (key, value) in query)
        {
            if (!first) sb.Append('&');
            first = false;
            sb.Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(value));
        }
        return sb.ToString();
    }

    /// <summary>Sends to a JSON endpoint and decodes its (single) object body.</summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, IReadOnlyDictionary<string, string>? query, object? body, CancellationToken ct)
    {
        // All transport and status errors have already been handled by the time the text comes
        // back here.
        var text = await SendRawAsync(method, path, query, body, ct).ConfigureAwait(false);
        try
        {
            // A JSON body of literal null deserializes to null, which is reported as an empty
            // response.
            return JsonSerializer.Deserialize<T>(text, ApiJson.Options)
                ?? throw new ApiException(ApiErrorKind.BadResponse, (int)HttpStatusCode.OK, "Empty response");
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Malformed or mismatched JSON is logged with its path and wrapped as BadResponse with
            // status 200, since the request itself succeeded.
            _log.LogWarning(ex, "Unexpected body from {Path}", path);
            throw new ApiException(ApiErrorKind.BadResponse, (int)HttpStatusCode.OK, inner: ex);
        }
    }

    /// <summary>
    /// Sends a request and returns the raw response body.
    /// </summary>
    public Task<string> SendAsync(HttpMethod method, string path, IReadOnlyDictionary<string, string>? query = null, object? body = null, CancellationToken ct = default)
        => SendRawAsync(method, path, query, body, ct);

    /// <summary>Raw-bytes read — the PDF report endpoints. Same auth/gym/error handling as the JSON path.</summary>
    public Task<byte[]> GetBytesAsync(string path, IReadOnlyDictionary<string, string>? query, string accept, CancellationToken ct = default)
        => SendBytesAsync(HttpMethod.Get, path, query, null, ct, accept);

    /// <summary>
    /// Decodes the body as UTF-8 text. bearer is passed through so a caller can act with a token
    /// other than the session's.
    /// </summary>
    private async Task<string> SendRawAsync(HttpMethod method, string path, IReadOnlyDictionary<string, string>? query, object? body, CancellationToken ct, string? bearer = null)
    {
        // Passed by name so the default Accept of application/json stays in place.
        var bytes = await SendBytesAsync(method, path, query, body, ct, bearer: bearer).ConfigureAwait(false);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Extra client headers are added per path without validation; they are added before the gym
    /// header, and TryAdd does not replace a value already set. The gym header is added only when
    /// <paramref name="withGym"/> is set and the picked gym has a non-empty uuid.
    /// </summary>
    private void AddClientAndGymHeaders(HttpRequestMessage request, string path, bool withGym)
    {
        foreach (var (headerName, headerValue) in _clientHeaders.For(path))
            request.Headers.TryAddWithoutValidation(headerName, headerValue);
        // The pattern requires a session, a picked gym and a uuid of at least one character.
        // Otherwise no gym header is sent.
        if (withGym && _session.Current?.PickedGym?.Uuid is { Length: > 0 } gym)
            request.Headers.TryAddWithoutValidation(GymHeader, gym);
    }

    /// <summary>
    /// The single send path for almost every call. It builds the request, adds auth and headers,
    /// sends, and either returns the body bytes or throws an ApiException.
    /// </summary>
    private async Task<byte[]> SendBytesAsync(HttpMethod method, string path, IReadOnlyDictionary<string, string>? query, object? body, CancellationToken ct, string accept = "application/json", string? bearer = null)
    {
        // Disposing the request also disposes any content attached below, including multipart
        // bodies.
        using var request = new HttpRequestMessage(method, BuildPath(path, query));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));

        // An explicit bearer wins over the session token. The login path skips the session token
        // but still sends an explicit bearer. For example, LoginAsync with a live session sends no
        // Authorization header, while LogoutTokenAsync sends its given token.
        var token = bearer ?? _session.Current?.Token;
        if (!string.IsNullOrEmpty(token) && !(path == LoginPath && bearer is null))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // The gym header goes only with the session's own token.
        AddClientAndGymHeaders(request, path, withGym: bearer is null);

        // HttpContent such as multipart form data is sent as it is. Any other non-null object is
        // serialized as JSON with ApiJson.Options. A null body means the request has no content.
        if (body is HttpContent content)
            request.Content = content;
        else if (body is not null)
            request.Content = JsonContent.Create(body, options: ApiJson.Options);

        HttpResponseMessage response;
        try
        {
            // Exceptions thrown by the send itself are mapped below. Status failures are handled
            // after the response arrives.
            response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A cancellation the caller did not ask for comes from the HttpClient timeout, so it
            // becomes Timeout. When the caller's own token is cancelled, the exception is not
            // caught and passes through unchanged.
            throw new ApiException(ApiErrorKind.Timeout, inner: ex);
        }
        catch (HttpRequestException ex)
        {
            // Network status is checked only after the failure. If the network is up, the server
            // could not be reached. If it is down, the device is offline.
            var kind = _network.IsAvailable ? ApiErrorKind.Unreachable : ApiErrorKind.Offline;
            _log.LogWarning(ex, "{Method} {Path} failed: {Kind}", method, path, kind);
            throw new ApiException(kind, inner: ex);
        }

        // The response is disposed on every exit, whether the call returns or throws.
        using (response)
        {
            // Missing content is treated as an empty body. A 204 therefore returns an empty array,
            // and callers that decode text get an empty string.
            var bytes = response.Content is null ? [] : await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return bytes;

            // ErrorParser builds the ApiException from the status code and the body text. Its Kind
            // drives the expiry check below.
            var error = ErrorParser.Parse((int)response.StatusCode, Encoding.UTF8.GetString(bytes));
            _log.LogInformation("{Method} {Path} -> {Status} {Kind}", method, path, (int)response.StatusCode, error.Kind);

            // Unauthorized on the attached session means its token died — tell the
            // host so the user gets sent back to login. Never on the login call
            // itself, where 401 just means "wrong password" — nor on the
            // profile-probe bearer (the PROSPECTIVE gym's token: a 401 there
            // says nothing about the session we're still signed into).
            if (error.Kind == ApiErrorKind.Unauthorized && path != LoginPath && bearer is null && _session.Current is not null)
                _session.NotifyExpired();

            // The parsed error is thrown whether or not the session was expired, so callers always
            // see the failure.
            throw error;
        }
    }

    // ------------------------------------------------------------------ /api/admin-training

    private static string I(int n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts a body either wrapped in a "data" property or sent bare. {"data":{"id":5}} and
    /// {"id":5} give the same result. A blank body is read as null and reported as an empty
    /// response.
    /// </summary>
    private static T Unwrap<T>(string text) where T : class
    {
        try
        {
            // Only a JSON object root is searched for "data". An array or other value root is
            // deserialized as it stands.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "null" : text);
            var root = doc.RootElement;
            return (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) ? data : root)
                .Deserialize<T>(ApiJson.Options)
                ?? throw new ApiException(ApiErrorKind.BadResponse, (int)HttpStatusCode.OK, "Empty response");
        }
        catch (JsonException ex)
        {
            // Parse and mapping errors become BadResponse tagged with status 200.
            throw new ApiException(ApiErrorKind.BadResponse, (int)HttpStatusCode.OK, inner: ex);
        }
    }

    /// <summary>
    /// Reads the new record's id from a create response in either the wrapped or the bare form.
    /// </summary>
    private static int CreatedId(string text)
    {
        var id = Unwrap<IdOnly>(text).Id;
        // An id of zero or below is rejected, so callers never receive an unusable id.
        if (id <= 0) throw new ApiException(ApiErrorKind.BadResponse, (int)HttpStatusCode.OK, "No id in the response");
        return id;
    }

    /// <summary>A 404 reads as a miss; any other failure propagates.</summary>
    private async Task<bool> ExistsAsync(string path, CancellationToken ct)
    {
        try
        {
            await SendRawAsync(HttpMethod.Get, path, null, null, ct).ConfigureAwait(false);
            return true;
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.NotFound)
        {
            return false;
        }
    }

    /// <summary>
    /// Lists the gym's courses newest first, with the player and captain embedded.
    /// </summary>
    public async Task<TrainingPage<Course>> GetMyGymCoursesAsync(int page, int take, string? title, CancellationToken ct = default)
    {
        var query = new Dictionary<string, string>
        {
            ["take"] = I(take),
            ["page"] = I(page),
            ["sort"] = "-created_at",
            ["include"] = "player,captain",
        };
        // The title filter is trimmed and sent only when it is not blank.
        if (!string.IsNullOrWhiteSpace(title)) query["filter[title]"] = title.Trim();
        var result = await SendAsync<Paginated<Course>>(HttpMethod.Get, "my/gym/course", query, null, ct).ConfigureAwait(false);
        return result.ToPage();
    }

    /// <summary>
    /// When include is null or empty, no query string is sent.
    /// </summary>
    public Task<Course> GetCourseAsync(int id, string? include = null, CancellationToken ct = default)
        => SendAsync<Course>(HttpMethod.Get, "course/" + I(id), string.IsNullOrEmpty(include) ? null : new Dictionary<string, string> { ["include"] = include }, null, ct);

    /// <summary>
    /// Creates the course and returns its server-assigned id. CreatedId rejects a missing or
    /// non-positive id.
    /// </summary>
    public async Task<int> CreateCourseAsync(LegacyCourseBody body, CancellationToken ct = default)
        => CreatedId(await SendRawAsync(HttpMethod.Post, "course", null, body, ct).ConfigureAwait(false));

    public async Task UpdateCourseAsync(int id, LegacyCourseBody body, CancellationToken ct = default)
        => await SendRawAsync(HttpMethod.Put, "course/" + I(id), null, body, ct).ConfigureAwait(false);

    /// <summary>
    /// Parses the body here rather than through Unwrap, because this endpoint's root may be an
    /// array.
    /// </summary>
    public async Task<FullCourse> GetFullCourseAsync(int id, CancellationToken ct = default)
    {
        var text = await SendRawAsync(HttpMethod.Get, "full/course/" + I(id), null, null, ct).ConfigureAwait(false);
        try
        {
            // The endpoint returns a one-element ARRAY rather than a single
            // object — accept both, defensively.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "[]" : text);
            // A blank body was turned into an empty array, so it ends up as null. A non-empty
            // array yields its first element, and any other root that is not an object also gives
            // null.
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Array)
                return root.GetArrayLength() == 0 ? null : root[0].Deserialize<FullCourse>(ApiJson.Options);
            return root.ValueKind == JsonValueKind.Object ? root.Deserialize<FullCourse>(ApiJson.Options) : null;
        }
        catch (JsonException ex)
        {
            throw new ApiException(ApiErrorKind.BadResponse, (int)HttpStatusCode.OK, inner: ex);
        }
    }

    public async Task<TrainingPage<DayMuscleLink>> GetDayMusclesPageAsync(int courseDayId, int page, CancellationToken ct = default)
    {
        // The page size is fixed at 200 rows sorted by id, so callers read through the pages by
        // page number.
        var query = new Dictionary<string, string>
        {
            ["take"] = I(200),
            ["page"] = I(page),
            ["sort"] = "id",
            ["filter[course_day_id]"] = I(courseDayId),
            ["include"] = "muscle,day,trainings",
        };
        var result = await SendAsync<Paginated<DayMuscleLink>>(HttpMethod.Get, "my/day/muscles", query, null, ct).ConfigureAwait(false);
        return result.ToPage();
    }

    /// <summary>
    /// Links a library day to a course and returns the id of the new course-day link.
    /// </summary>
    public async Task<int> AddCourseDayAsync(int courseId, int dayId, CancellationToken ct = default)
        => CreatedId(await SendRawAsync(HttpMethod.Post, "courses/days", null, new { course_id = courseId, day_id = dayId }, ct).ConfigureAwait(false));

    public async Task DeleteCourseDayAsync(int courseDayId, CancellationToken ct = default)
        => await SendRawAsync(HttpMethod.Delete, "courses/days/" + I(courseDayId), null, null, ct).ConfigureAwait(false);

    /// <summary>
    /// Links a muscle to a course day. The returned id is the one that DeleteDayMuscleAsync and
    /// DayMuscleExistsAsync take.
    /// </summary>
    public async Task<int> AddDayMuscleAsync(int courseDayId, int muscleId, CancellationToken ct = default)
        => CreatedId(await SendRawAsync(HttpMethod.Post, "days/muscles", null, new { course_day_id = courseDayId, muscle_id = muscleId }, ct).ConfigureAwait(false));

    public async Task DeleteDayMuscleAsync(int id, CancellationToken ct = default)
        => await SendRawAsync(HttpMethod.Delete, "days/muscles/" + I(id), null, null, ct).ConfigureAwait(false);

    /// <summary>
    /// True when a GET on the link succeeds, false on a 404. Any other error propagates.
    /// </summary>
    public Task<bool> DayMuscleExistsAsync(int id, CancellationToken ct = default)
        => ExistsAsync("days/muscles/" + I(id), ct);

    /// <summary>
    /// Links an exercise and a push to a day-muscle entry. The property names in the anonymous body
    /// are the field names the server receives.
    /// </summary>
    public async Task<int> AddMuscleTrainingAsync(int dayMuscleId, int trainingId, int pushId, CancellationToken ct = default)
        => CreatedId(await SendRawAsync(HttpMethod.Post, "muscles/trainings", null,
            new { cdm_id = dayMuscleId, training_id = trainingId, push_id = pushId }, ct).ConfigureAwait(false));

    public async Task DeleteMuscleTrainingAsync(int id, CancellationToken ct = default)
        => await SendRawAsync(HttpMethod.Delete, "muscles/trainings/" + I(id), null, null, ct).ConfigureAwait(false);

    public Task<bool> MuscleTrainingExistsAsync(int id, CancellationToken ct = default)
        => ExistsAsync("muscles/trainings/" + I(id), ct);

    /// <summary>
    /// The numbers text is trimmed before it is posted.
    /// </summary>
    public async Task<int> CreatePushAsync(string numbers, CancellationToken ct = default)
        => CreatedId(await SendRawAsync(HttpMethod.Post, "push", null, new { numbers = numbers.Trim() }, ct).ConfigureAwait(false));

    public async Task<IReadOnlyList<LibraryItem>> GetLibraryLegacyAsync(LibraryKind kind, string? search, CancellationToken ct = default)
    {
        // Kinds other than Days, Muscles and Trainings go to the push endpoint.
        var endpoint = kind switch
        {
            LibraryKind.Days => "my/gym/day",
            LibraryKind.Muscles => "my/gym/muscle",
            LibraryKind.Trainings => "my/gym/training",
            _ => "my/gym/push",
        };
        var query = new Dictionary<string, string> { ["take"] = I(200), ["sort"] = "-id" };
        if (!string.IsNullOrWhiteSpace(search))
            query[kind == LibraryKind.Pushes ? "filter[numbers]" : "filter[name]"] = search.Trim();
        var page = await SendAsync<Paginated<LibraryItem>>(HttpMethod.Get, endpoint, query, null, ct).ConfigureAwait(false);
        return page.Data;
    }

    public async Task<IReadOnlyList<MiniUser>> SearchPlayersLegacyAsync(string? search, CancellationToken ct = default)
    {
        // The legacy player search returns at most 20 names, sorted by name.
        var query = new Dictionary<string, string> { ["take"] = "20", ["sort"] = "name" };
        if (!string.IsNullOrWhiteSpace(search)) query["filter[name]"] = search.Trim();
        var page = await SendAsync<Paginated<MiniUser>>(HttpMethod.Get, "player/info", query, null, ct).ConfigureAwait(false);
        return page.Data;
    }

    // ---------- V2 — the admin/v1 surface

    public async Task<TrainingPage<Course>> GetCoursesV2Async(V2CourseQuery query, CancellationToken ct = default)
    {
        var q = new Dictionary<string, string>
        {
            ["per_page"] = I(Math.Clamp(query.PerPage, 1, V2Query.MaxPerPage)), // V2's hard ceiling
            ["page"] = I(query.Page),
            ["sort"] = "-created_at",
            ["include"] = "player,captain",
        };
        // Search is trimmed. The template flag is sent as "1" or "0" only when set, and status
        // only when it is non-empty.
        if (!string.IsNullOrWhiteSpace(query.Search)) q["filter[search]"] = query.Search.Trim();
        if (query.IsTemplate is { } tpl) q["filter[is_template]"] = tpl ? "1" : "0";
        if (!string.IsNullOrEmpty(query.Status)) q["filter[status]"] = query.Status;
        var page = await SendAsync<V2List<Course>>(HttpMethod.Get, "admin/v1/courses", q, null, ct).ConfigureAwait(false);
        return page.ToPage();
    }

    /// <summary>
    /// The single course is read through Unwrap, so the body may be wrapped in "data" or bare.
    /// Player and captain are always embedded.
    /// </summary>
    public async Task<Course> GetCourseV2Async(int id, CancellationToken ct = default)
        => Unwrap<Course>(await SendRawAsync(HttpMethod.Get, "admin/v1/courses/" + I(id),
            new Dictionary<string, string> { ["include"] = "player,captain" }, null, ct).ConfigureAwait(false));

    public async Task<int> CreateCourseV2Async(V2CourseBody body, CancellationToken ct = default)
        => CreatedId(await SendRawAsync(HttpMethod.Post, "admin/v1/courses", null, body, ct).ConfigureAwait(false));

    public async Task UpdateCourseV2Async(int id, V2CourseBody body, CancellationToken ct = default)
        => await SendRawAsync(HttpMethod.Put, "admin/v1/courses/" + I(id), null, body, ct).ConfigureAwait(false);

    public async Task DeleteCourseV2Async(int id, CancellationToken ct = default)
        => await SendRawAsync(HttpMethod.Delete, "admin/v1/courses/" + I(id), null, null, ct).ConfigureAwait(false);

    /// <summary>
    /// Reads the course's full day, muscle and exercise tree in a single call.
    /// </summary>
    public async Task<V2Tree> GetTreeV2Async(int id, CancellationToken ct = default)
        => Unwrap<V2Tree>(await SendRawAsync(HttpMethod.Get, "admin/v1/courses/" + I(id) + "/tree", null, null, ct).ConfigureAwait(false));

    /// <summary>
    /// The tree is replaced with a PUT, and the method returns the tree exactly as the server sends
    /// it back after saving.
    /// </summary>
    public async Task<V2Tree> SaveTreeV2Async(int id, TreePayload payload, CancellationToken ct = default)
        => Unwrap<V2Tree>(await SendRawAsync(HttpMethod.Put, "admin/v1/courses/" + I(id) + "/tree", null, payload, ct).ConfigureAwait(false));

    public async Task<int> CopyCourseV2Async(int id, string title, bool asTemplate, int? playerId, CancellationToken ct = default)
    {
        // The title is trimmed. player_id is sent only for a non-template copy that has a player,
        // so a template copy never carries one.
        var body = new Dictionary<string, object?> { ["title"] = title.Trim(), ["as_template"] = asTemplate };
        if (!asTemplate && playerId is { } p) body["player_id"] = p;
        return CreatedId(await SendRawAsync(HttpMethod.Post, "admin/v1/courses/" + I(id) + "/copy", null, body, ct).ConfigureAwait(false));
    }

    public async Task<AssignResult> AssignCourseV2Async(int id, IReadOnlyList<int> playerIds, bool notify, string? startsOn, string? endsOn, CancellationToken ct = default)
    {
        // bill is always sent as false. The date bounds are included only when given.
        var body = new Dictionary<string, object?> { ["player_ids"] = playerIds, ["notify"] = notify, ["bill"] = false };
        if (!string.IsNullOrEmpty(startsOn)) body["starts_on"] = startsOn;
        if (!string.IsNullOrEmpty(endsOn)) body["ends_on"] = endsOn;
        return Unwrap<AssignResult>(await SendRawAsync(HttpMethod.Post, "admin/v1/courses/" + I(id) + "/assign", null, body, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// The flag picks the action segment, so one method handles both archiving and unarchiving.
    /// </summary>
    public Task SetArchivedV2Async(int id, bool archived, CancellationToken ct = default)
        => SendRawAsync(HttpMethod.Post, $"{V2Prefix}courses/{I(id)}/{(archived ? "archive" : "unarchive")}", null, null, ct);

    public async Task<int> CountPlayersWithoutCourseV2Async(CancellationToken ct = default)
    {
        // Requests one page of 20 players, but only the total is used.
        var result = await this.SendAsync<V2List<MiniUser>>(
            HttpMethod.Get, "admin/v1/players/without-course",
            new Dictionary<string, string> { ["per_page"] = "20" }, null, ct).ConfigureAwait(false);
        // Meta carries the full count — all we need is the badge number.
        return result.Meta?.Total ?? result.Data.Count;
    }

    /// <summary>
    /// This sends its own request and skips the shared path, but adds the same gym and client headers.
    /// The 401 handling still expires the session.
    /// </summary>
    public async Task<byte[]> GetCoursePdfV2Async(int id, string lang, CancellationToken ct = default)
    {
        var route = $"admin/v1/courses/{I(id)}/pdf";
        // Any lang other than "en" is sent as "ar".
        var path = BuildPath(route, new Dictionary<string, string> { ["lang"] = lang == "en" ? "en" : "ar" });
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/pdf"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json", 0.5)); // a rejection still parses
        var token = _session.Current?.Token;
        // This path has no login-path or explicit-bearer case, so the session token is attached
        // whenever one exists.
        if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Headers are chosen by the route without its query string, the same way SendBytesAsync
        // passes the path before BuildPath adds the query.
        AddClientAndGymHeaders(request, route, withGym: true);

        HttpResponseMessage response;
        // Transport failures map to Timeout, Unreachable or Offline exactly as in SendBytesAsync,
        // but nothing is logged here.
        try { response = await _http.SendAsync(request, ct).ConfigureAwait(false); }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested) { throw new ApiException(ApiErrorKind.Timeout, inner: ex); }
        catch (HttpRequestException ex) { throw new ApiException(_network.IsAvailable ? ApiErrorKind.Unreachable : ApiErrorKind.Offline, inner: ex); }

        using (response)
        {
            var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return bytes;
            var error = ErrorParser.Parse((int)response.StatusCode, Encoding.UTF8.GetString(bytes));
            // Since only the session token is ever used here, any Unauthorized response with a
            // session expires it.
            if (error.Kind == ApiErrorKind.Unauthorized && _session.Current is not null) _session.NotifyExpired();
            throw error;
        }
    }

    public async Task<IReadOnlyList<LibraryItem>> GetLibraryV2Async(LibraryKind kind, string? search, int? muscleId = null, CancellationToken ct = default)
    {
        // LibraryKind.Trainings maps to the "exercises" segment. Any kind not listed falls through
        // to pushes.
        var segment = kind switch
        {
            LibraryKind.Days => "days",
            LibraryKind.Muscles => "muscles",
            LibraryKind.Trainings => "exercises",
            _ => "pushes",
        };
        // Sorted by position and limited to 100 items. This per_page is a fixed value and is not
        // run through the clamp.
        var query = new Dictionary<string, string> { ["per_page"] = "100", ["sort"] = "position" };
        if (!string.IsNullOrWhiteSpace(search)) query["filter[search]"] = search.Trim();
        // muscleId narrows the list to items linked to that muscle when it is given.
        if (muscleId is { } m) query["filter[muscle_id]"] = I(m);
        var page = await SendAsync<V2List<LibraryItem>>(HttpMethod.Get, $"admin/v1/training-library/{segment}", query, null, ct).ConfigureAwait(false);
        return page.Data;
    }

    public async Task<IReadOnlyList<MiniUser>> SearchPlayersV2Async(string? search, CancellationToken ct = default)
    {
        // A blank search sends no query, which leaves the list unfiltered.
        var query = string.IsNullOrWhiteSpace(search) ? null : new Dictionary<string, string> { ["search"] = search.Trim() };
        var page = await SendAsync<V2List<MiniUser>>(HttpMethod.Get, "admin/v1/lookups/players", query, null, ct).ConfigureAwait(false);
        return page.Data;
    }

    // ------------------------------------------------------------------ /api/admin-activity

    public Task<V2Page<AuditEntry>> GetAuditLogAsync(V2Query query, CancellationToken ct = default)
        => SendAsync<V2Page<AuditEntry>>(HttpMethod.Get, "admin/v1/activity-log", query.ToParams(), null, ct);

    /// <summary>
    /// Facets take only filter keys, with no paging, and come back through OneAsync's data
    /// unwrapping.
    /// </summary>
    public Task<AuditFacets> GetAuditFacetsAsync(IReadOnlyDictionary<string, string> filters, CancellationToken ct = default)
        => OneAsync<AuditFacets>("activity-log/facets", V2Query.FilterParams(filters), ct);

    public Task<AuditOptions> GetAuditOptionsAsync(CancellationToken ct = default)
        => OneAsync<AuditOptions>("activity-log/options", null, ct);

    public Task<AuditDetail> GetAuditEntryAsync(long id, CancellationToken ct = default)
        => OneAsync<AuditDetail>($"activity-log/{id}", null, ct);

    public Task<byte[]> ExportAuditLogAsync(IReadOnlyDictionary<string, string> filters, string? sort, CancellationToken ct = default)
    {
        // The export reuses the same filter keys as the facets call and adds sort only when one is
        // given.
        var query = V2Query.FilterParams(filters);
        query["format"] = "csv";
        if (!string.IsNullOrEmpty(sort)) query["sort"] = sort;
        return SendBytesAsync(HttpMethod.Get, "admin/v1/activity-log/export", query, null, ct, accept: "application/json");
    }

    // ------------------------------------------------------------------ /api/admin-sessions

    public Task<SessionStats> GetSessionStatsAsync(CancellationToken ct = default)
        => OneAsync<SessionStats>("admin-sessions/stats", null, ct);

    /// <summary>
    /// Lists the people who have login sessions, with paging and filters taken from V2Query.
    /// </summary>
    public Task<V2Page<SessionPerson>> GetSessionPeopleAsync(V2Query query, CancellationToken ct = default)
        => SendAsync<V2Page<SessionPerson>>(HttpMethod.Get, "admin/v1/admin-sessions/users", query.ToParams(), null, ct);

    public Task<V2Page<AuthSession>> GetSessionsAsync(V2Query query, CancellationToken ct = default)
        => SendAsync<V2Page<AuthSession>>(HttpMethod.Get, "admin/v1/admin-sessions", query.ToParams(), null, ct);

    public Task<AuthSessionDetail> GetSessionAsync(long id, CancellationToken ct = default)
        => OneAsync<AuthSessionDetail>($"admin-sessions/{id}", null, ct);

    /// <summary>
    /// Revoking posts with no body. Success is shown only by the absence of an exception.
    /// </summary>
    public Task RevokeSessionAsync(long id, CancellationToken ct = default)
        => PostAsync($"admin-sessions/{id}/revoke", ct);

    /// <summary>
    /// Revokes every session belonging to one user in a single call.
    /// </summary>
    public Task RevokeUserSessionsAsync(long userId, CancellationToken ct = default)
        => PostAsync($"admin-sessions/users/{userId}/revoke", ct);

    /// <summary>
    /// Only the first page of up to 100 of the user's own sessions is read.
    /// </summary>
    public async Task<IReadOnlyList<AuthSession>> GetMySessionsAsync(CancellationToken ct = default)
        => (await SendAsync<V2Page<AuthSession>>(HttpMethod.Get, "admin/v1/me/sessions", new V2Query(1, 100).ToParams(), null, ct).ConfigureAwait(false)).Data;

    public Task RevokeMySessionAsync(long id, CancellationToken ct = default)
        => PostAsync($"me/sessions/{id}/revoke", ct);

    /// <summary>
    /// Revokes all of the user's other sessions. The request is sent with the session's current
    /// token.
    /// </summary>
    public Task RevokeOtherSessionsAsync(CancellationToken ct = default)
        => PostAsync("me/sessions/revoke-others", ct);

    /// <summary>
    /// Reads the legacy gym record by its numeric id.
    /// </summary>
    public Task<GymProfile> GetLegacyGymAsync(int gymId, CancellationToken ct = default)
        => SendAsync<GymProfile>(HttpMethod.Get, $"gym/{gymId}", null, null, ct);

    public async Task UpdateLegacyGymAsync(int gymId, LegacyGymUpdate update, CancellationToken ct = default)
    {
        // If there is nothing to change, no request is sent.
        if (update.IsEmpty) return;
        // Multipart.Put adds a _method=PUT field, and the form is then sent as a POST so the file
        // part can be uploaded.
        var m = Multipart.Put();
        if (update.Name is not null) m.Field("name", update.Name);
        // The city id is written with the invariant culture. Each field is added only when it is
        // set.
        if (update.CityId is { } city) m.Field("city_id", city.ToString(CultureInfo.InvariantCulture));
        if (update.Logo is not null) m.File("logo", update.Logo);
        await SendRawAsync(HttpMethod.Post, $"gym/{gymId}", null, m.Content, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Both paths end in a plain list. The v2 lookup sends no paging keys, while the legacy path
    /// asks for up to 1000 cities in one page.
    /// </summary>
    public async Task<IReadOnlyList<CityRef>> GetCitiesAsync(bool v2, CancellationToken ct = default)
    {
        if (v2)
            return (await SendAsync<V2Page<CityRef>>(HttpMethod.Get, "admin/v1/lookups/cities", null, null, ct).ConfigureAwait(false)).Data;
        var q = new Dictionary<string, string> { ["take"] = "1000" };
        return (await SendAsync<Paginated<CityRef>>(HttpMethod.Get, "city", q, null, ct).ConfigureAwait(false)).Data;
    }

    // ------------------------------------------------------------------ /api/my-gym

    public Task<GymProfile> GetMyGymAsync(CancellationToken ct = default)
        => OneAsync<GymProfile>("my-gym", null, ct);

    public async Task UpdateMyGymAsync(MyGymUpdate update, CancellationToken ct = default)
    {
        // name is always sent. gender, lat and long are always present as well, sent as empty
        // strings when null, and city and logo are added only when given.
        var m = Multipart.Put()
            .Field("name", update.Name);
        if (update.CityId is { } city) m.Field("city_id", city.ToString(CultureInfo.InvariantCulture));
        // Coordinates are formatted with the invariant culture so the decimal point is always ".".
        m.Field("gender", update.Gender ?? "")
            .Field("lat", update.Lat?.ToString(CultureInfo.InvariantCulture) ?? "")
            .Field("long", update.Long?.ToString(CultureInfo.InvariantCulture) ?? "");
        if (update.Logo is not null) m.File("logo", update.Logo);
        await SendRawAsync(HttpMethod.Post, $"{V2Prefix}my-gym", null, m.Content, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Missing contact data gives an empty GymContact.
    /// </summary>
    public async Task<GymContact> GetGymContactAsync(CancellationToken ct = default)
        => await OneAsync<GymContact>("gym-settings", null, ct).ConfigureAwait(false);

    /// <summary>
    /// A new GymContact is built so that a null Address is sent as an empty object rather than
    /// null.
    /// </summary>
    public async Task UpdateGymContactAsync(GymContact contact, CancellationToken ct = default)
        => await SendRawAsync(HttpMethod.Put, $"{V2Prefix}gym-settings", null, new GymContact
        {
            Phone = contact.Phone,
            Address = contact.Address ?? new(),
        }, ct).ConfigureAwait(false);

    public async Task UpdateLegacyProfileAsync(ProfileUpdate update, CancellationToken ct = default)
    {
        // If there is nothing to change, no request is sent. Each field is added only when it is
        // not null.
        if (update.IsEmpty) return;
        var m = Multipart.Put();
        if (update.Name is not null) m.Field("name", update.Name);
        if (update.Phone is not null) m.Field("phone", update.Phone);
        if (update.Password is not null) m.Field("password", update.Password);
        if (update.Image is not null) m.File("image", update.Image);
        await SendRawAsync(HttpMethod.Post, "auth/profile", null, m.Content, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// With an image, the update goes as a multipart POST spoofed as PUT. Without one, it goes as a
    /// JSON PUT carrying only the fields that are not null.
    /// </summary>
    public async Task UpdateMyProfileAsync(string? name, string? phone, FileUpload? image = null, CancellationToken ct = default)
    {
        if (image is not null)
        {
            var m = Multipart.Put();
            if (name is not null) m.Field("name", name);
            if (phone is not null) m.Field("phone", phone);
            m.File("image", image);
            await SendRawAsync(HttpMethod.Post, "admin/v1/me/profile", null, m.Content, ct).ConfigureAwait(false);
            return;
        }
        var body = new Dictionary<string, string>();
        if (name is not null) body["name"] = name;
        if (phone is not null) body["phone"] = phone;
        // With no image, no name and no phone, the method returns without sending anything.
        if (body.Count == 0) return;
        await SendRawAsync(HttpMethod.Put, "admin/v1/me/profile", null, body, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the current password, the new password and its confirmation together in one PUT.
    /// </summary>
    public async Task ChangeMyPasswordAsync(string currentPassword, string password, string confirmation, CancellationToken ct = default)
    {
        await SendRawAsync(HttpMethod.Put, "admin/v1/me/password", null, new Dictionary<string, string>
        {
            ["current_password"] = currentPassword,
            ["password"] = password,
            ["password_confirmation"] = confirmation,
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Logs out an arbitrary bearer token instead of the current session's.</summary>
    public async Task LogoutTokenAsync(string token, CancellationToken ct = default)
        => await SendRawAsync(HttpMethod.Get, "auth/logout", null, null, ct, bearer: token).ConfigureAwait(false);

    /// <summary>v2 "one" wraps the record under <c>data</c>; <c>null</c> means nothing yet.</summary>
    private async Task<T> OneAsync<T>(string v1Path, IReadOnlyDictionary<string, string>? query, CancellationToken ct)
        where T : new()
        => (await SendAsync<V2One<T>>(HttpMethod.Get, $"admin/v1/{v1Path}", query, null, ct).ConfigureAwait(false)).Data ?? new();

    /// <summary>
    /// Posts with no body to an admin/v1 path. The response text is discarded.
    /// </summary>
    private async Task PostAsync(string v1Path, CancellationToken ct)
        => await SendRawAsync(HttpMethod.Post, $"admin/v1/{v1Path}", null, null, ct).ConfigureAwait(false);

    /// <summary>Multipart builder — keeps the gym-edit call sites readable.</summary>
    private sealed class Multipart
    {
        /// <summary>
        /// One content instance collects every part. SendBytesAsync attaches it as it is and
        /// disposes it together with the request.
        /// </summary>
        public MultipartFormDataContent Content { get; } = new();

        /// <summary>
        /// Every builder starts with the _method=PUT field, so a multipart POST is read as an
        /// update.
        /// </summary>
        public static Multipart Put() => new Multipart().Field("_method", "PUT");
        /// <summary>
        /// Returns the builder, so field calls can be chained.
        /// </summary>
        public Multipart Field(string name, string value) { Content.Add(new StringContent(value), name); return this; }

        public Multipart File(string name, FileUpload file)
        {
            // The file's bytes become one part, with its declared content type and file name.
            var part = new ByteArrayContent(file.Content);
            part.Headers.ContentType = new MediaTypeHeaderValue(file.ContentType);
            Content.Add(part, name, file.FileName);
            return this;
        }
    }
}
