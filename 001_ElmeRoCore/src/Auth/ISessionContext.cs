namespace ElmeRo.Core.Auth;

/// <summary>
/// The ambient session — every request attaches the current token, and a rejected token or a
/// logout ends the session.
/// </summary>
public interface ISessionContext
{
    /// <summary>The active session, or <c>null</c> when signed out.</summary>
    Session? Current { get; }

    /// <summary>Make a session active (login). Notifies <see cref="Changed"/>.</summary>
    void Set(Session session);

    /// <summary>End the session (logout). Notifies <see cref="Changed"/> when there was one.</summary>
    void Clear();

    /// <summary>
    /// The server rejected the token — clear the session and notify. Harmless when already
    /// signed out, so concurrent 401s end exactly one session.
    /// </summary>
    void NotifyExpired();

    /// <summary>The active session was rejected and has been cleared.</summary>
    event EventHandler Expired;

    /// <summary>The signed-in state changed.</summary>
    event EventHandler Changed;
}

/// <summary>Where the token survives an app restart.</summary>
public interface ISessionStore
{
    /// <summary>The persisted session, or <c>null</c> when none exists or it cannot be decrypted.</summary>
    Session? Load();

    /// <summary>Persist the session, replacing any previous one.</summary>
    void Save(Session session);

    /// <summary>Discard the persisted session. Safe when nothing is stored.</summary>
    void Clear();
}
