/*
 * Tests sign-in, restoring a saved session at start, and recovery from a corrupt session file, all
 * through AuthService over the demo API. The FileSessionStore writes into a temporary directory
 * made per test instance. A protector that reverses the bytes makes the saved file differ from
 * plain JSON, so the tests can show the token never appears as readable text.
 */
using ElmeRo.Core.Auth;
using ElmeRo.Core.Demo;

namespace ElmeRo.Core.Tests.Foundation;

public class AuthTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory, and Dispose
    /// deletes it with everything inside.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("elmero-auth").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Reverses the bytes: enough to show the file is never stored as plain JSON.</summary>
    private sealed class ReversingProtector : IDataProtector
    {
        public byte[] Protect(byte[] plain) => plain.Reverse().ToArray();
        public byte[] Unprotect(byte[] cipher) => cipher.Reverse().ToArray();
    }

    /// <summary>
    /// Each call makes a new store over the same path, so a session saved through one store is read
    /// back by another, as the restore test needs.
    /// </summary>
    private FileSessionStore Store() => new(Path.Combine(_dir, "session.bin"), new ReversingProtector());

    [Fact]
    public async Task Signing_in_sets_and_saves_the_session()
    {
        var session = new SessionContext();
        var store = Store();
        var auth = new AuthService(new DemoElmeRoApi(), session, store);

        // The phone is written in Arabic-Indic digits, so success shows sign-in accepts them.
        var outcome = await auth.LoginAsync("٠٧٧٠٠٠٠٠٠٠٠", "secret1");

        Assert.Equal(LoginOutcome.Success, outcome);
        Assert.Equal("demo-token", session.Current?.Token);
        Assert.Equal(Role.Admin, session.Current?.Role);
        Assert.Equal("demo-token", store.Load()?.Token);
        // The token must not appear in the file's text, which holds because the stored bytes are
        // reversed.
        Assert.DoesNotContain("demo-token", File.ReadAllText(Path.Combine(_dir, "session.bin")));
    }

    [Fact]
    public async Task A_saved_session_is_restored_at_start()
    {
        Store().Save(DemoElmeRoApi.DemoSession);
        var session = new SessionContext();

        var outcome = await new AuthService(new DemoElmeRoApi(), session, Store()).RestoreAsync();

        Assert.Equal(RestoreOutcome.Restored, outcome);
        Assert.Equal(DemoElmeRoApi.DemoUser.Name, session.Current?.User.Name);
    }

    [Fact]
    public async Task A_corrupt_session_file_starts_at_login_and_is_removed()
    {
        var path = Path.Combine(_dir, "session.bin");
        // Three arbitrary bytes that cannot load as a session; RestoreAsync must then report None
        // and delete the file.
        File.WriteAllBytes(path, [1, 2, 3]);

        var outcome = await new AuthService(new DemoElmeRoApi(), new SessionContext(), Store()).RestoreAsync();

        Assert.Equal(RestoreOutcome.None, outcome);
        Assert.False(File.Exists(path));
    }
}
