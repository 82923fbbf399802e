/*
 * Maps player, staff, role and lookup operations onto HTTP calls for two API shapes, choosing per
 * call between a v2 path under admin/v1 and a v1 path from the injected feature flags. Every
 * request goes through the shared transport, and the raw response text is parsed here into typed
 * models, lists or pages. List endpoints go through ListAsync, which serializes a ListQuery for
 * the chosen flavor and parses the page with that same flavor. Single objects go through ParseOne,
 * which unwraps an optional data envelope. Parse failures become BadResponse API errors in Wrap,
 * and a few members ignore the flags and always target one version.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Api;

/// Staff (`admins/captains/info`) and player
/// (`player/info`) management for both API versions, through the client's
/// transport.
public sealed class MembersApi : IMembersApi
{
    /// <summary>
    /// Shared transport for every request in this class; each call passes a method and a relative
    /// path, plus a query dictionary or a body where needed.
    /// </summary>
    private readonly IApiTransport http;
    /// <summary>
    /// Read through Flavor and V2 on each call rather than copied into fields at construction.
    /// </summary>
    private readonly FeatureFlags flags;

    /// <summary>
    /// Rule id sent as the v1 rule_id filter when listing deleted players; it is serialized with
    /// Id, so the request carries "5".
    /// </summary>
    public const int PlayerRuleId = 5;

    /// <summary>
    /// Stores the transport and flags without checking them, so a null argument only fails when a
    /// method first uses it.
    /// </summary>
    public MembersApi(IApiTransport http, FeatureFlags flags)
    {
        this.http = http;
        this.flags = flags;
    }

    /// <summary>
    /// Picks the view params and, when ListAsync gets no explicit flavor, the parsing shape for
    /// lists.
    /// </summary>
    public ApiFlavor Flavor => flags.Flavor;
    /// <summary>
    /// Most methods branch on this, but the role methods, AssignStaffRoleAsync, TrashedUsersAsync
    /// and RestoreUserAsync never consult it and always target one version.
    /// </summary>
    private bool V2 => flags.IsV2;

    /// A wire path under the v2 `/api/admin/v1/` base, leading slash or not.
    private static string V2Path(string path) => $"admin/v1/{path.TrimStart('/')}";

    /// A route id, invariant-culture.
    private static string Id(int id) => id.ToString(CultureInfo.InvariantCulture);

    /// A dictionary built from value-tuple pairs.
    private static Dictionary<string, string> Q(params (string Key, string Value)[] pairs) =>
        pairs.ToDictionary(p => p.Key, p => p.Value);

    /// Player-view query params, per version.
    public static Dictionary<string, string> ViewParams(PlayerView view, ApiFlavor flavor) =>
        flavor == ApiFlavor.V2
            ? view switch
            {
                PlayerView.Active => Q(("filter[subscription_status]", "active")),
                PlayerView.Today => Q(("filter[subscription_status]", "started_today")),
                PlayerView.Expired => Q(("filter[subscription_status]", "expired")),
                PlayerView.Debt => Q(("filter[has_debt]", "1")),
                _ => [],
            }
            : view switch
            {
                PlayerView.Active => Q(("player_not_expaired", "1")),
                PlayerView.Today => Q(("current_day", "1")),
                PlayerView.Expired => Q(("player_expaired", "1")),
                PlayerView.Debt => Q(("player_has_debt", "1")),
                _ => [],
            };

    /// v2 accepts every player view; v1 has no expired-players query (quirk, preserved).
    public static bool ViewSupportsQuery(PlayerView view, ApiFlavor flavor) =>
        flavor == ApiFlavor.V2 || view != PlayerView.Expired;

    /// v1 restore returns 500 "Response content must be a string" although the
    /// user WAS restored server-side (quirk) — success for this screen.
    public static bool IsLegacyRestoreQuirk(ApiException ex) =>
        ex.Status == 500
        && (ex.ServerMessage ?? "").Contains("Response content must be a string", StringComparison.OrdinalIgnoreCase);

    // ---- players ----------------------------------------------------

    public Task<PageResult<Member>> PlayersAsync(
        PlayerView view, ListQuery query, CancellationToken ct = default)
    {
        // ViewParams gives one pair per view, e.g. Debt becomes filter[has_debt]=1 on v2 and
        // player_has_debt=1 on v1, and any other view adds nothing; the pair is handed to
        // WithParams.
        var q = query.WithParams(ViewParams(view, Flavor));
        // Only a v1 request for the Expired view reaches this branch. Filters become an empty
        // dictionary and Sort becomes null, while the rest of q, including whatever WithParams
        // set, is kept.
        if (!ViewSupportsQuery(view, Flavor))
            q = q with { Filters = new Dictionary<string, string>(), Sort = null }; // expired-filter request shape, no listing query
        // Both versions share ListAsync, so the page is parsed with the client's flavor.
        return ListAsync<Member>(V2 ? V2Path("players") : "player/info", q, ct);
    }

    public async Task<Member> PlayerAsync(int id, CancellationToken ct = default)
    {
        // The include list asks for related subscriptions, debts and city in the same request on
        // either version.
        var q = Q(("include", "subscriptions,debts,city"));
        var text = await http.SendAsync(HttpMethod.Get, V2 ? V2Path($"players/{Id(id)}") : $"user/{Id(id)}", q, ct: ct).ConfigureAwait(false);
        // ParseOne accepts both the v2 data envelope and the bare v1 object.
        return ParseOne<Member>(text);
    }

    public Task CreatePlayerAsync(IReadOnlyDictionary<string, object> body, CancellationToken ct = default) =>
        http.SendAsync(HttpMethod.Post, V2 ? V2Path("players") : "add/player", body: body, ct: ct);

    public Task CreatePlayerWithSubscriptionAsync(
        IReadOnlyDictionary<string, object> body, int cardId, string startDate,
        CancellationToken ct = default)
    {
        // Copying the body means the added subscription keys never change the caller's dictionary.
        // On either path, a caller key with the same name is overwritten.
        var fields = new Dictionary<string, object>(body);
        if (V2)
        {
            // v2 nests the card id and start date under a subscription object inside the ordinary
            // create-player request.
            fields["subscription"] = new Dictionary<string, object>
            {
                ["card_id"] = cardId,
                ["start_date"] = startDate,
            };
            return http.SendAsync(HttpMethod.Post, V2Path("players"), body: fields, ct: ct);
        }
        // v1 takes the same two values as flat top-level fields and posts them to a separate
        // endpoint.
        fields["card_id"] = cardId;
        fields["start_date"] = startDate;
        return http.SendAsync(HttpMethod.Post, "add/player/subscription", body: fields, ct: ct);
    }

    public Task UpdatePlayerAsync(
        int id, IReadOnlyDictionary<string, object> body, CancellationToken ct = default) =>
        http.SendAsync(HttpMethod.Put, V2 ? V2Path($"players/{Id(id)}") : $"user/{Id(id)}", body: body, ct: ct);

    public Task DeletePlayerAsync(int id, CancellationToken ct = default) =>
        http.SendAsync(HttpMethod.Delete, V2 ? V2Path($"players/{Id(id)}") : $"user/{Id(id)}", ct: ct);

    /// <summary>
    /// The versions differ in HTTP method as well as path: v2 POSTs an action route, while v1
    /// issues a GET.
    /// </summary>
    public Task RemovePlayerFromGymAsync(int id, CancellationToken ct = default) => V2
        ? http.SendAsync(HttpMethod.Post, V2Path($"players/{Id(id)}/remove-from-gym"), ct: ct)
        : http.SendAsync(HttpMethod.Get, $"logout/player/{Id(id)}", ct: ct);

    /// <summary>
    /// v2 reads the shared trash endpoint narrowed by type=players, while v1 filters deleted users
    /// by rule_id.
    /// </summary>
    public Task<PageResult<Member>> DeletedPlayersAsync(ListQuery query, CancellationToken ct = default) => V2
        ? ListAsync<Member>(V2Path("trash"), query.WithParams(Q(("type", "players"))), ct)
        : ListAsync<Member>("deleted/users", query.WithFilter("rule_id", Id(PlayerRuleId)), ct);

    /// <summary>
    /// On v1 the call goes through LegacyRestoreAsync, so the specific 500 restore error is
    /// absorbed there and never reaches the caller.
    /// </summary>
    public Task RestorePlayerAsync(int id, CancellationToken ct = default) =>
        V2 ? http.SendAsync(HttpMethod.Post, V2Path($"players/{Id(id)}/restore"), ct: ct) : LegacyRestoreAsync(id, ct);

    public async Task<IReadOnlyList<Subscription>> PlayerSubscriptionsAsync(int id, CancellationToken ct = default)
    {
        // The same sort string is sent on both versions.
        const string sort = "-expair_date";
        if (V2)
        {
            // v2 requests one page of 100 filtered by player_id, including each subscription's
            // card, and returns only that page's items.
            var page = await ListAsync<Subscription>(
                V2Path("subscriptions"),
                new ListQuery { PerPage = 100, Sort = sort, Include = ["card"] }.WithFilter("player_id", Id(id)),
                ct).ConfigureAwait(false);
            return page.Items;
        }
        // v1 builds the query by hand, using take instead of a page size, and parses the text
        // explicitly as Legacy. Q uses ToDictionary, so a repeated key would throw
        // ArgumentException.
        var text = await http.SendAsync(
            HttpMethod.Get, "my/subscriptions",
            Q(("take", "100"), ("player_id", Id(id)), ("sort", sort), ("include", "card")),
            ct: ct).ConfigureAwait(false);
        return PageResult<Subscription>.Parse(text, ApiFlavor.Legacy).Items;
    }

    public async Task<IReadOnlyList<Debt>> PlayerDebtsAsync(int id, CancellationToken ct = default)
    {
        const string sort = "-created_at";
        if (V2)
        {
            // Same single 100-item page pattern as subscriptions, without an include.
            var page = await ListAsync<Debt>(
                V2Path("debts"),
                new ListQuery { PerPage = 100, Sort = sort }.WithFilter("player_id", Id(id)),
                ct).ConfigureAwait(false);
            return page.Items;
        }
        var text = await http.SendAsync(
            HttpMethod.Get, "my/debts",
            Q(("take", "100"), ("player_id", Id(id)), ("sort", sort)),
            ct: ct).ConfigureAwait(false);
        return PageResult<Debt>.Parse(text, ApiFlavor.Legacy).Items;
    }

    public async Task<IReadOnlyList<WeightEntry>> PlayerWeightsAsync(int id, CancellationToken ct = default)
    {
        const string sort = "date";
        if (V2)
        {
            // v2 scopes weights by the path rather than by a player_id filter.
            var page = await ListAsync<WeightEntry>(
                V2Path($"players/{Id(id)}/weights"),
                new ListQuery { PerPage = 100, Sort = sort }, ct).ConfigureAwait(false);
            return page.Items;
        }
        var text = await http.SendAsync(
            HttpMethod.Get, "my/weight/histories",
            Q(("take", "100"), ("user_id", Id(id)), ("sort", sort)),
            ct: ct).ConfigureAwait(false);
        // The v1 response is filtered again on the client, so only entries whose UserId equals id
        // are returned, even if the page holds rows for other users.
        return PageResult<WeightEntry>.Parse(text, ApiFlavor.Legacy).Items
            .Where(w => w.UserId == id)
            .ToList();
    }

    public async Task<IReadOnlyList<Invoice>> PlayerInvoicesAsync(int id, CancellationToken ct = default)
    {
        // On v1 this returns an empty list without sending any request, so callers get the same
        // type on both versions.
        if (!V2) return []; // v1 has no player invoice view (parity)
        const string sort = "-issued_at";
        var page = await ListAsync<Invoice>(
            V2Path("invoices"),
            new ListQuery { PerPage = 100, Sort = sort }.WithFilter("player_id", Id(id)),
            ct).ConfigureAwait(false);
        return page.Items;
    }

    // ---- lookups ----------------------------------------------------

    public async Task<IReadOnlyList<City>> CitiesAsync(CancellationToken ct = default)
    {
        // v2 sends no query at all, while v1 asks for up to 200 cities with take; either way the
        // text is parsed with the client's flavor.
        var text = await http.SendAsync(
            HttpMethod.Get, V2 ? V2Path("lookups/cities") : "city",
            V2 ? null : Q(("take", "200")),
            ct: ct).ConfigureAwait(false);
        return PageResult<City>.Parse(text, Flavor).Items;
    }

    public async Task<IReadOnlyList<Card>> CardsAsync(CancellationToken ct = default)
    {
        // Same pattern as cities, with a take of 100 on v1.
        var text = await http.SendAsync(
            HttpMethod.Get, V2 ? V2Path("lookups/cards") : "my/cards",
            V2 ? null : Q(("take", "100")),
            ct: ct).ConfigureAwait(false);
        return PageResult<Card>.Parse(text, Flavor).Items;
    }

    // ---- staff and captains ------------------------------------------

    /// v1 serializes the role relation as `rule`, v2 as `role`.
    public Task<PageResult<Member>> StaffAsync(ListQuery query, CancellationToken ct = default) => ListAsync<Member>(
        V2 ? V2Path("staff") : "admins/captains/info", query with { Include = V2 ? ["role", "city"] : ["rule", "city"] }, ct);

    /// `POST staff` is multipart (image). v1 admin vs captain differs by path.
    public Task CreateStaffAsync(
        StaffKind kind, int? roleId, IReadOnlyDictionary<string, string> fields,
        ImageFile? image, CancellationToken ct = default)
    {
        // Copying the fields leaves the caller's dictionary untouched. role_id is added only on v2
        // and only when roleId has a value, overwriting any role_id already in fields; v1 ignores
        // roleId.
        var payload = new Dictionary<string, string>(fields);
        if (V2 && roleId is { } rid)
            payload["role_id"] = Id(rid);

        // kind chooses the path only on v1; on v2 all staff share one path and are told apart by
        // role_id.
        var path = V2 ? V2Path("staff") : kind == StaffKind.Admin ? "add/admin" : "add/captain";
        // Multipart turns every field into a text part and adds the image part only when an image
        // is given.
        return http.SendAsync(HttpMethod.Post, path, body: Multipart(payload, image), ct: ct);
    }

    public Task UpdateStaffAsync(
        int id, IReadOnlyDictionary<string, string> fields, ImageFile? image,
        CancellationToken ct = default)
    {
        // update is method-spoofed (PHP multipart quirk)
        var withMethod = new Dictionary<string, string>(fields) { ["_method"] = "PUT" };
        // The PUT intent travels as the _method field of a POST. The initializer runs after the
        // copy, so it replaces any _method the caller passed. Both versions use this same form.
        return http.SendAsync(
            HttpMethod.Post, V2 ? V2Path($"staff/{Id(id)}") : $"user/{Id(id)}",
            body: Multipart(withMethod, image), ct: ct);
    }

    /// v2 only.
    public Task AssignStaffRoleAsync(int id, int roleId, CancellationToken ct = default) =>
        http.SendAsync(
            HttpMethod.Put, V2Path($"staff/{Id(id)}/role"),
            body: new Dictionary<string, object> { ["role_id"] = roleId }, ct: ct);

    /// <summary>
    /// On v1, staff deletion uses the same user route as player deletion.
    /// </summary>
    public Task DeleteStaffAsync(int id, CancellationToken ct = default) =>
        http.SendAsync(HttpMethod.Delete, V2 ? V2Path($"staff/{Id(id)}") : $"user/{Id(id)}", ct: ct);

    /// <summary>
    /// v2 narrows the trash by type=staff with the role relation. v1 filters deleted users by the
    /// comma-separated rule_id value "2,3" with the rule relation. In both cases the caller's
    /// Include is replaced.
    /// </summary>
    public Task<PageResult<Member>> DeletedStaffAsync(ListQuery query, CancellationToken ct = default) => V2
        ? ListAsync<Member>(V2Path("trash"), query.WithParams(Q(("type", "staff"))) with { Include = ["role"] }, ct)
        : ListAsync<Member>("deleted/users", query.WithFilter("rule_id", "2,3") with { Include = ["rule"] }, ct);

    /// <summary>
    /// Same version split as RestorePlayerAsync.
    /// </summary>
    public Task RestoreStaffAsync(int id, CancellationToken ct = default) =>
        V2 ? http.SendAsync(HttpMethod.Post, V2Path($"staff/{Id(id)}/restore"), ct: ct) : LegacyRestoreAsync(id, ct);

    // ---- trash: gym users (v1 only — v2: see DeletedPlayers/StaffAsync) ----

    public Task<PageResult<Member>> TrashedUsersAsync(ListQuery query, CancellationToken ct = default) =>
        ListAsync<Member>("deleted/users", query with { Include = ["rule"] }, ct, ApiFlavor.Legacy);

    /// <summary>
    /// Always uses the v1 restore route, whatever the flags say.
    /// </summary>
    public Task RestoreUserAsync(int id, CancellationToken ct = default) => LegacyRestoreAsync(id, ct);

    // ---- roles and permissions (v2 only) ----------------------------

    public async Task<IReadOnlyList<GymRole>> RolesAsync(CancellationToken ct = default)
    {
        // Roles are fetched as a single page of up to 100 through per_page and parsed as V2,
        // regardless of the flags.
        var text = await http.SendAsync(
            HttpMethod.Get, V2Path("roles"), Q(("per_page", "100")), ct: ct).ConfigureAwait(false);
        return PageResult<GymRole>.Parse(text, ApiFlavor.V2).Items;
    }

    public async Task<GymRole> RoleAsync(int id, CancellationToken ct = default)
    {
        // Uses ParseOne, so the data envelope is unwrapped when present.
        var text = await http.SendAsync(HttpMethod.Get, V2Path($"roles/{Id(id)}"), ct: ct).ConfigureAwait(false);
        return ParseOne<GymRole>(text);
    }

    /// `data` envelope.
    public async Task<IReadOnlyList<CatalogPage>> PermissionsCatalogAsync(CancellationToken ct = default)
    {
        var text = await http.SendAsync(
            HttpMethod.Get, V2Path("roles/permissions-catalog"), ct: ct).ConfigureAwait(false);
        // A JSON null becomes an empty DataList through Deserialize, and a missing data property
        // then yields an empty list instead of null.
        return Deserialize<DataList<CatalogPage>>(text).Data ?? [];
    }

    public Task CreateRoleAsync(IReadOnlyDictionary<string, object> body, CancellationToken ct = default) =>
        http.SendAsync(HttpMethod.Post, V2Path("roles"), body: body, ct: ct);

    public Task UpdateRoleAsync(
        int id, IReadOnlyDictionary<string, object> body, CancellationToken ct = default) =>
        http.SendAsync(HttpMethod.Put, V2Path($"roles/{Id(id)}"), body: body, ct: ct);

    /// <summary>
    /// reassign_to is sent as a query parameter only when reassignTo has a value; otherwise the
    /// DELETE carries no query.
    /// </summary>
    public Task DeleteRoleAsync(int id, int? reassignTo, CancellationToken ct = default) => http.SendAsync(
        HttpMethod.Delete, V2Path($"roles/{Id(id)}"),
        reassignTo is { } target ? Q(("reassign_to", Id(target))) : null, ct: ct);

    // ---- helpers ----------------------------------------------------

    /// An explicit `flavor` overrides the client's.
    private async Task<PageResult<T>> ListAsync<T>(
        string path, ListQuery query, CancellationToken ct, ApiFlavor? flavor = null)
    {
        // The resolved flavor drives both ToQuery and Parse, so the request shape and the expected
        // response shape always match.
        var f = flavor ?? Flavor;
        var text = await http.SendAsync(HttpMethod.Get, path, query.ToQuery(f), ct: ct).ConfigureAwait(false);
        // Parsing runs inside Wrap, so a JsonException thrown by it surfaces as a BadResponse
        // ApiException.
        return Wrap(() => PageResult<T>.Parse(text, f));
    }

    /// v1 restore is a GET that 500s with the quirk message although the user was
    /// restored; that counts as success for the screen.
    private async Task LegacyRestoreAsync(int id, CancellationToken ct)
    {
        try
        {
            // The only error caught is an ApiException that IsLegacyRestoreQuirk accepts: status
            // 500 with the given message, matched case-insensitively, with a null message treated
            // as empty. Every other failure propagates.
            await http.SendAsync(HttpMethod.Get, $"restore/deleted/user/{Id(id)}", ct: ct).ConfigureAwait(false);
        }
        catch (ApiException ex) when (IsLegacyRestoreQuirk(ex)) { /* restored server-side */ }
    }

    /// v2 single-resource endpoints wrap in `{ data: {...} }`; v1 returns the bare object.
    internal static T ParseOne<T>(string text) => Wrap(() =>
    {
        // Example: {"data":{"id":3}} deserializes the inner object, and {"id":3} deserializes the
        // root. {"data":[1]} also falls back to the root, because data is not an object. Malformed
        // text throws JsonException, which Wrap converts.
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        return root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("data", out var data)
            && data.ValueKind == JsonValueKind.Object
                ? data.Deserialize<T>(ApiJson.Options)!
                : root.Deserialize<T>(ApiJson.Options)!;
    });

    /// <summary>
    /// A JSON null yields new T() rather than null, so Wrap's empty-response error never fires
    /// through this helper.
    /// </summary>
    private static T Deserialize<T>(string text) where T : new() =>
        Wrap(() => JsonSerializer.Deserialize<T>(text, ApiJson.Options) ?? new T());

    /// Normalizes JSON shape surprises into the typed BadResponse error.
    private static T Wrap<T>(Func<T> parse)
    {
        try
        {
            // A parser that returns null, as root.Deserialize does for the literal null, becomes a
            // BadResponse with status 200 and the message "Empty response".
            return parse() ?? throw new ApiException(ApiErrorKind.BadResponse, 200, "Empty response");
        }
        catch (JsonException ex)
        {
            // Malformed JSON is reported with status 200 and keeps the original JsonException as
            // the inner exception. Other exception types pass through untouched.
            throw new ApiException(ApiErrorKind.BadResponse, 200, null, null, ex);
        }
    }

    /// The multipart shape: text fields plus one `image` file part.
    internal static MultipartFormDataContent Multipart(
        IReadOnlyDictionary<string, string> fields, ImageFile? image)
    {
        // Each field becomes a StringContent part named by its key, in the dictionary's
        // enumeration order.
        var content = new MultipartFormDataContent();
        foreach (var (name, value) in fields)
            content.Add(new StringContent(value), name);
        if (image is not null)
        {
            // The image part carries the image's own content type and file name under the fixed
            // part name image.
            var part = new ByteArrayContent(image.Bytes);
            part.Headers.ContentType = new MediaTypeHeaderValue(image.ContentType);
            content.Add(part, "image", image.FileName);
        }
        return content;
    }

    /// <summary>
    /// Shape for responses whose list sits under a data property; it is deserialized with
    /// ApiJson.Options like every other parse here.
    /// </summary>
    private sealed class DataList<T>
    {
        public List<T>? Data { get; set; }
    }
}
