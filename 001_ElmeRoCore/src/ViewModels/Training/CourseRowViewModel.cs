using ElmeRo.Core.Localization;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

/// <summary>
/// One row of the course list. Its texts are built once with the current language, so the list
/// rebuilds its rows on a language change.
/// </summary>
public sealed class CourseRowViewModel
{
    public CourseRowViewModel(Course course, bool isV2, ILocalizer loc)
    {
        Course = course;
        Title = string.IsNullOrWhiteSpace(course.Title) ? loc["Tr_builder_untitled"] : course.Title;
        // Only v2 courses carry a status, so a legacy row is never archived.
        IsArchived = isV2 && course.IsArchived;
        // The section (day) count, when the server sent one.
        SectionsText = course.DaysCount is { } days ? TrainingText.Plural(loc, "Tr_builder_daysCount", days) : null;
    }

    public Course Course { get; }

    public string Title { get; }

    public bool IsArchived { get; }

    /// <summary>"N Days", or null when the count is unknown.</summary>
    public string? SectionsText { get; }
}
