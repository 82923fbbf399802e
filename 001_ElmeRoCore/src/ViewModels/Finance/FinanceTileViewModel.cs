using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Finance;

/// One number at the top of a finance screen. Carries its own loading flag so a slow summary
/// greys out just the tiles waiting on it and not the entries list beside them.
public sealed partial class FinanceTileViewModel : ObservableObject
{
    /// <summary>
    /// Key, icon and accent are fixed for the tile's lifetime. Only the label, value, hint and
    /// flags change.
    /// </summary>
    public FinanceTileViewModel(string key, string icon, string accent)
    {
        Key = key;
        Icon = icon;
        Accent = accent;
    }

    public string Key { get; }
    public string Icon { get; }
    public string Accent { get; }
    public bool HasHint => !string.IsNullOrEmpty(Hint);

    [ObservableProperty] public partial string Label { get; set; } = "";
    [ObservableProperty] public partial string? Value { get; set; }
    /// <summary>
    /// Changing Hint also raises HasHint, so hint visibility follows it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasHint))] public partial string? Hint { get; set; }
    [ObservableProperty] public partial bool IsNegative { get; set; }
    /// <summary>
    /// Starts true so a tile shows as loading until its first totals arrive.
    /// </summary>
    [ObservableProperty] public partial bool IsLoading { get; set; } = true;
}
