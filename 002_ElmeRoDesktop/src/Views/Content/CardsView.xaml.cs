/*
 * Code-behind for the cards view; the constructor loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace ElmeRo.Desktop.Views.Content;

public partial class CardsView : UserControl
{
    public CardsView() => InitializeComponent();
}
