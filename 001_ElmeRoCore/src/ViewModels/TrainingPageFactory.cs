using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Training;
using ElmeRo.Core.ViewModels.Training;

namespace ElmeRo.Core.ViewModels;

/// <summary>Wires the course pages to the training services — the presentation layer's equivalent
/// of <see cref="MembersServices"/> for the member pages.</summary>
public sealed class TrainingPageFactory
{
    /// <summary>
    /// CreateCourses builds a new page on every call, sharing one service, localizer, confirm
    /// dialog, document source and session.
    /// </summary>
    private CourseService _service;
    private ILocalizer _loc;
    private IConfirmService _confirm;
    private ICourseDocuments _documents;
    private ISessionContext _session;
    public TrainingPageFactory(CourseService service, ILocalizer loc, IConfirmService confirm,
        ICourseDocuments documents, ISessionContext session)
    {
        _service = service;
        _loc = loc;
        _confirm = confirm;
        _documents = documents;
        _session = session;
    }

    /// <summary>
    /// Each call returns an unloaded page, and the caller must start LoadAsync itself.
    /// </summary>
    public CoursesViewModel CreateCourses() => new(_service, _loc, _confirm, _documents, _session);
}
