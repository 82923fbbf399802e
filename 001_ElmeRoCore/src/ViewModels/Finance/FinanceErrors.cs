using ElmeRo.Core.Api;
using ElmeRo.Core.Finance;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Finance;

/// <summary>
/// Where a failed request ends up. Load and write are deliberately different:
/// a failed load takes over the panel (<see cref="FinancePageViewModel.LoadError"/>,
/// retry affordance); a failed write stays in the form next to its fields.
/// </summary>
public static class FinanceErrors
{
    public static string ForLoad(Exception ex, ILocalizer loc)
    {
        var m = ApiErrors.Describe(ex, loc);
        // The server's text is added only for a non-empty message whose kind is not Unknown,
        // Unreachable or Timeout.
        if (ex is ApiException { ServerMessage: { Length: > 0 } srv } api
            && api.Kind is not ApiErrorKind.Unknown and not ApiErrorKind.Unreachable and not ApiErrorKind.Timeout)
            m += $" ({srv})";
        return loc.Format("Fin_LoadError", m);
    }

    /// <summary>
    /// A rejected or conflicting write shows the server's first message as-is
    /// next to the form; anything else gets the generic description.
    /// </summary>
    public static string ForWrite(Exception ex, ILocalizer loc) =>
        ex is ApiException { Kind: ApiErrorKind.Validation or ApiErrorKind.Conflict } api
            && !string.IsNullOrEmpty(api.FirstMessage)
            ? api.FirstMessage!
            : ApiErrors.Describe(ex, loc);

    /// <summary>First server message the named fields carry, or null.</summary>
    public static string? Field(Exception ex, params string[] fields)
    {
        if (ex is not ApiException api) return null;
        // Fields are tried in the order given; the first with at least one message wins, and any
        // later ones are ignored.
        foreach (var f in fields)
            if (api.FieldErrors.TryGetValue(f, out var msgs) && msgs.Length > 0) return msgs[0];
        return null;
    }

    /// <summary>
    /// A null error gives null, so bindings can show nothing without a separate check.
    /// </summary>
    public static string? Text(FieldError? e, ILocalizer loc) => e is null ? null : loc.Format(e.Key, e.Args);
}

/// <summary>
/// Per-column sort marks the list binds to next to each header. One place, so
/// every screen marks its own columns the same way.
/// </summary>
public sealed class SortMarks : System.ComponentModel.INotifyPropertyChanged
{
    private SortSpec? _sort;

    /// <summary>
    /// Only the sorted column gets an arrow, ↓ descending and ↑ ascending; every other column, and
    /// all of them before Set, gets an empty string.
    /// </summary>
    public string this[string field] => _sort is { Field: var f } && f == field
        ? (_sort.Descending ? "↓" : "↑")
        : "";

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    internal void Set(SortSpec sort)
    {
        _sort = sort;
        // "Item[]" tells bindings that every indexer value may have changed, so all headers
        // re-read their marks.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
    }
}
