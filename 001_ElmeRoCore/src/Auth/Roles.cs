namespace ElmeRo.Core.Auth;

/// <summary>
/// The account roles from tests/api_contract.json <c>entities</c>. Values match the backend's
/// legacy numbering — dev 0, owner 1, admin 2, captain 3, user 4.
/// </summary>
public enum Role
{
    /// <summary>Operator account (0).</summary>
    Dev = 0,

    /// <summary>Platform owner (1).</summary>
    Owner = 1,

    /// <summary>Gym administrator (2).</summary>
    Admin = 2,

    /// <summary>Gym captain (3).</summary>
    Captain = 3,

    /// <summary>End user (4).</summary>
    Player = 4,
}

/// <summary>The outcome of an access decision after a successful sign-in request.</summary>
public enum LoginOutcome
{
    /// <summary>The session was created.</summary>
    Success,

    /// <summary>The role is not allowed — the token must be discarded.</summary>
    NotAllowed,

    /// <summary>
    /// The account belongs to the platform container — the session is rejected.
    /// </summary>
    PlatformAccount,
}

/// <summary>Result of trying to restore the persisted session at startup.</summary>
public enum RestoreOutcome
{
    /// <summary>No usable stored session — show the login screen.</summary>
    None,

    /// <summary>Token confirmed with the backend — go to the home screen.</summary>
    Restored,

    /// <summary>
    /// No connectivity, but the stored session is complete — go to the home screen and
    /// reconcile when back online.
    /// </summary>
    RestoredOffline,

    /// <summary>Token rejected, account no longer allowed, or stored record incomplete — login required.</summary>
    Expired,
}
