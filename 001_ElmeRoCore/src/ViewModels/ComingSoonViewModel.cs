using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Navigation;
using ElmeRo.Core.Platform;

namespace ElmeRo.Core.ViewModels;

/// <summary>Placeholder for a feature whose native port has not landed yet — it points the user at
/// the web app rather than silently doing nothing.</summary>
public sealed partial class ComingSoonViewModel : ViewModelBase
{
    private readonly IExternalLauncher _launcher;

    public ComingSoonViewModel(NavItem item, ILocalizer loc, IExternalLauncher launcher) : base(loc)
    {
        Item = item;
        _launcher = launcher;
    }

    public NavItem Item { get; }
    public string Title => Loc["Nav_" + Item.Key];
    /// <summary>
    /// A root WebPath of "/" is dropped so the address ends at the language segment. Example:
    /// language "de" with path "/" gives ".../de", and with path "/shop" gives ".../de/shop".
    /// </summary>
    public string WebUrl => $"https://app.gymportal.example/{Loc.Language}{(Item.WebPath == "/" ? "" : Item.WebPath)}";

    [RelayCommand]
    private void OpenWeb() => _launcher.Open(WebUrl);

    /// <summary>
    /// Title and WebUrl are computed, not stored, so both must be raised again when the language
    /// changes or the page keeps the old text and link.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(WebUrl));
    }
}
