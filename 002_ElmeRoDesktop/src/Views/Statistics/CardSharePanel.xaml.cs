/*
 * Code-behind for a card-share statistics panel defined entirely in its XAML.
 */
using System.Windows.Controls;

namespace ElmeRo.Desktop.Views.Statistics;

public partial class CardSharePanel : UserControl
{
    public CardSharePanel() => InitializeComponent();
}
