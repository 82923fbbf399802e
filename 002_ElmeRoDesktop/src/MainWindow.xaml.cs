/*
 * Hosts the main view model as the window's data context and lets the current shell page stop the
 * window from closing.
 */
using System.ComponentModel;
using System.Windows;
using ElmeRo.Core.Navigation;
using ElmeRo.Core.ViewModels;
using Wpf.Ui.Controls;

namespace ElmeRo.Desktop;

public partial class MainWindow : FluentWindow
{
    private readonly MainViewModel _viewModel;

    public MainWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing is cancelled only when the shell's current page is an ILeaveGuard whose
        // ConfirmLeave returns false; any other screen or page closes freely.
        if (_viewModel.CurrentScreen is ShellViewModel { CurrentPage: ILeaveGuard guard } && !guard.ConfirmLeave())
        {
            e.Cancel = true;
        }
        base.OnClosing(e);
    }

    public FrameworkElement Root => RootGrid;
}
