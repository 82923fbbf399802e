/*
 * Holds one filter segment's fixed key and label key, plus a displayed label and selection flag
 * that notify bindings when changed.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ElmeRo.Core.ViewModels.Members;

/// <summary>One segment of the membership filter.</summary>
public sealed partial class SegmentViewModel : ObservableObject
{
    public SegmentViewModel(string key, string labelKey)
    {
        Key = key;
        LabelKey = labelKey;
        // Starts empty; nothing here derives it from LabelKey.
        _label = "";
    }

    public string Key { get; }

    public string LabelKey { get; }

    /// <summary>
    /// The toolkit generates a public notifying property, Label, from this field.
    /// </summary>
    [ObservableProperty]
    private string _label;

    [ObservableProperty]
    private bool _isSelected;
}
