namespace ElmeRo.Core.ViewModels;

using ElmeRo.Core.Navigation;

/// <summary>
/// Creates root ViewModels. Platform front-ends reference this seam to build their screens.
/// </summary>
public interface IScreenFactory
{
    /// <summary>Builds the splash screen.</summary>
    SplashViewModel CreateSplash();

    /// <summary>Builds the login screen wired to <paramref name="navigator"/>, with an optional notice key.</summary>
    LoginViewModel CreateLogin(INavigator navigator, string? noticeKey);

    /// <summary>Builds the main shell; <paramref name="offline"/> seeds its badge.</summary>
    ShellViewModel CreateShell(INavigator navigator, bool offline);

    /// <summary>Builds the gym picker wired to <paramref name="navigator"/>.</summary>
    GymPickerViewModel CreateGymPicker(INavigator navigator);
}
