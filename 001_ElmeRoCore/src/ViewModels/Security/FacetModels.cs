/*
 * Immutable records for option, info and facet rows, plus a chip whose Label and IsActive raise
 * change notifications through generated properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ElmeRo.Core.ViewModels.Security;

public sealed record OptionItem(string Value, string Label)
{
    /// <summary>
    /// Controls that show items by their string form display the Label, not the Value.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record InfoRow(string Label, string Value, bool IsLtr = false);

/// <summary>Toggleable filter chip with a label.</summary>
public sealed partial class ChipViewModel : ObservableObject
{
    public ChipViewModel(string key, string label)
    {
        Key = key;
        // Setting the backing field directly raises no change notification during construction.
        _label = label;
    }

    public string Key { get; }

    [ObservableProperty]
    private string _label;

    [ObservableProperty]
    private bool _isActive;
}

/// <summary>Facet row: value, label, count, accent color.</summary>
public sealed record FacetItem(string Value, string Label, int Count,
    string Accent = "Accent.Gray");
