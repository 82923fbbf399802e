/*
 * Code-behind for a notice-bar user control whose content lives in its XAML.
 */
using System.Windows.Controls;

namespace ElmeRo.Desktop.Views.Members;

public partial class NoticeBar : UserControl
{
    public NoticeBar() => InitializeComponent();
}
