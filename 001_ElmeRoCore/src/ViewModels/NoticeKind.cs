namespace ElmeRo.Core.ViewModels;

/// <summary>How a list screen's notice reads. Drives its colour.</summary>
public enum NoticeKind
{
    /// <summary>A hint notice.</summary>
    Info,

    /// <summary>A confirmation notice.</summary>
    Success,

    /// <summary>An error notice.</summary>
    Error,
}
