namespace ElmeRo.Core.Finance;

/// <summary>Column sorting: <c>field</c> (v2 <c>order_by</c>) + direction.</summary>
public sealed record SortSpec(string Field, bool Descending)
{
    /// <summary>v2 <c>order_by</c> value: <c>field</c> ascending, <c>-field</c> descending.</summary>
    public string ToQuery() => (Descending ? "-" : "") + Field;

    /// <summary>Click on a sortable column head: same column toggles direction,
    /// a new column gets ascending.</summary>
    public static SortSpec Toggle(SortSpec? current, string field) =>
        current is { Field: var f } && f == field
            ? current with { Descending = !current.Descending }
            : new SortSpec(field, false);
}
