using ElmeRo.Core.Auth;

namespace ElmeRo.Core.Demo;

/// <summary>A session store that keeps nothing, so demo mode never signs in by itself.</summary>
public sealed class NullSessionStore : ISessionStore
{
    public Session? Load() => null;

    public void Save(Session session) { }

    public void Clear() { }
}
