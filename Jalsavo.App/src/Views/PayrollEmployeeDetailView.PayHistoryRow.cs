/*
 * Builds one row of a pay history table in code rather than XAML: a styled border around a
 * nine-column grid whose text cells bind by property name to the row's data context. The plain,
 * amount and muted cells all come from one base factory that binds the text and sets the column;
 * the other two then add bold right alignment or a "muted" style class.
 */
using Jalsavo.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Jalsavo.Contracts;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace Jalsavo.App.Views;

public partial class PayrollEmployeeDetailView : UserControl
{
    /// <summary>
    /// Columns 0 to 8 line up with the nine star widths; a binding path missing on the data context
    /// leaves that cell blank.
    /// </summary>
    private static Control BuildPayHistoryRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.15*,0.95*,0.75*,0.8*,0.8*,0.8*,0.9*,0.95*,0.8*"),
            ColumnSpacing = 10
        };

        grid.Children.Add(CreateRowCell("PeriodText", 0));
        grid.Children.Add(CreateRowCell("PayDateText", 1));

        // The status text sits inside a "status-pill" border, so the column goes on the border,
        // the grid's direct child.
        var statusText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("StatusText"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var statusPill = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = statusText
        };
        statusPill.Classes.Add("status-pill");
        Grid.SetColumn(statusPill, 2);
        grid.Children.Add(statusPill);

        grid.Children.Add(CreateAmountCell("GrossText", 3));
        grid.Children.Add(CreateAmountCell("TaxText", 4));
        grid.Children.Add(CreateAmountCell("DeductionsText", 5));
        grid.Children.Add(CreateAmountCell("NetText", 6));
        grid.Children.Add(CreateMutedCell("ReferenceText", 7));
        grid.Children.Add(CreateMutedCell("NotesText", 8));

        // Only vertical padding is added, so the row's columns keep their horizontal alignment
        // with each other.
        var row = new Border
        {
            Padding = new Thickness(0, 9, 0, 9),
            Child = grid
        };
        row.Classes.Add("table-row");
        return row;
    }

    private static TextBlock CreateRowCell(string path, int column)
    {
        var text = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(path),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(text, column);
        return text;
    }

    /// <summary>
    /// Right alignment keeps the four money columns lined up on their last digits.
    /// </summary>
    private static TextBlock CreateAmountCell(string path, int column)
    {
        var text = CreateRowCell(path, column);
        text.FontWeight = FontWeight.SemiBold;
        text.TextAlignment = TextAlignment.Right;
        return text;
    }

    private static TextBlock CreateMutedCell(string path, int column)
    {
        var text = CreateRowCell(path, column);
        text.Classes.Add("muted");
        return text;
    }
}
