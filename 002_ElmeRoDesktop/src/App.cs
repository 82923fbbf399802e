/*
 * Starts the WPF desktop app and wires its services. It reads an optional screenshot flag, sets up
 * daily rolling file logging and global exception handlers, picks a settings store and resolves a
 * build flavor. It then builds a generic host whose container registers either demo or live
 * network and Windows implementations behind the shared interfaces. Once the host is running it
 * applies the localizer and theme and shows the main window. Demo mode then runs a screenshot pass
 * and shuts down with its result as the exit code, while live mode starts the main view model;
 * OnExit stops the host and flushes the log.
 */
using System.IO;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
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
using ElmeRo.Desktop.Controls;
using ElmeRo.Desktop.Diagnostics;
using ElmeRo.Desktop.Services;
using Serilog;

namespace ElmeRo.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Per-user root under local application data that holds the logs folder, settings.json and, in
    /// live mode, session.bin. It is computed once, on first access of the class's statics.
    /// </summary>
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElmeRo", "Gym");

    private IHost? _host;
    /// <summary>
    /// Count of dispatcher exceptions swallowed by OnUnhandled. It is public and static so it can
    /// be read without an App instance, and it is incremented atomically.
    /// </summary>
    public static int UnhandledErrors;

    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // Null when the flag is absent, which is what turns demo mode off.
        var screenshotDir = ArgValue(e.Args, "--screenshots");
        var demo = screenshotDir is not null;            // --screenshots implies demo mode
        // The global logger is built before the host so that UseSerilog routes host logging to it.
        // The daily interval inserts the date into "app-.log", at most 14 files are kept, and each
        // file is capped at 1 GiB (1024 × 1024 × 1024 bytes).
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.FromLogContext()
            .WriteTo.File(Path.Combine(DataDir, "logs", "app-.log"),
                          rollingInterval: Serilog.RollingInterval.Day,
                          retainedFileCountLimit: 14,
                          fileSizeLimitBytes: 1024L * 1024 * 1024,
                          outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        DispatcherUnhandledException += OnUnhandled;
        // ExceptionObject is not typed as Exception, so the cast can give null and the entry is
        // still logged without exception details.
        AppDomain.CurrentDomain.UnhandledException += (_, a) => Log.Fatal(a.ExceptionObject as Exception, "Unhandled");
        // SetObserved marks the faulted task's exception as handled after it is logged.
        TaskScheduler.UnobservedTaskException += (_, a) => { Log.Error(a.Exception, "Unobserved task exception"); a.SetObserved(); };

        // The store is created before the host because flavor resolution reads it, and this same
        // instance is then registered as the singleton.
        ISettingsStore settings = demo ? new MemorySettingsStore()
                                       : new JsonSettingsStore(Path.Combine(DataDir, "settings.json"));
        var flavor = await ResolveFlavorAsync(settings, demo);
        _host = Host.CreateDefaultBuilder()
            .UseSerilog()
            .ConfigureServices(s => ConfigureServices(s, demo, settings, flavor.ToFlags()))
            .Build();
        await _host.StartAsync();

        IServiceProvider services = _host.Services;
        // This must run before anything resolves IMotionPreference, because that registration
        // reads Controls.Motion.Preference when it is first resolved.
        if (demo)
            Controls.Motion.Preference = new FixedMotionPreference(true);   // no animations in screenshots

        TrimToolTip.Register();
        // The localizer is placed in application resources before the main window is resolved and
        // shown.
        Resources["Loc"] = services.GetRequiredService<ILocalizer>();
        Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary { Source = new Uri("pack://application:,,,/BriviNia;component/Views/BillingDialogs.xaml", UriKind.Absolute) });
        services.GetRequiredService<IThemeService>().Apply(settings.Current.Theme);

        var main = services.GetRequiredService<MainWindow>();
        MainWindow = main;
        main.Show();

        Log.Information("BriviNia {Version} started (flavor {Flavor}, from {Source})",
            typeof(App).Assembly.GetName().Version, flavor.Flavor, flavor.Source);

        if (demo)
        {
            // Capture window — no API, no login.
            var generations = await ActivatorUtilities.CreateInstance<ScreenshotRunner>(services).RunAsync(screenshotDir!);
            // The value returned by the screenshot runner becomes the process exit code.
            Shutdown(generations);
        }
        else
        {
            await services.GetRequiredService<MainViewModel>().StartAsync();
        }
    }

    static async Task<ResolvedFlavor> ResolveFlavorAsync(ISettingsStore settings, bool demo)
    {
        var env = Environment.GetEnvironmentVariable("ELMERO_API_FLAVOR");
        // In demo mode the flavor comes only from the environment variable, with no settings or
        // HTTP call.
        if (demo)
            return FlavorResolver.Resolve(env);     // no network needed to pick a build
        // This is a short-lived client used only to fetch the published config, and it is disposed
        // when the method returns. It is separate from the API client registered in the container.
        using var http = new System.Net.Http.HttpClient { Timeout = FlavorResolver.DefaultTimeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"BriviNia/{typeof(App).Assembly.GetName().Version} (Windows)");
        return await FlavorResolver.ResolveAsync(settings, new PublishedFlavorClient(
            http, "https://gym-app.example/downloads/windows/config.json"), env);
    }

    static void ConfigureServices(IServiceCollection s, bool demo, ISettingsStore settings, FeatureFlags flags)
    {
        // These are the already-created instances from OnStartup, so the container and startup
        // code share the same settings and flags.
        s.AddSingleton(settings);
        s.AddSingleton<ILocalizer>(new Localizer(settings.Current.Language));
        s.AddSingleton(flags);
        s.AddSingleton<TimeProvider>(TimeProvider.System);
        s.AddSingleton<ISessionContext, SessionContext>();
        s.AddSingleton<INetworkStatus, SystemNetworkStatus>();
        // Deferred through a factory, so it yields whatever preference is set at first resolution
        // rather than at registration.
        s.AddSingleton<IMotionPreference>(_ => Controls.Motion.Preference);
        s.AddSingleton<IThemeService, ThemeService>();
        s.AddSingleton<IExternalLauncher, ShellLauncher>();
        s.AddSingleton<IUiDispatcher, WpfDispatcher>();
        s.AddSingleton<IClientEnvironment, ClientEnvironment>();
        s.AddSingleton<ClientHeaders>();
        // Forwarding to the concrete singleton makes both ClientHeaders and IClientHeaders resolve
        // to one instance. The same pattern is used below for the API, content and platform
        // services.
        s.AddSingleton<IClientHeaders>(sp => sp.GetRequiredService<ClientHeaders>());

        if (demo)
        {
            s.AddSingleton<ISessionStore, NullSessionStore>();               // no auto-login
            s.AddSingleton<DemoElmeRoApi>();
            s.AddSingleton<IElmeRoApi>(sp => sp.GetRequiredService<DemoElmeRoApi>());
            s.AddSingleton<IBillingApi>(sp => sp.GetRequiredService<DemoElmeRoApi>());
            s.AddSingleton<IApiTransport, DemoTransport>();
            s.AddSingleton<IMembersApi, DemoMembersApi>();
            s.AddSingleton<IDialogService>(new AutoDialogService(answer: true));
            s.AddSingleton<IFilePicker, NoFilePicker>();
            s.AddSingleton<IDocumentService, RecordingDocumentService>();
            s.AddSingleton<IFinanceApi>(_ => new DemoFinanceApi());
            s.AddSingleton<ITrainingApi, DemoTrainingApi>();
            s.AddSingleton<Core.Training.IConfirmService>(new FixedConfirmService(answer: true));
            s.AddSingleton<ICourseDocuments, RecordingCourseDocuments>();
            s.AddSingleton<DemoContentApi>();
            s.AddSingleton<IContentApi>(sp => sp.GetRequiredService<DemoContentApi>());
            s.AddSingleton<ILibraryApi>(sp => sp.GetRequiredService<DemoContentApi>());
            s.AddSingleton<IContentPrompts, SilentContentPrompts>();
            s.AddSingleton<IAudioPlayer, SilentAudioPlayer>();
            s.AddSingleton<IStatisticsService, DemoStatisticsService>();
            s.AddSingleton<IUserPrompts>(new AutoPrompts(answer: true));
            s.AddSingleton<IFileSaver>(new MemoryFileSaver());       // exports go to memory, never disk
            s.AddSingleton<ISecurityApi, DemoSecurityApi>();
            s.AddSingleton<DemoPlatform>();
            s.AddSingleton<Core.Platform.IConfirmService>(sp => sp.GetRequiredService<DemoPlatform>());
            s.AddSingleton<IFileService>(sp => sp.GetRequiredService<DemoPlatform>());
            s.AddSingleton<ILocationService>(sp => sp.GetRequiredService<DemoPlatform>());
            s.AddSingleton<IGymDirectory, DemoGymDirectory>();
        }
        else
        {
            // The session file is written through a DPAPI protector, which ties the stored data to
            // the Windows user.
            s.AddSingleton<ISessionStore>(_ => new FileSessionStore(
                Path.Combine(DataDir, "session.bin"), new Services.DpapiProtector()));
        s.AddSingleton(_ =>
        {
            // There is one shared HttpClient for the app's lifetime. Pooled connections are
            // recycled every five minutes, and any supported compression is decoded automatically.
            var http = new System.Net.Http.HttpClient(new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                AutomaticDecompression = System.Net.DecompressionMethods.All,
            })
            {
                // The trailing slash matters: relative request paths resolve under the api segment
                // instead of replacing it.
                BaseAddress = new Uri("https://api.gym-app.example/api/"),
                Timeout = ApiConfig.Timeout,
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(
                $"BriviNia/{typeof(App).Assembly.GetName().Version} (Windows)");
            return http;
        });
            // A single ElmeRoApi serves as transport, binary transport, billing, training and
            // security API, so they all share one HttpClient and session.
            s.AddSingleton<ElmeRoApi>();
            s.AddSingleton<IElmeRoApi>(sp => sp.GetRequiredService<ElmeRoApi>());
            s.AddSingleton<IApiTransport>(sp => sp.GetRequiredService<ElmeRoApi>());
            s.AddSingleton<IMembersApi, MembersApi>();
            s.AddSingleton<IDialogService, Services.DialogService>();
            s.AddSingleton<IFilePicker, Services.FilePicker>();
            s.AddSingleton<IBillingApi>(sp => sp.GetRequiredService<ElmeRoApi>());
            s.AddSingleton<IDocumentService, Services.DocumentService>();
            s.AddSingleton<IFinanceApi, FinanceApi>();
            s.AddSingleton<ITrainingApi>(sp => sp.GetRequiredService<ElmeRoApi>());
            s.AddSingleton<Core.Training.IConfirmService, Services.WpfConfirmService>();
            s.AddSingleton<ICourseDocuments, Services.WpfCourseDocuments>();
            s.AddSingleton<ContentApi>();
            s.AddSingleton<IContentApi>(sp => sp.GetRequiredService<ContentApi>());
            s.AddSingleton<ILibraryApi>(sp => sp.GetRequiredService<ContentApi>());
            s.AddSingleton<IContentPrompts, Services.WpfContentPrompts>();
            s.AddSingleton<IAudioPlayer, Services.WpfAudioPlayer>();
            s.AddSingleton<IApiBinaryTransport>(sp => sp.GetRequiredService<ElmeRoApi>());
            // Built by hand, so each interface argument resolves to the forwarded shared API
            // client instance.
            s.AddSingleton<IStatisticsService>(sp => new StatisticsService(
                sp.GetRequiredService<IElmeRoApi>(),
                sp.GetRequiredService<IApiTransport>(),
                sp.GetRequiredService<ISessionContext>(),
                sp.GetRequiredService<FeatureFlags>(),
                sp.GetRequiredService<TimeProvider>(),
                sp.GetRequiredService<IApiBinaryTransport>()));
            s.AddSingleton<IUserPrompts, Services.WpfUserPrompts>();
            s.AddSingleton<IFileSaver, Services.WpfFileSaver>();
            s.AddSingleton<ISecurityApi>(sp => sp.GetRequiredService<ElmeRoApi>());
            s.AddSingleton<Core.Platform.IConfirmService, Services.ConfirmService>();
            s.AddSingleton<IFileService, Services.FileService>();
            s.AddSingleton<ILocationService, Services.WindowsLocationService>();
            s.AddSingleton<IGymDirectory, GymDirectory>();
        }

        // The registrations from here on are common to demo and live mode and pick up whichever
        // implementations the branch above chose.
        s.AddSingleton<IAccessService, AccessService>();

        // Explicit factories for these aggregates fix which interface instance fills each
        // constructor parameter.
        s.AddSingleton(sp => new MembersServices(
            sp.GetRequiredService<IMembersApi>(), sp.GetRequiredService<IAccessService>(),
            sp.GetRequiredService<IDialogService>(), sp.GetRequiredService<IFilePicker>()));
        s.AddSingleton<Core.Training.CourseService>();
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
        s.AddSingleton<MainWindow>();
    }

    void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Interlocked keeps the count correct if the handler runs concurrently with readers on
        // other threads.
        Interlocked.Increment(ref UnhandledErrors);
        Log.Error(e.Exception, "Unhandled UI exception");
        e.Handled = true;   // keep the app alive
    }

    protected override async void OnExit(System.Windows.ExitEventArgs e)
    {
        if (_host is not null)
        {
            // The stop is bounded to two seconds so a slow hosted service cannot hold up exit; the
            // host is disposed afterwards either way.
            await _host.StopAsync(TimeSpan.FromSeconds(2));
            _host.Dispose();
        }
        // Flushes buffered log entries to the file before the process ends.
        await Log.CloseAndFlushAsync();
        base.OnExit(e);
    }

    static string? ArgValue(string[] args, string name)
    {
        // Exact, case-sensitive match of the flag. For example, ["--screenshots", "out"] gives
        // "out", a bare trailing "--screenshots" falls back to a screenshots folder in the current
        // directory, and no flag gives null.
        var i = Array.IndexOf(args, name);
        if (i < 0) return null;
        return i + 1 < args.Length ? args[i + 1]
                                   : Path.Combine(Environment.CurrentDirectory, "screenshots");
    }
}
