using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using ElmeRo.Core.Api;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Auth;

/// <inheritdoc />
/// <param name="api">
/// The laravel factory — the directory lives on the delegate, and nothing else reaches it.
/// Its token (if any) is ignored by the endpoint, so on the thin app, where the first picks
/// happen while the session still has no uuid, nothing stray rides along.
/// </param>
public sealed class GymDirectory(IApiTransport api) : IGymDirectory
{
    /// <summary>One page is the list; the response's <c>meta</c> is not read.</summary>
    public const int PageSize = 50;

    /// <summary>The delegate's gym list — the backend's request group, unversioned.</summary>
    public const string Path = "admin/v1/gyms";

    public async Task<IReadOnlyList<Gym>> SearchAsync(string? search, CancellationToken ct = default)
    {
        var query = new Dictionary<string, string>
        {
            ["per_page"] = PageSize.ToString(CultureInfo.InvariantCulture),
        };

        var term = search?.Trim();
        // A blank or all-space search sends no filter, so the first page of all gyms comes back.
        if (!string.IsNullOrEmpty(term))
            query["filter[search]"] = term;

        var json = await api.SendAsync(HttpMethod.Get, Path, query, null, ct).ConfigureAwait(false);

        try
        {
            var gyms = JsonSerializer.Deserialize<DataEnvelope<List<Gym>>>(json, ApiJson.Options)?.Data
                       ?? new List<Gym>();
            //  A record without an id cannot travel — the picked gym becomes a header, and a
            //  header without a uuid sends nothing, so the wrong tenant's data would come back.
            return gyms.Where(g => !string.IsNullOrEmpty(g?.Uuid)).ToList();
        }
        catch (JsonException e)
        {
            // Status 200 because the transport succeeded and only the body was bad.
            throw new ApiException(ApiErrorKind.BadResponse, 200, null, null, e);
        }
    }
}
