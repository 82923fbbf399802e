using System.Net.Http;
using System.Text.Json;
using ElmeRo.Core.Api;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Auth;

/// <summary>
/// Loads the permissions the screens should build against, caching them with the session.
/// </summary>
public sealed class AccessService : IAccessService
{
    private IApiTransport _api;
    private ISessionContext   _session;
    private readonly FeatureFlags  _flags;

    public AccessService(IApiTransport api, ISessionContext session, FeatureFlags flags)
    {
        _api     = api;
        _session = session;
        _flags   = flags;
    }

    // Tied to the session's token the same way the service tree is: another account's
    // permissions never carry over. (?Equals? on nulls — a signed-out screen asks too.)
    private Access? _cached;
    private string? _cachedFor;

    /// <summary>
    /// <c>admin/v1/me</c> on a v2 gym; the role mapping everywhere else. Never throws —
    /// if the answer cannot be had, the role mapping is used, and that is the shape the
    /// pre-v2 screens were tested against.
    /// </summary>
    public async Task<Access> GetAsync(CancellationToken ct = default)
    {
        // The token is read before the v2 check so the cache is keyed to whoever is signed in
        // right now; a null token is a valid key.
        var token = _session.Current?.Token;
        var role  = _session.Current?.Role;

        // v1 never calls /me and never caches, so the role mapping is rebuilt every time.
        if (!_flags.IsV2)
            return Access.ForRole(role);

        // A changed token misses the cache, so permissions cached for one account are never handed
        // to the next.
        if (_cached is not null && _cachedFor == token)
            return _cached;

        try
        {
            var json = await _api.SendAsync(HttpMethod.Get, "admin/v1/me", null, null, ct).ConfigureAwait(false);
            var me   = JsonSerializer.Deserialize<DataEnvelope<MeV2>>(json, ApiJson.Options)?.Data;

            //  No Data, or no Permissions key: v1 shape behind a v2 gate — the role mapping.
            if (me?.Permissions is null)
                return Access.ForRole(role);

            // Only a server answer is cached; the fallbacks are not, so the next call tries /me
            // again.
            _cached    = Access.FromMe(me);
            _cachedFor = token;
            return _cached;
        }
        catch (ApiException e) when (e.Kind != ApiErrorKind.Unauthorized)
        {
            // Offline, a 5xx, a DNS failure: the role mapping is what the app has had for
            // every one of its current users, and it works offline.
            return Access.ForRole(role);
        }
        catch (JsonException)
        {
            // A malformed body falls back the same way; only Unauthorized is left to escape to the
            // caller.
            return Access.ForRole(role);
        }
    }

    public void Reset() { _cached = null; _cachedFor = null; }
}

/// <summary>The <c>{"data": …}</c> envelope the v2 JSON reads come in.</summary>
public sealed class DataEnvelope<T>
{
    public T? Data { get; set; }
}
