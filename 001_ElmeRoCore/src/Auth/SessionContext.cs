namespace ElmeRo.Core.Auth;

/// <summary>
/// The live <see cref="Session"/>. Thread-safe for the read-everywhere,
/// write-rarely access pattern: one volatile read and one atomic swap.
/// </summary>
public sealed class SessionContext : ISessionContext
{
    private Session? _current;

    public Session? Current => Volatile.Read(ref _current);

    /// <summary>
    /// Raised when a signed-in session is invalidated through
    /// <see cref="NotifyExpired"/>. No event fires for a session that was
    /// already signed out: this is a transition, not a query.
    /// </summary>
    public event EventHandler? Expired;

    /// <summary>Raised after a new session is set.</summary>
    public event EventHandler? Changed;

    public void Set(Session session)
    {
        Volatile.Write(ref _current, session);
        // Changed is raised on the setting thread, after the write is visible to readers of
        // Current.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Local sign-out. No server call and no event.</summary>
    public void Clear() => Volatile.Write(ref _current, null);

    /// <summary>Server revoked the session; the shell's cue to drop to auth.</summary>
    public void NotifyExpired()
    {
        // The exchange both clears and tests in one step, so two concurrent expiry reports raise
        // Expired at most once.
        if (Interlocked.Exchange(ref _current, null) is not null)
        {
            Expired?.Invoke(this, EventArgs.Empty);
        }
    }
}
