/*
 * Supplies an attached Members flag that, once set to true on a DataGrid, configures it in one
 * step. The grid becomes a read-only, single-selection list with column headers only, vertical
 * grid lines, automatic scroll bars, no border, a transparent background and row virtualization.
 * Setting the flag on any other element, or to false, does nothing, and clearing it does not undo
 * settings already applied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElmeRo.Desktop.Controls;

public static class TableSetup
{
    public static readonly DependencyProperty MembersProperty = DependencyProperty.RegisterAttached(
        "Members", typeof(bool), typeof(TableSetup),
        new PropertyMetadata(false, OnChanged));

    public static bool GetMembers(DependencyObject d) => (bool)d.GetValue(MembersProperty);
    public static void SetMembers(DependencyObject d, bool value) => d.SetValue(MembersProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid || e.NewValue is not true) return;

        grid.AutoGenerateColumns = false;
        grid.IsReadOnly = true;
        grid.HeadersVisibility = DataGridHeadersVisibility.Column;
        grid.SelectionMode = DataGridSelectionMode.Single;
        grid.CanUserAddRows = false;
        grid.CanUserDeleteRows = false;
        grid.CanUserReorderColumns = false;
        grid.CanUserResizeRows = false;
        grid.GridLinesVisibility = DataGridGridLinesVisibility.Vertical;

        // 52 is applied only when the grid has no local RowHeight yet, so a height set earlier in
        // markup or code is not overwritten.
        if (grid.ReadLocalValue(DataGrid.RowHeightProperty) == DependencyProperty.UnsetValue)
            grid.RowHeight = 52;

        grid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        grid.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        grid.BorderThickness = new Thickness(0);
        grid.Background = System.Windows.Media.Brushes.Transparent;
        grid.EnableRowVirtualization = true;
    }
}
