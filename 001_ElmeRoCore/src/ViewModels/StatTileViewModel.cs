using CommunityToolkit.Mvvm.ComponentModel;

namespace ElmeRo.Core.ViewModels;

/// <summary>One tile of the dashboard grid. <see cref="Value"/> starts as <c>null</c>;
/// <see cref="Label"/> is the tile's caption.</summary>
public sealed partial class StatTileViewModel : ObservableObject
{
    public StatTileViewModel(string key, string labelKey, string icon, string accent)
    {
        Key = key;
        LabelKey = labelKey;
        Icon = icon;
        Accent = accent;
    }

    /// <summary>Key of the stat.</summary>
    public string Key { get; }

    /// <summary>Localization key of the tile caption.</summary>
    public string LabelKey { get; }

    /// <summary>Resource key of the tile icon.</summary>
    public string Icon { get; }

    /// <summary>Resource key of the tile accent brush.</summary>
    public string Accent { get; }

    [ObservableProperty]
    private string _label = "";

    /// <summary>
    /// Stays null until a value is assigned; a null value together with IsLoading lets the tile
    /// show a placeholder rather than an empty string.
    /// </summary>
    [ObservableProperty]
    private string? _value;

    /// <summary>
    /// Starts true, so a freshly built tile shows as loading until whoever fills Value clears it.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading = true;
}
