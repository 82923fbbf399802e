using CommunityToolkit.Mvvm.ComponentModel;

namespace ElmeRo.Core.ViewModels;

/// <summary>Shell quick-action tile model. <see cref="Key"/> is the stable identity of the tile;
/// the caption resolves from <see cref="LabelKey"/>. <see cref="Target"/> is the screen the tile opens.</summary>
public sealed partial class QuickActionViewModel : ObservableObject
{
    public QuickActionViewModel(string key, string labelKey, string icon, string target)
    {
        Key = key;
        LabelKey = labelKey;
        Icon = icon;
        Target = target;
        // Starts empty; the caption is filled in from LabelKey by the owner of the tile.
        _label = "";
    }

    /// <summary>
    /// Tiles are matched by Key, which stays the same when the language and thus Label change.
    /// </summary>
    public string Key { get; }

    public string LabelKey { get; }

    /// <summary>Icon resource of the tile.</summary>
    public string Icon { get; }

    /// <summary>Screen this tile opens.</summary>
    public string Target { get; }

    /// <summary>Caption resolved from <see cref="LabelKey"/>.</summary>
    [ObservableProperty]
    private string _label;
}
