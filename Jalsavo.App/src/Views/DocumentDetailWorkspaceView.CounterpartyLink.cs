/*
 * Forwards clicks on the counterparty link to the view model's open request, loads the view's
 * markup on construction, and builds a summary row in code. The row is a bordered four-column grid
 * whose text blocks bind to the data context they inherit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Diagnostics;

namespace Jalsavo.App.Views
{
    public partial class DocumentDetailWorkspaceView : UserControl
    {
        private void OnCounterpartyLinkClick(object? sender, RoutedEventArgs e)
        {
            Debug.WriteLine("[DocumentDetail] OnCounterpartyLinkClick hit");
            // The callback runs only when the DataContext is a DetailWorkspaceChromeViewModel, and
            // the null-conditional call does nothing when no handler is assigned.
            if (DataContext is ViewModels.DetailWorkspaceChromeViewModel vm)
            {
                vm.OpenLinkedCounterpartyRequested?.Invoke();
            }
            else
            {
                Debug.WriteLine("[DocumentDetail] OnCounterpartyLinkClick DataContext is not DetailWorkspaceChromeViewModel");
            }
            // The event is marked handled on both branches, so the click stops routing to ancestor
            // controls even when nothing was opened.
            e.Handled = true;
        }

        public DocumentDetailWorkspaceView()
        {
            Debug.WriteLine("[DocumentDetail] Constructor started");
            InitializeComponent();
            Debug.WriteLine("[DocumentDetail] InitializeComponent finished");
        }

        private Control BuildSummaryRow()
        {
            // The `as IBrush` cast gives null when the resource is not a brush.
            var border = new Border
            {
                BorderBrush = this.FindResource("BorderBrush") as IBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(16, 12, 16, 12)
            };

            // The star column takes whatever width the fixed columns leave. For example, a 700px
            // row minus 32px of padding leaves 668px, and 668 − 350 (fixed columns) − 36 (three
            // 12px gaps) gives 282px for the description.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(120, GridUnitType.Pixel))
                },
                ColumnSpacing = 12
            };
            border.Child = grid;

            var description = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                Foreground = this.FindResource("PrimaryTextBrush") as IBrush,
                TextWrapping = TextWrapping.Wrap
            };
            // These bindings name no source, so they resolve against the inherited DataContext.
            // Each row item needs Description, Amount, Date and Status properties.
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            grid.Children.Add(description);

            var amount = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextAlignment = TextAlignment.Right
            };
            Grid.SetColumn(amount, 1);
            amount.Bind(TextBlock.TextProperty, new Binding("Amount"));
            grid.Children.Add(amount);

            var date = new TextBlock
            {
                TextAlignment = TextAlignment.Right
            };
            Grid.SetColumn(date, 2);
            date.Bind(TextBlock.TextProperty, new Binding("Date"));
            grid.Children.Add(date);

            var status = new TextBlock
            {
                TextAlignment = TextAlignment.Right
            };
            Grid.SetColumn(status, 3);
            status.Bind(TextBlock.TextProperty, new Binding("Status"));
            grid.Children.Add(status);

            // The border is returned as the row's root element, with the grid as its child.
            return border;
        }
    }
}
