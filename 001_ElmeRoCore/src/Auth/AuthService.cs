using ElmeRo.Core.Api;
using ElmeRo.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElmeRo.Core.Auth;

/// <summary>
/// Logging in, restoring a session, and signing out.
/// </summary>
public interface IAuthService
{
    /// <inheritdoc cref="AuthService.LoginAsync" />
    Task<LoginOutcome> LoginAsync(string phone, string password, CancellationToken ct = default);

    /// <inheritdoc cref="AuthService.RestoreAsync" />
    Task<RestoreOutcome> RestoreAsync(CancellationToken ct = default);

    /// <inheritdoc cref="AuthService.LogoutAsync" />
    Task LogoutAsync(CancellationToken ct = default);

    /// <inheritdoc cref="AuthService.NeedsGym" />
    bool NeedsGym => false;

    /// <inheritdoc cref="AuthService.CanSwitchGym" />
    bool CanSwitchGym => false;

    /// <inheritdoc cref="AuthService.PickGym" />
    void PickGym(Gym? gym) { }
}

/// <inheritdoc />
///
/// <param name="flags">
/// The v2 switch. Decides which roles are accepted and whether a session means the same without
/// a gym — that call has to be made in one place, because an MR admin logging into a gym app
/// compiled before v2 was accepted there until exactly this was changed.
/// </param>
public sealed class AuthService : IAuthService
{
    private readonly IElmeRoApi    _api;
    private readonly ISessionContext  _session;
    private readonly ISessionStore    _store;
    private readonly ILogger<AuthService> _log;
    private readonly bool             _isV2;

    public AuthService(IElmeRoApi api, ISessionContext session, ISessionStore store,
                       ILogger<AuthService>? log = null, FeatureFlags? flags = null)
    {
        _api     = api;
        _session = session;
        _store   = store;
        _log     = log ?? NullLogger<AuthService>.Instance;
        // With no flags passed, the service behaves as v1.
        _isV2    = flags?.IsV2 ?? false;
    }

    /// <summary>
    /// For the thin app: a session without a gym must be completed by choosing one before the
    /// shell renders. False on v1, where every role that can log in has one.
    /// </summary>
    public bool NeedsGym => GymAccess.NeedsGym(_session.Current, _isV2);

    /// <summary>True only where a gym can be chosen: v2 with an MR role. A v1 session is the gym itself.</summary>
    public bool CanSwitchGym => _isV2 && _session.Current is { IsPlatform: true };

    /// <summary>
    /// Switches the gym the session acts on — the Laravel <c>withGym</c> context switch.
    /// </summary>
    /// <remarks>
    /// Pass <c>null</c> to clear the choice and come back to the platform. No server
    /// round-trip: the picker is what hands over the uuid, so there is nothing to check —
    /// passing <c>null</c> means reporting the way a platform screen truncates, and passing
    /// a gym whose uuid is unknown would put a header on every request that only 403/404
    /// could trim back off.
    /// <para/>
    /// v1 does nothing: the token itself is the gym, and there is no uuid to send.
    /// </remarks>
    public void PickGym(Gym? gym)
    {
        var s = _session.Current;
        // Quietly ignored on v1, for non-platform sessions, and when signed out.
        if (s is null || !CanSwitchGym) return;
        // A gym with no uuid is refused rather than stored, since the uuid is what gets sent on
        // each request.
        if (gym is not null && string.IsNullOrEmpty(gym.Uuid)) return;

        var picked = s.Pick(gym);
        _session.Set(picked);
        _store.Save(picked);
    }

    /// <summary>Phone + password, then a second call for the details the login response leaves out.</summary>
    public async Task<LoginOutcome> LoginAsync(string phone, string password, CancellationToken ct = default)
    {
        // The phone is normalised before login, so Arabic-Indic digits or spaces sign in to the
        // same account.
        var response = await _api.LoginAsync(PhoneNumber.Normalize(phone), password, ct).ConfigureAwait(false);

        // The backend answers 200 with ok:false and a reason rather than 401 for a wrong
        // password on some endpoints — never let that fall through as an empty session.
        if (string.IsNullOrEmpty(response.Token) || response.UserAuth is null)
            throw new ApiException(ApiErrorKind.Unauthorized, 200, response.Message);

        var auth = response.UserAuth;
        var role = RoleResolver.Resolve(auth);
        // A refused account never gets a session: nothing is set or saved before this check.
        if (!GymAccess.CanUse(role, auth, _isV2))
            return GymAccess.IsPlatformAccount(role) ? LoginOutcome.PlatformAccount : LoginOutcome.NotAllowed;

        // The session is set before GetMeAsync so that call goes out with the new token.
        var session = new Session(response.Token!, auth, null);
        _session.Set(session);

        try
        {
            // Unauthorized here escapes after the session was set but before it was saved, so only
            // the in-memory session holds it.
            var user = await _api.GetMeAsync(ct).ConfigureAwait(false);
            session = session.WithUser(user);
            _session.Set(session);
        }
        catch (ApiException e) when (e.Kind != ApiErrorKind.Unauthorized)
        {
            // Keep the userAuth fields already in hand rather than failing a login that got far enough.
            _log.LogWarning(e, "auth/details after login failed; using userAuth");
        }

        _store.Save(session);
        return LoginOutcome.Success;
    }

    /// <summary>Validates the stored token; signs out only if the server refuses it.</summary>
    public async Task<RestoreOutcome> RestoreAsync(CancellationToken ct = default)
    {
        var saved = _store.Load();
        if (saved is null) return RestoreOutcome.None;

        // A gym picked by an older build applies to v2 only — the flag has been reset since, and
        // a v1 gym cannot be left over, it is a different base address with its own code.
        if (!_isV2 && saved.PickedGym is not null)
            saved = saved.Pick(null);

        // The saved session is made current before GetMeAsync so the check runs with the stored
        // token.
        _session.Set(saved);

        try
        {
            var user = await _api.GetMeAsync(ct).ConfigureAwait(false);
            if (!GymAccess.CanUse(RoleResolver.Resolve(user), user, _isV2))
            {
                // The token is still good — the account lost gym access, or this build drops
                // the role. Clearing is what kicks it out of the gym app.
                Forget();
                return RestoreOutcome.Expired;
            }

            var refreshed = saved.WithUser(user);
            _session.Set(refreshed);
            _store.Save(refreshed);
            return RestoreOutcome.Restored;
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.Unauthorized)
        {
            Forget();
            return RestoreOutcome.Expired;
        }
        catch (ApiException e) when (e.Kind is ApiErrorKind.Offline or ApiErrorKind.Unreachable or ApiErrorKind.Timeout or ApiErrorKind.Server)
        {
            // A transient failure must not log anyone out — they may be mid-shift with no signal.
            _log.LogWarning(e, "Could not refresh the saved session; continuing offline");
            // Any other kind of ApiException is not caught here and reaches the caller.
            return RestoreOutcome.RestoredOffline;
        }
    }

    /// <summary>Best effort — the client is cleared whether or not the call succeeds.</summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            // Signed out already means no server call, but the local clear still runs.
            if (_session.Current is not null)
                await _api.LogoutAsync(ct).ConfigureAwait(false);
        }
        catch (ApiException e)
        {
            _log.LogInformation(e, "auth/logout failed; signing out locally");
        }

        // Runs whether or not the server call worked, so signing out always clears both memory and
        // storage.
        Forget();
    }

    private void Forget()
    {
        _session.Clear();
        _store.Clear();
    }
}
