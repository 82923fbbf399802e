/*
 * Code-behind for the sets and reps view; the constructor loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace ElmeRo.Desktop.Views.Content;

public partial class SetsRepsView : UserControl
{
    public SetsRepsView() => InitializeComponent();
}
