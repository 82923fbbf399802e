/*
 * Code-behind that only loads this user control's markup.
 */
using System.Windows.Controls;

namespace ElmeRo.Desktop.Views;

public partial class LedgerView : UserControl
{
    public LedgerView()
    {
        InitializeComponent();
    }
}
