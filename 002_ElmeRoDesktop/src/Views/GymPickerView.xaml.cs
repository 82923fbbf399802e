/*
 * Focuses the search box once loaded, and turns a double-click on a gym into the picker's enter
 * command.
 */
using System.Windows.Input;
using ElmeRo.Core.ViewModels;

namespace ElmeRo.Desktop.Views;

public partial class GymPickerView
{
    public GymPickerView()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            SearchBox.Focus();
        };
    }

    private void OnGymDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Does nothing unless a gym is selected and the command can execute.
        if (DataContext is GymPickerViewModel vm &&
            vm.Selected is not null &&
            vm.EnterCommand.CanExecute(null))
        {
            vm.EnterCommand.Execute(null);
        }
    }
}
