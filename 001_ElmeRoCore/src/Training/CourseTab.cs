namespace ElmeRo.Core.Training;

/// <summary>Which filter the course list is loaded with.</summary>
public enum CourseTab
{
    /// <summary>No filter; courses and templates together.</summary>
    All,

    /// <summary>Active courses only.</summary>
    Programs,

    /// <summary>Reusable templates only.</summary>
    Templates,

    /// <summary>Archived courses.</summary>
    Archived,
}
