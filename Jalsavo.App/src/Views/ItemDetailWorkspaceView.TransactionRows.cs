/*
 * Builds one transaction row in code: a bordered nine-column grid whose text cells bind to
 * properties of the row's transaction. A button in the third column shows the document number and
 * runs the enclosing view's open command. The transaction itself is the command parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class ItemDetailWorkspaceView : UserControl
{
    public ItemDetailWorkspaceView()
    {
        InitializeComponent();
    }

    private partial class ItemDetailViewBuilder
    {
        public static object BuildView(IServiceProvider serviceProvider)
        {
            var row = new Border
            {
                Padding = new Thickness(8, 8, 8, 8),
                Margin = new Thickness(0, 0, 0, 6)
            };
            row.Classes.Add("table-row");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("90,80,110,*,*,80,90,90,120"),
                ColumnSpacing = 8
            };
            row.Child = grid;

            // Each cell's column index must match a position in the nine definitions above, or
            // cells will overlap.
            grid.Children.Add(CreateTextCell(0, "Date", false));
            grid.Children.Add(CreateTextCell(1, "Type", false));

            var openButton = new Button();
            Grid.SetColumn(openButton, 2);
            openButton.Bind(ContentControl.ContentProperty, new Binding("DocumentNumber"));
            openButton.Classes.Add("secondary");
            // The row's DataContext is one transaction, so the command comes from the DataContext
            // of the enclosing ItemDetailWorkspaceView instead.
            openButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenTransactionCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemDetailWorkspaceView) }
            });
            // A binding with no path yields the row's DataContext, so the clicked transaction
            // object is passed to the command.
            openButton.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(openButton);

            grid.Children.Add(CreateTextCell(3, "Name", true));
            grid.Children.Add(CreateTextCell(4, "Memo", true));
            grid.Children.Add(CreateTextCell(5, "Quantity", false));
            grid.Children.Add(CreateTextCell(6, "Rate", false));
            grid.Children.Add(CreateTextCell(7, "Amount", false));
            grid.Children.Add(CreateTextCell(8, "Balance", false));

            return row;
        }

        private static TextBlock CreateTextCell(int column, string path, bool trimmed)
        {
            var cell = new TextBlock();
            Grid.SetColumn(cell, column);
            cell.Bind(TextBlock.TextProperty, new Binding(path));
            // Only the star-width Name and Memo cells pass true, since they can shrink below their
            // text width.
            if (trimmed)
            {
                cell.TextTrimming = TextTrimming.CharacterEllipsis;
            }

            return cell;
        }
    }
}
