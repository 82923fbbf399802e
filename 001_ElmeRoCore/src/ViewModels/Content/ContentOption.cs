using CommunityToolkit.Mvvm.ComponentModel;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>Value and label option for enumerated form selects; Label is re-translated on language changes.</summary>
public sealed partial class ContentOption : ObservableObject
{
    public ContentOption(string value, string labelKey)
    {
        Value = value;
        LabelKey = labelKey;
    }

    public string Value { get; }

    public string LabelKey { get; }

    [ObservableProperty]
    private string _label = "";

    [ObservableProperty]
    private bool _isSelected;
}
