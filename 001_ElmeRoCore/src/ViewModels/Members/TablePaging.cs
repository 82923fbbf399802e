using ElmeRo.Core.Localization;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.ViewModels.Members;

/// <summary>Page-size choices offered by tables across ElmeRo.</summary>
public static class TablePaging
{
    /// <summary>
    /// Each entry is a rows-per-page value; the list starts on index 1, so 25 rows.
    /// </summary>
    public static IReadOnlyList<int> Sizes { get; } = [10, 25, 50, 100];
}
