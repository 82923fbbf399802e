/*
 * Code-behind for the statistics screen: it follows whichever StatisticsViewModel is the current
 * data context, builds an export drop-down on demand, and prints PrintArea when that view model
 * raises PrintRequested. Attach keeps at most one PrintRequested subscription, swapping it on each
 * DataContext change and dropping it on unload. The menu items only bind the view model's commands
 * and parameters, so the export work itself runs in the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ElmeRo.Core.ViewModels.Statistics;
using ElmeRo.Desktop.Services;
using Wpf.Ui.Controls;

namespace ElmeRo.Desktop.Views.Statistics
{
    public partial class StatisticsView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The view model currently subscribed to, or null when detached.
        /// </summary>
        private StatisticsViewModel? _vm;

        public StatisticsView()
        {
            InitializeComponent();
            // A data context that isn't a StatisticsViewModel arrives as null, which simply
            // detaches.
            DataContextChanged += (_, e) => Attach(e.NewValue as StatisticsViewModel);
            // Detaching on unload stops the view model's event from holding a reference to this
            // view.
            Unloaded += (_, _) => Attach(null);
        }

        private void Attach(StatisticsViewModel? vm)
        {
            // Unsubscribing first means attaching the same view model twice still leaves one
            // handler, so one print per request.
            if (_vm != null) _vm.PrintRequested -= OnPrint;
            _vm = vm;
            if (_vm != null) _vm.PrintRequested += OnPrint;
        }

        // "Export" button → drop-down menu under the button.
        private void OnExportClick(object sender, RoutedEventArgs e)
        {
            // With no view model there are no commands to bind, so no menu opens.
            if (_vm == null) return;
            var loc = _vm.Loc; // localized item labels
            // Copying the view's FlowDirection lets the menu mirror along with right-to-left
            // layouts.
            var menu = new ContextMenu
            {
                PlacementTarget = ExportButton,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                FlowDirection = FlowDirection
            };
            // Disabled caption item; each section after it passes its Value to ExportCsvCommand.
            menu.Items.Add(new MenuItem { Header = loc["Stats_ExportCsv"], IsEnabled = false }); // CSV: choose section
            foreach (var c in _vm.ExportSections)
                menu.Items.Add(new MenuItem
                {
                    Header = c.Label,
                    Icon = new SymbolIcon { Symbol = SymbolRegular.DocumentTable24 },
                    Command = _vm.ExportCsvCommand,
                    CommandParameter = c.Value
                });
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem
            {
                Header = loc["Stats_Print"],
                Icon = new SymbolIcon { Symbol = SymbolRegular.Print24 },
                Command = _vm.PrintCommand
            });
            // The PDF entry appears only when the view model reports PDF export as available.
            if (_vm.CanExportPdf)
                menu.Items.Add(new MenuItem
                {
                    Header = loc["Stats_ExportPdf"],
                    Icon = new SymbolIcon { Symbol = SymbolRegular.DocumentPdf24 },
                    Command = _vm.ExportPdfCommand
                });
            menu.IsOpen = true;
        }

        private async void OnPrint(object? sender, EventArgs e)
        {
            // Toolbar and RefreshButton stay collapsed during printing; finally restores them even
            // if printing throws.
            UIElement[] hidden = { Toolbar, RefreshButton };
            foreach (var h in hidden) h.Visibility = Visibility.Collapsed;
            // Title falls back to "Statistics" when no view model is attached or the lookup
            // returns null.
            try { await VisualPrinter.PrintAsync(PrintArea, _vm?.Loc["Nav_statistics"] ?? "Statistics"); }
            finally { foreach (var h in hidden) h.Visibility = Visibility.Visible; }
        }
    }
}
