/*
 * Builds one editable line-item row in code: a bordered six-column grid whose first cell shows the
 * line number and whose other cells are text boxes bound to the row's data, all made read-only
 * together by one shared flag.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace Jalsavo.App.Views;

public partial class DocumentDetailWorkspaceView : UserControl
{
    public DocumentDetailWorkspaceView()
    {
        InitializeComponent();
    }

    private static Control BuildLineRow()
    {
        var row = new Border();
        row.Classes.Add("table-row");

        // The first column is fixed at 44 pixels, and Description gets twice the width share of
        // each numeric column.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("44,2*,*,*,*,*"),
            ColumnSpacing = 10,
            MinHeight = 48
        };
        row.Child = grid;

        // With no column set, it stays in column 0.
        var number = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(number);
        number.Bind(TextBlock.TextProperty, new Binding("LineNumber"));

        AddLineCell(grid, 1, "Description");
        AddLineCell(grid, 2, "Quantity");
        AddLineCell(grid, 3, "UnitPrice");
        AddLineCell(grid, 4, "TaxAmount");
        AddLineCell(grid, 5, "LineTotal");

        return row;
    }

    private static void AddLineCell(Grid grid, int column, string path)
    {
        var cell = new TextBox();
        grid.Children.Add(cell);
        Grid.SetColumn(cell, column);
        cell.Bind(TextBox.TextProperty, new Binding(path));
        // Read-only state comes from the DataContext of the element named Root, not from the row's
        // own data.
        cell.Bind(TextBox.IsReadOnlyProperty, new Binding("DataContext.IsReadOnly") { ElementName = "Root" });
    }
}
