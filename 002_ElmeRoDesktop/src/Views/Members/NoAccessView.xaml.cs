/*
 * Code-behind for a no-access user control defined entirely in its XAML.
 */
using System.Windows.Controls;

namespace ElmeRo.Desktop.Views.Members;

public partial class NoAccessView : UserControl
{
    public NoAccessView() => InitializeComponent();
}
