/*
 * Code-behind for a list-state user control whose layout comes wholly from its XAML.
 */
using System.Windows.Controls;

namespace ElmeRo.Desktop.Views.Members;

public partial class ListState : UserControl
{
    public ListState() => InitializeComponent();
}
