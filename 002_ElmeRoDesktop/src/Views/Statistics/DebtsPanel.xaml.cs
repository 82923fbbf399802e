/*
 * Code-behind for a debts statistics panel whose layout comes from its XAML.
 */
using System.Windows.Controls;

namespace ElmeRo.Desktop.Views.Statistics;

public partial class DebtsPanel : UserControl
{
    public DebtsPanel() => InitializeComponent();
}
