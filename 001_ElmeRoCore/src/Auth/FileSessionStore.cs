using System.IO;
using System.Text;
using System.Text.Json;

using ElmeRo.Core.Api;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Auth;

/// <summary>
/// Persists the session in protected form, so a restart restores it
/// without a round trip. A corrupt or unreadable file loads as no session rather
/// than throwing — a stale file must not brick the app at launch.
/// </summary>
public sealed class FileSessionStore : ISessionStore
{
    private readonly string _path;
    private readonly IDataProtector _protector;

    public FileSessionStore(string path, IDataProtector protector)
    {
        _path = path;
        _protector = protector;
    }

    public Session? Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            // Unprotect failures, bad JSON and read errors all land in the catch below and load as
            // no session.
            var bytes = _protector.Unprotect(File.ReadAllBytes(_path));
            var session = JsonSerializer.Deserialize<Session>(Encoding.UTF8.GetString(bytes), ApiJson.Options);

            // A session without a token or user is no session at all. Dropped here
            // rather than reported, so the app launches at login.
            return string.IsNullOrEmpty(session?.Token) || session.User is null ? null : session;
        }
        catch (Exception)
        {
            // Corrupt or unreadable: drop it, and launch at login.
            // A stale file must never brick the app.
            try
            {
                Clear();
            }
            catch (Exception)
            {
                // The file could not be removed either; it still loads as no session.
            }
            // Clear is called before returning, so the same bad file is not retried on every
            // launch.
            return null;
        }
    }

    public void Save(Session session)
    {
        // GetDirectoryName returns empty for a bare file name; CreateDirectory would throw on
        // that, hence the guard.
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var protectedBytes = _protector.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(session, ApiJson.Options)));

        // Write-then-move, so a crash between them leaves the previous session
        // intact instead of a truncated file that would read back as corrupt.
        var temp = _path + ".tmp";
        File.WriteAllBytes(temp, protectedBytes);
        // overwrite: true replaces an existing session in one move; without it the second save
        // would throw.
        File.Move(temp, _path, overwrite: true);
    }

    /// <summary>
    /// Only IOException is swallowed; an access-denied error still propagates to the caller.
    /// </summary>
    public void Clear()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch (IOException)
        {
            // Logging out must not fail because the file is briefly locked.
        }
    }
}
