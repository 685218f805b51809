/*
 * Builds a two-column grid row with a bold label beside a wrapping value, both bound by name to
 * the Label and Value properties of the row's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class DocumentDetailWorkspaceView : UserControl
{
    private static Control BuildDetailRow()
    {
        // The fixed 220-pixel first column keeps labels aligned across rows, and the star column
        // gives the value the remaining width.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(220, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            ColumnSpacing = 12,
            Margin = new Thickness(0, 0, 0, 10)
        };

        var label = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        row.Children.Add(label);

        var value = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        // Without this, the value stays in column 0 and overlaps the label.
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Classes.Add("muted");
        row.Children.Add(value);

        return row;
    }
}
