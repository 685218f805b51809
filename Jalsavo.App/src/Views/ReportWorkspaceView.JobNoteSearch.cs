/*
 * Builds a report workspace view that hands a nested search view model to its job-note search
 * panel and can construct bordered, nine-column report rows in code. Each row cell binds by name
 * to whatever data context the row ends up with, so the row's layout and its data stay separate.
 * Colours come from either per-row bound brushes or resources looked up once while the row is
 * built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Jalsavo.App.ViewModels;

namespace Jalsavo.App.Views
{
    public partial class ReportWorkspaceView : UserControl
    {
        public ReportWorkspaceView()
        {
            InitializeComponent();
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            // The "as" cast yields null for any other DataContext type, which clears the panel's
            // context instead of throwing.
            var vm = DataContext as ReportWorkspaceViewModel;
            JobNoteSearchPanel.DataContext = vm?.JobNoteSearch;
        }

        private Border BuildReportRow()
        {
            var row = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(12, 10, 12, 10)
            };
            // Only the top edge is drawn, so stacked rows show a single separator line between
            // them.
            ApplyResource(row, Border.BorderBrushProperty, "BorderBrush");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("95,90,120,120,100,130,110,110,130"),
                ColumnSpacing = 10
            };
            row.Child = grid;

            grid.Children.Add(CreateCell(0, "DateText"));
            grid.Children.Add(CreateCell(1, "Reference"));

            var name = CreateCell(2, "Name");
            name.FontWeight = FontWeight.SemiBold;
            grid.Children.Add(name);

            grid.Children.Add(CreateCell(3, "Account"));

            var status = CreateCell(4, "Status");
            // Status colour is bound per row from StatusBrush, unlike the fixed resource colours
            // on Received and Paid.
            status.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
            grid.Children.Add(status);

            var total = CreateCell(5, "Total");
            total.TextAlignment = TextAlignment.Right;
            grid.Children.Add(total);

            var received = CreateCell(6, "Received");
            received.TextAlignment = TextAlignment.Right;
            ApplyResource(received, TextBlock.ForegroundProperty, "SuccessBrush");
            grid.Children.Add(received);

            var paid = CreateCell(7, "Paid");
            paid.TextAlignment = TextAlignment.Right;
            ApplyResource(paid, TextBlock.ForegroundProperty, "SuccessBrush");
            grid.Children.Add(paid);

            var balance = CreateCell(8, "Balance");
            balance.TextAlignment = TextAlignment.Right;
            balance.FontWeight = FontWeight.SemiBold;
            balance.Bind(TextBlock.ForegroundProperty, new Binding("BalanceBrush"));
            grid.Children.Add(balance);

            return row;
        }

        private static TextBlock CreateCell(int column, string path)
        {
            var cell = new TextBlock();
            Grid.SetColumn(cell, column);
            // The path is resolved against the DataContext the cell inherits from the row.
            cell.Bind(TextBlock.TextProperty, new Binding(path));
            return cell;
        }

        private void ApplyResource(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            // The value is copied once at call time, so a missing key leaves the property's
            // default and later resource changes are not picked up.
            if (this.TryFindResource(key, out var value))
            {
                target.SetValue(property, value);
            }
        }
    }
}
