using System.Reflection;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Demo;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Training;
using ElmeRo.Core.ViewModels;
using ElmeRo.Core.ViewModels.Training;

namespace ElmeRo.Core.Tests.Training;

/// <summary>
/// The course pages joined as App.ConfigureServices does in demo mode: DemoTrainingApi →
/// CourseService → TrainingPageFactory, with FixedConfirmService, RecordingCourseDocuments and a
/// session signed in as the demo user. Every call to the API is recorded; <see cref="Override"/>
/// lets a test answer one call itself.
/// </summary>
internal sealed class TrainingHost
{
    public SessionContext Session { get; } = new();
    public Localizer Loc { get; } = new(Localizer.English);
    public FixedConfirmService Confirm { get; } = new();
    public RecordingCourseDocuments Docs { get; } = new();
    public List<(string Name, object[] Args)> Calls { get; } = [];
    public Func<string, object?[], object?>? Override { get; set; }
    public CourseService Service { get; }
    public CoursesViewModel Page { get; }

    public TrainingHost(bool v2)
    {
        Session.Set(DemoElmeRoApi.DemoSession);
        var api = DispatchProxy.Create<ITrainingApi, Recorder>();
        ((Recorder)(object)api).Host = this;
        Service = new CourseService(api, new FeatureFlags(v2 ? ApiFlavor.V2 : ApiFlavor.Legacy), Session);
        Page = new TrainingPageFactory(Service, Loc, Confirm, Docs, Session).CreateCourses();
    }

    public object[] Last(string name) => Calls.Last(c => c.Name == name).Args;
    public int Count(string name) => Calls.Count(c => c.Name == name);

    public class Recorder : DispatchProxy
    {
        private readonly DemoTrainingApi _demo = new();
        internal TrainingHost Host = null!;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            Host.Calls.Add((method!.Name, (object[])(args ?? [])!));
            return Host.Override?.Invoke(method.Name, args ?? []) ?? method.Invoke(_demo, args);
        }
    }
}
