/*
 * Wraps a gym's content routes behind typed async methods, choosing per call between legacy routes
 * and `admin/v1/` routes based on the flag read through IsV2. Every public method builds a path, a
 * query dictionary and an optional JSON or multipart body, then passes them to SendAsync.
 * SendAsync adds auth and gym headers, maps transport failures and error statuses to exceptions,
 * and returns the raw body text. Readers then turn that text into results: ParsePage for lists,
 * Unwrap for single records and ReadMessage for a bare message. The partial declarations all share
 * the injected HttpClient, session, network status and flags.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;

namespace ElmeRo.Core.Content;

// A gym's content: advertisements, music, notifications, push schemes, cards and the training
// library, over the legacy routes or the v2 admin routes.
public sealed partial class ContentApi : IContentApi, ILibraryApi
{
    /// <summary>
    /// Joined directly to relative paths, so paths built after it carry no leading slash; Library
    /// below is derived from it.
    /// </summary>
    public const string V2Prefix = "admin/v1/";

    private readonly HttpClient _http;
    private readonly ISessionContext _session;
    private readonly INetworkStatus _network;
    /// <summary>
    /// Read on every call through IsV2, so changing the flag switches routes and headers for later
    /// requests without a new instance.
    /// </summary>
    private readonly FeatureFlags _flags;

    public ContentApi(HttpClient http, ISessionContext session, INetworkStatus network, FeatureFlags flags)
    {
        _http = http;
        _session = session;
        _network = network;
        _flags = flags;
        // Only fills in a base address when the injected client has none, so a client configured
        // elsewhere keeps its own host.
        _http.BaseAddress ??= new Uri("https://api.demo-gym.example/api/");
    }

    // Whether calls go to the v2 admin routes.
    public bool IsV2 => _flags.IsV2;

    /// <summary>
    /// Prefix shared by the v2 training-library routes for names, exercises, platform imports and
    /// muscle options.
    /// </summary>
    private const string Library = V2Prefix + "training-library/";

    #region Advertisements + music

    /// <summary>
    /// The legacy route searches the `name` column and requests the `city,country` includes; the v2
    /// route uses the single search filter.
    /// </summary>
    public Task<ContentPage<Advertisement>> GetAdvertisementsAsync(ContentQuery query, CancellationToken ct = default) =>
        IsV2
            ? GetListAsync<Advertisement>(V2Prefix + "advertisements", V2Query(query), ct)
            : GetListAsync<Advertisement>("my/advertisements", LegacyQuery(query, "name", "city,country"), ct);

    /// <summary>
    /// Creation goes to the v2 route in either mode, as multipart, so an UploadFile part is sent as
    /// a file.
    /// </summary>
    public Task CreateAdvertisementAsync(FormBody body, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, V2Prefix + "advertisements", content: Multipart(body), ct: ct);

    /// <summary>
    /// Sent as POST with an extra `_method` = `PUT` part added through FormBody.Text rather than as
    /// an HTTP PUT; music and exercise updates use the same shape.
    /// </summary>
    public Task UpdateAdvertisementAsync(int id, FormBody body, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"{V2Prefix}advertisements/{id}", content: Multipart(body.Text("_method", "PUT")), ct: ct);

    public Task DeleteAdvertisementAsync(int id, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, $"{V2Prefix}advertisements/{id}", ct: ct);

    public Task<ContentPage<MusicTrack>> GetMusicAsync(ContentQuery query, CancellationToken ct = default) =>
        GetListAsync<MusicTrack>(V2Prefix + "music", V2Query(query), ct);

    public Task CreateMusicAsync(FormBody body, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, V2Prefix + "music", content: Multipart(body), ct: ct);

    public Task UpdateMusicAsync(int id, FormBody body, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"{V2Prefix}music/{id}", content: Multipart(body.Text("_method", "PUT")), ct: ct);

    public Task DeleteMusicAsync(int id, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, $"{V2Prefix}music/{id}", ct: ct);

    #endregion

    #region Notifications

    // The answer's `message`, if any.
    public async Task<string?> SendToMyGymAsync(string title, string message, CancellationToken ct = default) =>
        ReadMessage(await SendAsync(
            HttpMethod.Post,
            "send/notify/to-my-gym",
            content: Json(new { title, message }),
            ct: ct).ConfigureAwait(false));

    /// <summary>
    /// When the answer holds no record (empty body or null `data`), a local Campaign is built from
    /// the input, with Id left at 0 and every server-side field null.
    /// </summary>
    public async Task<Campaign> CreateCampaignAsync(CampaignInput input, CancellationToken ct = default) =>
        Unwrap<Campaign>(await SendAsync(
            HttpMethod.Post,
            V2Prefix + "notifications",
            content: Json(input),
            ct: ct).ConfigureAwait(false))
        ?? new Campaign { Title = input.Title, Body = input.Body, Audience = input.Audience };

    public Task<ContentPage<Campaign>> GetCampaignsAsync(ContentQuery query, CancellationToken ct = default) =>
        GetListAsync<Campaign>(V2Prefix + "notifications", V2Query(query), ct);

    public Task CancelCampaignAsync(int id, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, $"{V2Prefix}notifications/{id}", ct: ct);

    // The member picker.
    public async Task<IReadOnlyList<PlayerOption>> SearchPlayersAsync(string search, CancellationToken ct = default)
    {
        // The search text is trimmed before sending; an absent or null answer becomes an empty
        // list instead of null.
        return Unwrap<List<PlayerOption>>(await SendAsync(
            HttpMethod.Get,
            V2Prefix + "lookups/players",
            new Dictionary<string, string> { ["search"] = search.Trim() },
            ct: ct).ConfigureAwait(false)) ?? [];
    }

    #endregion

    #region Push schemes

    /// <summary>
    /// Legacy push routes search the `numbers` column and request no includes.
    /// </summary>
    public Task<ContentPage<PushScheme>> GetPushesAsync(ContentQuery query, CancellationToken ct = default) =>
        IsV2
            ? GetListAsync<PushScheme>(V2Prefix + "training-library/pushes", V2Query(query), ct)
            : GetListAsync<PushScheme>("my/gym/push", LegacyQuery(query, "numbers", null), ct);

    public Task CreatePushAsync(string numbers, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, IsV2 ? V2Prefix + "training-library/pushes" : "push", content: Json(new { numbers }), ct: ct);

    public Task UpdatePushAsync(int id, string numbers, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Put, IsV2 ? $"{V2Prefix}training-library/pushes/{id}" : $"push/{id}", content: Json(new { numbers }), ct: ct);

    /// <summary>
    /// The `force=1` query is added only in v2 mode and only when force is true; legacy deletes
    /// send no force flag.
    /// </summary>
    public Task DeletePushAsync(int id, bool force = false, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, IsV2 ? $"{V2Prefix}training-library/pushes/{id}" : $"push/{id}", query: force && IsV2 ? new Dictionary<string, string> { ["force"] = "1" } : null, ct: ct);

    // The old generated-client query shape: `take`/`page`/`sort` plus `filter[…]`.
    internal static Dictionary<string, string> LegacyQuery(ContentQuery q, string searchColumn, string? include)
    {
        // Page and size go out as invariant-culture digits under `take` and `page`, whatever the
        // current culture.
        var query = new Dictionary<string, string>
        {
            ["take"] = q.PerPage.ToString(CultureInfo.InvariantCulture),
            ["page"] = q.Page.ToString(CultureInfo.InvariantCulture),
            ["sort"] = q.Sort,
        };
        // Search is trimmed and keyed by the caller's column, e.g. Search " bench " with column
        // `name` gives `filter[name]=bench`; whitespace-only search adds nothing.
        if (!string.IsNullOrWhiteSpace(q.Search)) query["filter[" + searchColumn + "]"] = q.Search.Trim();
        // Filters with null or empty values are skipped; because they are written after search, a
        // filter named like the search column replaces the search term.
        foreach (var (key, value) in q.Filters) if (!string.IsNullOrEmpty(value)) query["filter[" + key + "]"] = value;
        // Only the advertisements call passes an include; the other callers pass null and send
        // none.
        if (include is not null) query["include"] = include;
        return query;
    }

    // The v2 query shape: one `filter[search]` column, capped page size.
    internal static Dictionary<string, string> V2Query(ContentQuery q)
    {
        // Page size is clamped to 1..100, so PerPage 0 sends `per_page=1` and 250 sends
        // `per_page=100`; the page number is sent unclamped.
        var query = new Dictionary<string, string>
        {
            ["per_page"] = Math.Clamp(q.PerPage, 1, 100).ToString(CultureInfo.InvariantCulture),
            ["page"] = q.Page.ToString(CultureInfo.InvariantCulture),
            ["sort"] = q.Sort,
        };
        // Search always lands in `filter[search]`, whatever resource is being listed.
        if (!string.IsNullOrWhiteSpace(q.Search)) query["filter[search]"] = q.Search.Trim();
        // Same rule as LegacyQuery: empty values are dropped, and a `search` filter key would
        // overwrite the trimmed search term.
        foreach (var (key, value) in q.Filters) if (!string.IsNullOrEmpty(value)) query["filter[" + key + "]"] = value;
        return query;
    }

    #endregion

    #region Bodies

    /// <summary>
    /// Serializes by the runtime type, so anonymous bodies like `new { name }` keep all their
    /// properties, using the shared ApiJson options.
    /// </summary>
    private static HttpContent Json(object body) => JsonContent.Create(body, body.GetType(), options: ApiJson.Options);

    // `multipart/form-data` parts; an `UploadFile` goes as a file part.
    internal static HttpContent Multipart(FormBody body)
    {
        // The returned content is assigned to the request in SendAsync and disposed with it,
        // together with the file streams opened here.
        var content = new MultipartFormDataContent();
        foreach (var (name, text, file) in body.Parts)
        {
            if (file is not null)
            {
                // Each file is opened when the body is built, and its content type comes from
                // MimeOf applied to the file's extension.
                var bytes = new StreamContent(file.Open());
                bytes.Headers.ContentType = new MediaTypeHeaderValue(MimeOf(file.Extension));
                content.Add(bytes, name, file.FileName);
            }
            else
            {
                // A part with neither file nor text is still sent, as an empty UTF-8 string.
                content.Add(new StringContent(text ?? "", Encoding.UTF8), name);
            }
        }
        return content;
    }

    /// <summary>
    /// Matches case-sensitively and without a dot, so `png` maps to image/png but `PNG` or `.png`
    /// fall through to application/octet-stream.
    /// </summary>
    internal static string MimeOf(string ext) => ext switch
    {
        "jpg" or "jpeg" => "image/jpeg",
        "png" => "image/png",
        "gif" => "image/gif",
        "svg" => "image/svg+xml",
        "webp" => "image/webp",
        "mp3" => "audio/mpeg",
        _ => "application/octet-stream",
    };

    #endregion

    #region Reading

    private async Task<ContentPage<T>> GetListAsync<T>(
        string path,
        IReadOnlyDictionary<string, string> query,
        CancellationToken ct)
    {
        // Every list read is a GET whose body text goes straight to ParsePage; HTTP and transport
        // errors surface from SendAsync first.
        return ParsePage<T>(await SendAsync(HttpMethod.Get, path, query, ct: ct).ConfigureAwait(false));
    }

    // Both a bare array and `{"data": […], "meta": {…}}`, whether the paging fields sit on the
    // root or under `meta`.
    internal static ContentPage<T> ParsePage<T>(string text)
    {
        try
        {
            // Empty or malformed text throws JsonException here, which is turned into a
            // BadResponse ApiException below.
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;

            // A bare array counts as one complete page: 3 rows give page 1 of 1, with total 3 and
            // per-page 3.
            if (root.ValueKind == JsonValueKind.Array)
            {
                var rows = JsonSerializer.Deserialize<List<T>>(root, ApiJson.Options) ?? [];
                return new ContentPage<T>(rows, 1, 1, rows.Count, rows.Count);
            }
            // Scalar roots such as a string or number are rejected as a bad response reported with
            // status 200.
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new ApiException(ApiErrorKind.BadResponse, 200, "Not a list");
            }

            // A missing or non-array `data` yields an empty row list rather than an error.
            var list = root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
                ? JsonSerializer.Deserialize<List<T>>(data, ApiJson.Options) ?? []
                : [];

            // Paging fields are read from `meta` when it is an object and from the root otherwise;
            // e.g. 10 rows with meta {current_page:"2", last_page:5, total:47} give page 2 of 5,
            // total 47, and per-page 10 because per_page is absent.
            var meta = root.TryGetProperty("meta", out var m) && m.ValueKind == JsonValueKind.Object ? m : root;
            return new ContentPage<T>(
                list,
                Int(meta, "current_page") ?? 1,
                Int(meta, "last_page") ?? 1,
                Int(meta, "total") ?? list.Count,
                Int(meta, "per_page") ?? list.Count);
        }
        catch (JsonException ex)
        {
            // Row deserialization failures also land here, reported as BadResponse with status 200
            // and the JSON error as inner exception.
            throw new ApiException(ApiErrorKind.BadResponse, 200, null, inner: ex);
        }
    }

    // This backend hands back numbers either as JSON numbers or as strings.
    private static int? Int(JsonElement e, string name)
    {
        // A missing field returns null so each caller can choose its own default.
        if (!e.TryGetProperty(name, out var v)) return null;
        // "15" and 15 both give 15; fractional numbers, values outside int range, booleans and
        // null give null.
        return v.ValueKind switch
        {
            JsonValueKind.String => int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null,
            JsonValueKind.Number => v.TryGetInt32(out var i) ? i : null,
            _ => null,
        };
    }

    // A single record under `data` if wrapped; `null` for an absent body.
    internal static T? Unwrap<T>(string text)
    {
        // Empty or whitespace bodies, such as a 204 answer, return default without parsing.
        if (string.IsNullOrWhiteSpace(text)) return default;
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // Only an object root is unwrapped; an array root is deserialized as is, and an object
            // without `data` is taken as the record itself.
            var element = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) ? data : root;
            // `"data": null` also yields default, which CreateCampaignAsync and SearchPlayersAsync
            // replace with their own fallbacks.
            return element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                ? default
                : element.Deserialize<T>(ApiJson.Options);
        }
        catch (JsonException ex)
        {
            throw new ApiException(ApiErrorKind.BadResponse, 200, null, inner: ex);
        }
    }

    // The root's `message` string, if any.
    private static string? ReadMessage(string text)
    {
        try
        {
            // Empty or non-JSON text is caught below and yields null, so a successful send does
            // not fail just because the body had no message.
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("message", out var m)
                && m.ValueKind == JsonValueKind.String
                    ? m.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    #endregion

    #region Transport

    // On a 401 while signed in the session is flagged expired so the app falls back to sign-in.
    private async Task<string> SendAsync(
        HttpMethod method,
        string path,
        IReadOnlyDictionary<string, string>? query = null,
        HttpContent? content = null,
        CancellationToken ct = default)
    {
        // The request, and with it any body content, is disposed when the method leaves, whether
        // it returns or throws.
        using var request = new HttpRequestMessage(method, ElmeRoApi.BuildPath(path, query));
        {
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var session = _session.Current;
            // With no session or an empty token, the request goes out without an Authorization
            // header.
            if (!string.IsNullOrEmpty(session?.Token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
            }
            // The gym header is sent only on v2 routes, and only when the signed-in user has a gym
            // id.
            if (IsV2 && !string.IsNullOrEmpty(session?.User.GymId))
            {
                request.Headers.TryAddWithoutValidation("X-Gym-Id", session!.User.GymId);
            }

            request.Content = content;

            HttpResponseMessage response;
            try
            {
                // A TaskCanceledException while the caller's token is still live is treated as a
                // timeout; when the caller has cancelled, the exception propagates unchanged.
                response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            {
                throw new ApiException(ApiErrorKind.Timeout, null, inner: ex);
            }
            catch (HttpRequestException ex)
            {
                // Connection failures are split by network status: Unreachable when the device
                // reports a network, Offline when it does not.
                throw new ApiException(
                    _network.IsAvailable ? ApiErrorKind.Unreachable : ApiErrorKind.Offline,
                    null,
                    inner: ex);
            }

            using (response)
            {
                // The body is read before the status check so the error handling below can inspect
                // it.
                var text = response.Content is null ? "" : await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // Any 2xx status returns the raw text, possibly empty, for the readers to
                // interpret.
                if (response.IsSuccessStatusCode) return text;

                // A 409 becomes InUseException only when its body has `code` equal to `in_use`;
                // other conflicts go through ErrorParser like any other error.
                if (response.StatusCode == HttpStatusCode.Conflict && IsInUse(text, out var note, out var count))
                    throw new InUseException(note, count);

                // The session is read again here rather than reusing `session`, so expiry is
                // signalled only when a session still exists after the call.
                var ex = ErrorParser.Parse((int)response.StatusCode, text);
                if (ex.Kind == ApiErrorKind.Unauthorized && _session.Current is not null)
                {
                    _session.NotifyExpired();
                }
                throw ex;
            }
        }
    }

    // A 409 body with `"code": "in_use"`, an optional `message` and a `count`/`in_use` number.
    // Any other conflict stays a normal API error.
    internal static bool IsInUse(string text, out string? message, out int? count)
    {
        // The out values are reset first so they are defined on every return path, including a
        // parse failure.
        message = null;
        count = null;
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            if (root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) message = m.GetString();
            // `count` takes precedence over `in_use`; a non-numeric `in_use`, such as a boolean,
            // leaves count null. Message and count are filled even when the code is not `in_use`.
            count = Int(root, "count") ?? Int(root, "in_use");
            return root.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.String
                && code.GetString() == "in_use";
        }
        catch (JsonException)
        {
            // Non-JSON conflict bodies are not treated as in-use answers.
            return false;
        }
    }

    #endregion
}

// Cards, the muscles/days libraries and training exercises.
public sealed partial class ContentApi
{
    /// <summary>
    /// Any kind other than Days maps to the singular `muscle` legacy resource.
    /// </summary>
    private static string Resource(NameLibrary kind) => kind == NameLibrary.Days ? "day" : "muscle";

    /// <summary>
    /// v2 uses plural names under the library prefix, e.g. Days gives
    /// `admin/v1/training-library/days`.
    /// </summary>
    private static string V2Names(NameLibrary kind) => Library + (kind == NameLibrary.Days ? "days" : "muscles");

    /// <summary>
    /// Returns null rather than an empty dictionary, so no query is attached when force is false.
    /// </summary>
    private static Dictionary<string, string>? Force(bool force) => force ? new() { ["force"] = "1" } : null;

    #region Cards

    /// <summary>
    /// Cards use only legacy routes, whatever IsV2 says.
    /// </summary>
    public Task<ContentPage<GymCard>> GetCardsAsync(ContentQuery query, CancellationToken ct = default) =>
        GetListAsync<GymCard>("my/cards", LegacyQuery(query, "name", null), ct);

    /// <summary>
    /// Price and days are sent in the JSON body as the strings given.
    /// </summary>
    public Task CreateCardAsync(string name, string price, string days, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "card", content: Json(new { name, price, days }), ct: ct);

    public Task UpdateCardAsync(int id, string name, string price, string days, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Put, "card/" + Inv(id), content: Json(new { name, price, days }), ct: ct);

    public Task DeleteCardAsync(int id, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, "card/" + Inv(id), ct: ct);

    #endregion

    #region Name libraries (days/muscles)

    public Task<ContentPage<LibraryRow>> GetNamesAsync(NameLibrary kind, ContentQuery query, CancellationToken ct = default) =>
        IsV2
            ? GetListAsync<LibraryRow>(V2Names(kind), V2Query(query), ct)
            : GetListAsync<LibraryRow>("my/gym/" + Resource(kind), LegacyQuery(query, "name", null), ct);

    public Task CreateNameAsync(NameLibrary kind, string name, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, IsV2 ? V2Names(kind) : Resource(kind), content: Json(new { name }), ct: ct);

    public Task UpdateNameAsync(NameLibrary kind, int id, string name, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Put, IsV2 ? V2Names(kind) + "/" + Inv(id) : Resource(kind) + "/" + Inv(id), content: Json(new { name }), ct: ct);

    /// <summary>
    /// The force flag reaches the server only on the v2 route.
    /// </summary>
    public Task DeleteNameAsync(NameLibrary kind, int id, bool force = false, CancellationToken ct = default) =>
        IsV2
            ? SendAsync(HttpMethod.Delete, V2Names(kind) + "/" + Inv(id), Force(force), ct: ct)
            : SendAsync(HttpMethod.Delete, Resource(kind) + "/" + Inv(id), ct: ct);

    #endregion

    #region Training exercises

    /// <summary>
    /// Always a v2 route, even when IsV2 is false.
    /// </summary>
    public Task ImportDefaultsAsync(CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, Library + "import-defaults", ct: ct);

    public Task<ContentPage<LibraryRow>> GetExercisesAsync(ContentQuery query, CancellationToken ct = default) =>
        IsV2
            ? GetListAsync<LibraryRow>(Library + "exercises", V2Query(query), ct)
            : GetListAsync<LibraryRow>("my/gym/training", LegacyQuery(query, "name", null), ct);

    public Task CreateExerciseAsync(FormBody body, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, IsV2 ? Library + "exercises" : "training", content: Multipart(body), ct: ct);

    /// <summary>
    /// Legacy and v2 updates both use the POST-with-`_method`-`PUT` multipart shape.
    /// </summary>
    public Task UpdateExerciseAsync(int id, FormBody body, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, IsV2 ? Library + "exercises/" + Inv(id) : "training/" + Inv(id), content: Multipart(body.Text("_method", "PUT")), ct: ct);

    public Task DeleteExerciseAsync(int id, bool force = false, CancellationToken ct = default) =>
        IsV2
            ? SendAsync(HttpMethod.Delete, Library + "exercises/" + Inv(id), Force(force), ct: ct)
            : SendAsync(HttpMethod.Delete, "training/" + Inv(id), ct: ct);

    #endregion
}

// Platform exercises the gym can import (one page of up to 100), and the import itself.
public sealed partial class ContentApi
{
    /// <summary>
    /// Returns only the first page of platform-source exercises, up to 100 rows; the paging fields
    /// from the answer are dropped.
    /// </summary>
    public async Task<IReadOnlyList<LibraryRow>> GetPlatformExercisesAsync(
        string? search,
        CancellationToken ct = default)
    {
        var query = new Dictionary<string, string>
        {
            ["filter[source]"] = "platform",
            ["per_page"] = "100",
        };
        // A trimmed search is added only when it has non-whitespace text.
        if (!string.IsNullOrWhiteSpace(search)) query["filter[search]"] = search.Trim();

        return (await GetListAsync<LibraryRow>(Library + "exercises", query, ct).ConfigureAwait(false)).Rows;
    }

    /// <summary>
    /// The ids are sent as a JSON array under the anonymous body's `ids` property.
    /// </summary>
    public Task ImportExercisesAsync(IReadOnlyList<int> ids, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, Library + "import", content: Json(new { ids }), ct: ct);
}

// Muscle picker options for the training editor.
public sealed partial class ContentApi
{
    public async Task<IReadOnlyList<LibraryRow>> GetMuscleOptionsAsync(CancellationToken ct = default)
    {
        // A fixed query: one page of up to 100 muscles sorted by name, with no search or page
        // parameter.
        var query = new Dictionary<string, string> { ["per_page"] = "100", ["sort"] = "name" };
        return (await GetListAsync<LibraryRow>(Library + "muscles", query, ct).ConfigureAwait(false)).Rows;
    }
}

public sealed partial class ContentApi
{
    /// <summary>
    /// Formats ids with the invariant culture so path segments do not depend on the current
    /// culture.
    /// </summary>
    private static string Inv(int id) => id.ToString(CultureInfo.InvariantCulture);
}
