using System.Reflection;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Content;
using ElmeRo.Core.Demo;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Platform;
using ElmeRo.Core.Tests.Support;

namespace ElmeRo.Core.Tests.Content;

/// <summary>
/// The content pages joined as App.ConfigureServices does in demo mode: a signed-in
/// <see cref="SessionContext"/> and one <see cref="DemoContentApi"/> behind both the content and
/// the library API of <see cref="ContentServices"/>. Every call to the demo API is recorded.
/// </summary>
public sealed class ContentHost
{
    public SessionContext Session { get; } = new();
    public Localizer Loc { get; } = new(Localizer.English);
    public ScriptedPrompts Prompts { get; } = new();
    public RecordingAudio Audio { get; } = new();
    public RecordingLauncher Launcher { get; } = new();
    public FixedClock Clock { get; } = new(new DateTimeOffset(2026, 11, 15, 11, 37, 0, TimeSpan.Zero)); // 14:37 in Baghdad
    public List<(string Name, object?[] Args)> Calls { get; } = [];
    /// <summary>Lets a test make one API method fail (a Task-returning one) before it reaches the demo.</summary>
    public Func<string, object?[], Exception?>? Fail { get; set; }
    public ContentServices Services { get; private set; } = null!;

    public static async Task<ContentHost> SignedInAsync(bool v2)
    {
        var host = new ContentHost();
        var flags = new FeatureFlags(v2 ? ApiFlavor.V2 : ApiFlavor.Legacy);
        var demo = new DemoContentApi(flags);
        Assert.Equal(LoginOutcome.Success,
            await new AuthService(new DemoElmeRoApi(), host.Session, new NullSessionStore(), flags: flags).LoginAsync("07700000000", "secret1"));
        host.Services = new ContentServices(Recorder.Wrap<IContentApi>(demo, host), host.Prompts, host.Audio, flags, host.Clock,
            Recorder.Wrap<ILibraryApi>(demo, host));
        return host;
    }

    public object?[] Last(string name) => Calls.Last(c => c.Name == name).Args;

    public class Recorder : DispatchProxy
    {
        private object _target = null!;
        private ContentHost _host = null!;

        public static T Wrap<T>(T target, ContentHost host) where T : class
        {
            var proxy = Create<T, Recorder>();
            var r = (Recorder)(object)proxy;
            r._target = target;
            r._host = host;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            args ??= [];
            _host.Calls.Add((method!.Name, args));
            if (_host.Fail?.Invoke(method.Name, args) is { } ex) return Task.FromException(ex);
            return method.Invoke(_target, args);
        }
    }
}

/// <summary>Answers confirmations from a queue (default yes) and hands out the next picked file.</summary>
public sealed class ScriptedPrompts : IContentPrompts
{
    public Queue<bool> Answers { get; } = new();
    public List<string> Asked { get; } = [];
    public UploadFile? NextFile { get; set; }

    public Task<bool> ConfirmAsync(string title, string message, string confirmText, string cancelText, bool danger = false)
    {
        Asked.Add(message);
        return Task.FromResult(Answers.Count == 0 || Answers.Dequeue());
    }

    public UploadFile? PickFile(string title, IReadOnlyList<string> extensions) => NextFile;

    public static UploadFile File(string name, long length = 1000) => new(name, length, () => new MemoryStream([1, 2, 3]));
}

public sealed class RecordingAudio : IAudioPlayer
{
    public List<string> Played { get; } = [];
    public int Stops { get; private set; }
    public bool Play(string url) { Played.Add(url); return true; }
    public void Stop() => Stops++;
    public void Finish() => Stopped?.Invoke(this, EventArgs.Empty);
    public event EventHandler? Stopped;
}

