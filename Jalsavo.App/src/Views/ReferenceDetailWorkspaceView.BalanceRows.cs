/*
 * Builds one balance row for the reference detail view in code rather than markup: a grid whose
 * cells are text blocks bound by property name, so each row shows whatever object becomes its data
 * context. The same column widths on every call keep stacked rows aligned.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class ReferenceDetailWorkspaceView : UserControl
{
    /// <summary>
    /// Returns a fresh grid on every call, since one control cannot sit in two parents; bindings
    /// stay empty until a data context arrives.
    /// </summary>
    private static Grid BuildReferenceRow()
    {
        Grid grid = new()
        {
            ColumnSpacing = 10.0,
            Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
        };
        // One star column takes the width left after the fixed ones: 130+110+110+120 = 470 pixels
        // plus four 10-pixel gaps, 510 in all.
        ColumnDefinitions columns = new() { Capacity = 5 };
        columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        columns.Add(new ColumnDefinition(new GridLength(130, GridUnitType.Pixel)));
        columns.Add(new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)));
        columns.Add(new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)));
        columns.Add(new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)));
        grid.ColumnDefinitions = columns;

        // With no column set, the panel falls in column 0.
        StackPanel headerPanel = new();
        grid.Children.Add(headerPanel);

        TextBlock heading = new() { FontWeight = FontWeight.SemiBold };
        heading.Bind(TextBlock.TextProperty, new Binding("RightText"));
        headerPanel.Children.Add(heading);

        TextBlock title = new();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Classes.Add("muted");
        headerPanel.Children.Add(title);

        TextBlock leftText = new();
        Grid.SetColumn(leftText, 1);
        leftText.Bind(TextBlock.TextProperty, new Binding("LeftText"));
        leftText.Classes.Add("muted");
        grid.Children.Add(leftText);

        TextBlock balance = new()
        {
            TextAlignment = TextAlignment.Right,
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(balance, 2);
        balance.Bind(TextBlock.TextProperty, new Binding("BalanceText"));
        grid.Children.Add(balance);

        // Right alignment lines up digits across rows in both amount columns.
        TextBlock unpostedBalance = new()
        {
            TextAlignment = TextAlignment.Right,
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(unpostedBalance, 3);
        unpostedBalance.Bind(TextBlock.TextProperty, new Binding("UnpostedBalanceText"));
        grid.Children.Add(unpostedBalance);

        TextBlock nextDocument = new();
        Grid.SetColumn(nextDocument, 4);
        nextDocument.Bind(TextBlock.TextProperty, new Binding("NextDocumentText"));
        nextDocument.Classes.Add("muted");
        grid.Children.Add(nextDocument);

        return grid;
    }
}
