namespace ElmeRo.Core.Training;

/// <summary>The legacy create/update body of a course (<c>POST course</c>, <c>PUT course/{id}</c>).</summary>
public sealed class LegacyCourseBody
{
    public string Title { get; set; } = "";
    public int PlayerId { get; set; }
    public string? Details { get; set; }
    public string? Weight { get; set; }
    public string Price { get; set; } = "0";
}

/// <summary>The v2 create/update body of a course; a template has no player.</summary>
public sealed class V2CourseBody
{
    public string Title { get; set; } = "";
    public int? PlayerId { get; set; }
    public bool IsTemplate { get; set; }
    public string? Details { get; set; }
    public string? Weight { get; set; }
    public long Price { get; set; }
    public string? StartsOn { get; set; }
    public string? EndsOn { get; set; }
    public string? Notes { get; set; }
}

/// <summary>The filters of the v2 course list; null filters are not sent.</summary>
public sealed record V2CourseQuery(int Page, int PerPage, string? Search, bool? IsTemplate, string? Status);
