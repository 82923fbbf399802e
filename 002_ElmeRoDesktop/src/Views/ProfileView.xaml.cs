using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ElmeRo.Core.ViewModels.Account;

namespace ElmeRo.Desktop.Views;

public partial class ProfileView : UserControl
{
    private ProfileViewModel? _vm;

    /// <summary>
    /// PasswordBox.Password is not bindable, so the code-behind carries the three password fields
    /// between the boxes and the view model; everything else is bound in the markup.
    /// </summary>
    public ProfileView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) => Attach(e.NewValue as ProfileViewModel);
        // Detaching on unload drops the view model's reference to this view.
        Unloaded += (_, _) => Attach(null);
    }

    private void Attach(ProfileViewModel? vm)
    {
        if (_vm != null) _vm.PropertyChanged -= OnViewModelChanged;
        _vm = vm;
        if (_vm != null) _vm.PropertyChanged += OnViewModelChanged;
        SyncBoxes();
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        if (sender == CurrentPasswordBox) _vm.CurrentPassword = CurrentPasswordBox.Password;
        else if (sender == NewPasswordBox) _vm.NewPassword = NewPasswordBox.Password;
        else if (sender == ConfirmPasswordBox) _vm.ConfirmPassword = ConfirmPasswordBox.Password;
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ProfileViewModel.CurrentPassword) or nameof(ProfileViewModel.NewPassword)
            or nameof(ProfileViewModel.ConfirmPassword))
            SyncBoxes();
    }

    /// <summary>
    /// Writes a field into its box only when they differ (the view model clears all three after a
    /// change), so typing never round-trips into the box.
    /// </summary>
    private void SyncBoxes()
    {
        if (_vm == null) return;
        if (CurrentPasswordBox.Password != _vm.CurrentPassword) CurrentPasswordBox.Password = _vm.CurrentPassword;
        if (NewPasswordBox.Password != _vm.NewPassword) NewPasswordBox.Password = _vm.NewPassword;
        if (ConfirmPasswordBox.Password != _vm.ConfirmPassword) ConfirmPasswordBox.Password = _vm.ConfirmPassword;
    }
}
