using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels;

/// <summary>Splash view-model: no properties of its own — just the base's <see cref="ViewModelBase.Loc"/>.</summary>
public sealed class SplashViewModel : ViewModelBase
{
    /// <summary>
    /// Still subscribes to LanguageChanged through the base, so the owner must dispose it.
    /// </summary>
    public SplashViewModel(ILocalizer loc) : base(loc) { }
}
