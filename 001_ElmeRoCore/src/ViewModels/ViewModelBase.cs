using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels;

/// <summary>
/// Foundation of every page ViewModel: holds the localizer and forwards its
/// <c>LanguageChanged</c> event to <see cref="OnLanguageChanged"/>.
/// </summary>
public abstract class ViewModelBase : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable
{
    protected ViewModelBase(ILocalizer loc)
    {
        Loc = loc;
        // Subscribing here ties the view-model's lifetime to the localizer's event; without the
        // matching unsubscribe in Dispose the localizer keeps this instance reachable.
        Loc.LanguageChanged += HandleLanguageChanged;
    }

    /// <inheritdoc cref="ILocalizer"/>
    public ILocalizer Loc { get; }

    /// <summary>
    /// Runs on every language switch; overrides rebuild any text they cached from Loc, since
    /// strings formatted earlier do not update themselves.
    /// </summary>
    protected virtual void OnLanguageChanged()
    {
    }

    private void HandleLanguageChanged(object? sender, EventArgs e) => OnLanguageChanged();

    /// <summary>
    /// Overrides must call this base method, or the LanguageChanged handler stays attached.
    /// </summary>
    public virtual void Dispose()
    {
        Loc.LanguageChanged -= HandleLanguageChanged;
        GC.SuppressFinalize(this);
    }
}
