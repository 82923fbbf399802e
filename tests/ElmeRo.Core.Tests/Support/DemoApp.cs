/*
 * Builds the whole program in demo mode as one dependency-injection container, so tests can drive
 * view models end to end against demo APIs. Every registration is a singleton. Several interfaces
 * are forwarded to one concrete instance so that they share state. The optional replace callback
 * runs last, so a test can override any registration before the provider is built. SignInAsync
 * then walks from start-up through the login screen to the shell. The nested doubles stand in for
 * the theme, client environment, content prompts and audio.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Content;
using ElmeRo.Core.Demo;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Platform;
using ElmeRo.Core.Settings;
using ElmeRo.Core.Statistics;
using ElmeRo.Core.Training;
using ElmeRo.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ElmeRo.Core.Tests.Support;

/// <summary>
/// The program in demo mode, composed line for line as <c>App.ConfigureServices</c> composes it;
/// only the desktop's own seams (theme, launcher, dispatcher, content prompts, audio) are doubles.
/// </summary>
public sealed class DemoApp
{
    /// <summary>
    /// flavor selects the API surface the flags enable; language is written to the settings before
    /// the localizer is created from it.
    /// </summary>
    public DemoApp(ApiFlavor flavor = ApiFlavor.V2, string language = Localizer.English, Action<IServiceCollection>? replace = null)
    {
        var s = new ServiceCollection();
        // Settings is already set here because property initializers run before the constructor
        // body.
        s.AddSingleton<ISettingsStore>(Settings);
        Settings.Current.Language = language;
        // The localizer receives the language string at composition time, so later changes to
        // Settings do not reach this instance.
        s.AddSingleton<ILocalizer>(new Localizer(Settings.Current.Language));
        // The flavor is marked as coming from the environment, and the result of ToFlags is
        // registered under its own type.
        s.AddSingleton(new ResolvedFlavor(flavor, FlavorSource.Environment).ToFlags());
        s.AddSingleton<TimeProvider>(TimeProvider.System);
        s.AddSingleton<ISessionContext, SessionContext>();
        s.AddSingleton<INetworkStatus, SystemNetworkStatus>();
        s.AddSingleton<IMotionPreference>(new FixedMotionPreference(true));
        s.AddSingleton<IThemeService>(Theme);
        s.AddSingleton<IExternalLauncher>(Launcher);
        s.AddSingleton<IUiDispatcher, InlineDispatcher>();
        s.AddSingleton<IClientEnvironment, Desk>();
        s.AddSingleton<ClientHeaders>();
        // Forwarding to the ClientHeaders registration keeps one instance behind both types;
        // AddSingleton<IClientHeaders, ClientHeaders> would create a second one.
        s.AddSingleton<IClientHeaders>(sp => sp.GetRequiredService<ClientHeaders>());

        s.AddSingleton<ISessionStore, NullSessionStore>();
        s.AddSingleton<DemoElmeRoApi>();
        // IElmeRoApi and IBillingApi resolve to the same DemoElmeRoApi instance.
        s.AddSingleton<IElmeRoApi>(sp => sp.GetRequiredService<DemoElmeRoApi>());
        s.AddSingleton<IBillingApi>(sp => sp.GetRequiredService<DemoElmeRoApi>());
        s.AddSingleton<IApiTransport, DemoTransport>();
        s.AddSingleton<IMembersApi, DemoMembersApi>();
        s.AddSingleton<IDialogService>(new AutoDialogService(answer: true));
        s.AddSingleton<IFilePicker, NoFilePicker>();
        s.AddSingleton<IDocumentService, RecordingDocumentService>();
        // As with any singleton factory, this runs once, on first resolution.
        s.AddSingleton<IFinanceApi>(_ => new DemoFinanceApi());
        s.AddSingleton<ITrainingApi, DemoTrainingApi>();
        // Two confirm-service interfaces exist and are told apart by namespace: the training one
        // always answers yes here, and the platform one is DemoPlatform.
        s.AddSingleton<Core.Training.IConfirmService>(new FixedConfirmService(answer: true));
        s.AddSingleton<ICourseDocuments, RecordingCourseDocuments>();
        s.AddSingleton<DemoContentApi>();
        s.AddSingleton<IContentApi>(sp => sp.GetRequiredService<DemoContentApi>());
        s.AddSingleton<ILibraryApi>(sp => sp.GetRequiredService<DemoContentApi>());
        s.AddSingleton<IContentPrompts, SilentPrompts>();
        s.AddSingleton<IAudioPlayer, SilentAudio>();
        s.AddSingleton<IStatisticsService, DemoStatisticsService>();
        s.AddSingleton<IUserPrompts>(new AutoPrompts(answer: true));
        s.AddSingleton<IFileSaver>(new MemoryFileSaver());
        s.AddSingleton<ISecurityApi, DemoSecurityApi>();
        // DemoPlatform backs three platform interfaces from one instance.
        s.AddSingleton<DemoPlatform>();
        s.AddSingleton<Core.Platform.IConfirmService>(sp => sp.GetRequiredService<DemoPlatform>());
        s.AddSingleton<IFileService>(sp => sp.GetRequiredService<DemoPlatform>());
        s.AddSingleton<ILocationService>(sp => sp.GetRequiredService<DemoPlatform>());
        s.AddSingleton<IGymDirectory, DemoGymDirectory>();

        s.AddSingleton<IAccessService, AccessService>();
        // MembersServices and PageServices are built from explicitly resolved dependencies rather
        // than by constructor discovery.
        s.AddSingleton(sp => new MembersServices(
            sp.GetRequiredService<IMembersApi>(), sp.GetRequiredService<IAccessService>(),
            sp.GetRequiredService<IDialogService>(), sp.GetRequiredService<IFilePicker>()));
        s.AddSingleton<CourseService>();
        s.AddSingleton<TrainingPageFactory>();
        s.AddSingleton<ContentServices>();
        s.AddSingleton(sp => new PageServices(
            sp.GetRequiredService<ISecurityApi>(), sp.GetRequiredService<FeatureFlags>(),
            sp.GetRequiredService<Core.Platform.IConfirmService>(), sp.GetRequiredService<IFileService>(),
            sp.GetRequiredService<ILocationService>(), sp.GetRequiredService<IUiDispatcher>(),
            sp.GetRequiredService<ClientHeaders>()));
        s.AddSingleton<IAuthService, AuthService>();
        s.AddSingleton<IPageFactory, PageFactory>();
        s.AddSingleton<IScreenFactory, ScreenFactory>();
        s.AddSingleton<MainViewModel>();
        // Runs after all the defaults, so a test's own registration of the same service type is
        // the one resolved.
        replace?.Invoke(s);
        Services = s.BuildServiceProvider();
    }

    public IServiceProvider Services { get; }
    public MemorySettingsStore Settings { get; } = new();
    public ThemeDouble Theme { get; } = new();
    public RecordingLauncher Launcher { get; } = new();

    /// <summary>
    /// Throws if T is not registered.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();
    public MainViewModel Main => Get<MainViewModel>();
    public ISessionContext Session => Get<ISessionContext>();

    /// <summary>Starts the program and signs in through the login screen, as a user would.</summary>
    public async Task<ShellViewModel> SignInAsync()
    {
        // StartAsync must land on the login screen first; IsType fails the test otherwise.
        await Main.StartAsync();
        var login = Assert.IsType<LoginViewModel>(Main.CurrentScreen);
        login.Phone = "07700000000";
        login.Password = "secret1";
        // Awaiting the command lets sign-in finish before the current screen is checked.
        await login.SignInCommand.ExecuteAsync(null);
        return Assert.IsType<ShellViewModel>(Main.CurrentScreen);
    }

    /// <summary>
    /// Records the applied mode and raises Changed on every Apply, even when the mode does not
    /// change.
    /// </summary>
    public sealed class ThemeDouble : IThemeService
    {
        public ThemeMode Mode { get; private set; } = ThemeMode.Light;
        public bool IsDark => Mode == ThemeMode.Dark;
        public event EventHandler? Changed;
        public void Apply(ThemeMode mode) { Mode = mode; Changed?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>
    /// Fixed values for the client environment.
    /// </summary>
    private sealed class Desk : IClientEnvironment
    {
        public string AppVersion => "1.0";
        public string DeviceId => "test-device";
        public string Screen => "1280x800";
        public string TimeZone => "+03:00";
    }

    /// <summary>
    /// Declines every confirmation and picks no file.
    /// </summary>
    private sealed class SilentPrompts : IContentPrompts
    {
        public Task<bool> ConfirmAsync(string title, string message, string confirmText, string cancelText, bool danger = false) => Task.FromResult(false);
        public UploadFile? PickFile(string title, IReadOnlyList<string> extensions) => null;
    }

    private sealed class SilentAudio : IAudioPlayer
    {
        /// <summary>
        /// The empty accessors drop handlers, so Stopped never fires; Play reports that nothing
        /// started.
        /// </summary>
        public event EventHandler? Stopped { add { } remove { } }
        public bool Play(string url) => false;
        public void Stop() { }
    }
}
