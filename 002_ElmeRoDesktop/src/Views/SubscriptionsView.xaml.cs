/*
 * Code-behind for the subscriptions screen; it only defers loading a picker's player list until
 * its drop-down opens.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ElmeRo.Core.ViewModels.Billing;

namespace ElmeRo.Desktop.Views
{
    public partial class SubscriptionsView : UserControl
    {
        public SubscriptionsView() => InitializeComponent();

        // Lazy-load the player list when the picker drops open.
        private void OnPlayerDropDownOpened(object sender, EventArgs e)
        {
            // The task is discarded, so repeat openings call EnsureLoadedAsync again.
            if ((sender as FrameworkElement)?.DataContext is PlayerPickerViewModel vm)
                _ = vm.EnsureLoadedAsync();
        }
    }
}
