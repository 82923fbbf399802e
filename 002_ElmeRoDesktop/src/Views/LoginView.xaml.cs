using System.Windows;
using ElmeRo.Core.ViewModels;
using ElmeRo.Desktop.Controls;

namespace ElmeRo.Desktop.Views;

public partial class LoginView
{
    // Below this width the brand panel is hidden and the compact brand is shown.
    private const double CompactWidth = 900;

    public LoginView()
    {
        InitializeComponent();

        // Subscription follows the data context, so a swapped view model never keeps shaking this
        // view.
        DataContextChanged += OnDataContextChanged;

        // Detach on unload so the view model does not keep this view subscribed.
        Unloaded += (_, _) =>
        {
            if (DataContext is LoginViewModel vm)
            {
                vm.Failed -= OnFailed;
            }
        };

        Loaded += (_, _) =>
        {
            PhoneBox.Focus();

            // The animated hero replaces the static one only when motion is enabled.
            if (Motion.Enabled)
            {
                HeroStatic.Visibility = Visibility.Collapsed;
                HeroMark.Visibility = Visibility.Visible;
            }
        };
    }

    /// <summary>
    /// Unhook the old model before hooking the new one so no model holds two handlers.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is LoginViewModel oldVm)
        {
            oldVm.Failed -= OnFailed;
        }
        if (e.NewValue is LoginViewModel newVm)
        {
            newVm.Failed += OnFailed;
            // A reused view shows the new model's password, not the one typed for the old model.
            PasswordInput.Password = newVm.Password;
        }
    }

    /// <summary>A PasswordBox's password cannot be bound, so each change is handed to the view model here.</summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
        {
            vm.Password = PasswordInput.Password;
        }
    }

    private void OnFailed(object? sender, EventArgs e)
    {
        Motion.Shake(FormPanel);
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A width of exactly 900 counts as wide; 899 switches to the compact brand.
        bool compact = e.NewSize.Width < CompactWidth;
        BrandPanel.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        // A zero-width column gives its space to the form; hiding the panel alone would leave an
        // empty star column.
        BrandColumn.Width = compact
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        CompactBrand.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
    }
}
