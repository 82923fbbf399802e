using ElmeRo.Core.Models;

namespace ElmeRo.Core.Api;

/// <summary>
/// Audit log, sessions, the gym profile screens and profile editing.
/// </summary>
public interface ISecurityApi
{
    // ----- Audit log -----

    /// <summary>One page of the audit log, with the module facets and caller scope.</summary>
    Task<V2Page<AuditEntry>> GetAuditLogAsync(V2Query query, CancellationToken ct = default);

    /// <summary>The module / action option lists of the audit toolbar.</summary>
    Task<AuditFacets> GetAuditFacetsAsync(IReadOnlyDictionary<string, string> filters, CancellationToken ct = default);

    /// <summary>The gym-user filter options of the audit and sessions toolbars.</summary>
    Task<AuditOptions> GetAuditOptionsAsync(CancellationToken ct = default);

    /// <summary>One audit entry with its captured change/request payloads.</summary>
    Task<AuditDetail?> GetAuditEntryAsync(long id, CancellationToken ct = default);

    /// <summary>The filtered, sorted audit log as a UTF-8 CSV file body.</summary>
    Task<byte[]> ExportAuditLogAsync(
        IReadOnlyDictionary<string, string> filters, string sort, CancellationToken ct = default);

    // ----- Sessions -----

    /// <summary>The sessions dashboard statistics and recent activity.</summary>
    Task<SessionStats> GetSessionStatsAsync(CancellationToken ct = default);

    /// <summary>Token users grouped by person/device fingerprint, with session counts.</summary>
    Task<V2Page<SessionPerson>> GetSessionPeopleAsync(V2Query query, CancellationToken ct = default);

    /// <summary>One page of sessions, newest activity first.</summary>
    Task<V2Page<AuthSession>> GetSessionsAsync(V2Query query, CancellationToken ct = default);

    /// <summary>One session with its recent request log and the login user's sessions.</summary>
    Task<AuthSessionDetail?> GetSessionAsync(long id, CancellationToken ct = default);

    /// <summary>Revoke one session from its detail drawer.</summary>
    Task RevokeSessionAsync(long id, CancellationToken ct = default);

    /// <summary>Revoke every session of a login user, from the people grouping.</summary>
    Task RevokeUserSessionsAsync(long userId, CancellationToken ct = default);

    /// <summary>The calling login user's own sessions — the profile card.</summary>
    Task<IReadOnlyList<AuthSession>> GetMySessionsAsync(CancellationToken ct = default);

    /// <summary>Revoke the calling login user's own session.</summary>
    Task RevokeMySessionAsync(long id, CancellationToken ct = default);

    /// <summary>Revoke every other active session of the calling login user.</summary>
    Task RevokeOtherSessionsAsync(CancellationToken ct = default);

    // ----- Legacy gym profile -----

    /// <summary>The legacy gym-profile screen's data, for the selected gym.</summary>
    Task<GymProfile> GetLegacyGymAsync(int gymId, CancellationToken ct = default);

    /// <summary>The legacy form's gym + manager columns, validated server-side.</summary>
    Task UpdateLegacyGymAsync(int gymId, LegacyGymUpdate update, CancellationToken ct = default);

    // ----- My gym (v2 profile) -----

    /// <summary>The city dropdown options, by route version.</summary>
    Task<IReadOnlyList<CityRef>> GetCitiesAsync(bool v2, CancellationToken ct = default);

    /// <summary>The caller's own gym profile.</summary>
    Task<GymProfile?> GetMyGymAsync(CancellationToken ct = default);

    /// <summary>Metadata-only update for the caller's own gym.</summary>
    Task UpdateMyGymAsync(MyGymUpdate update, CancellationToken ct = default);

    /// <summary>The canonical gym-owned contact/location business fields.</summary>
    Task<GymContact> GetGymContactAsync(CancellationToken ct = default);

    /// <summary>
    /// Unified Contact update. v1 treats null as absent and cannot clear; v2 replaces all six
    /// submitted fields. Null means "leave unchanged", never a platform default.
    /// </summary>
    Task UpdateGymContactAsync(GymContact contact, CancellationToken ct = default);

    // ----- Profile editing -----

    /// <summary>Legacy multipart profile edit — the legacy envelope with the session code.</summary>
    Task UpdateLegacyProfileAsync(ProfileUpdate update, CancellationToken ct = default);

    /// <summary>v2 profile edit: name and phone plus one picture file under <c>image</c>.</summary>
    Task UpdateMyProfileAsync(string name, string phone, FileUpload? image = null, CancellationToken ct = default);

    /// <summary>
    /// Change the caller's password. Throws <see cref="ApiException"/> when
    /// <paramref name="currentPassword"/> is wrong — legacy answers 403, v2 a 422 keyed on the
    /// <c>current_password</c> field. <paramref name="confirmation"/> is a required
    /// third field on both families; send the same value as
    /// the new password when the form has no confirm box.
    /// </summary>
    Task ChangeMyPasswordAsync(string currentPassword, string password, string confirmation, CancellationToken ct = default);

    /// <summary>
    /// Revoke one specific token server-side — distinct from
    /// <see cref="IElmeRoApi.LogoutAsync"/>, which always revokes
    /// the caller's current token.
    /// </summary>
    Task LogoutTokenAsync(string token, CancellationToken ct = default);
}
