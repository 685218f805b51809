/*
 * Builds two kinds of list rows in code, a status row and an entry row, each a Grid of bound
 * TextBlocks. The bindings name no source, so they read Title, Detail, Status, Label and Value
 * from whatever DataContext each row inherits. Both methods return a new control tree on every
 * call, and the two rows share the same title-over-detail stack layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
namespace Jalsavo.App.Views {
    public partial class ReferenceDetailWorkspaceView : UserControl {
        private static Control BuildStatusRow() {
            Grid row = new Grid();
            // The star column takes whatever width is left after the fixed 74-unit column, which
            // matches the pill's MaxWidth so the pill never outgrows its column.
            row.ColumnDefinitions = new ColumnDefinitions("*,74");
            row.ColumnSpacing = 10d;
            // The bottom margin spaces out rows that are stacked one above another.
            row.Margin = new Thickness(0d, 0d, 0d, 10d);

            StackPanel text = new StackPanel();
            // No column is set, so the stack stays in column 0, the star column.
            row.Children.Add(text);

            TextBlock title = new TextBlock();
            text.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontWeight = FontWeight.SemiBold;

            TextBlock detail = new TextBlock();
            text.Children.Add(detail);
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detail.Classes.Add("muted");
            detail.TextWrapping = TextWrapping.Wrap;

            Border pill = new Border();
            row.Children.Add(pill);
            Grid.SetColumn(pill, 1);
            pill.Classes.Add("status-pill");
            pill.HorizontalAlignment = HorizontalAlignment.Right;
            pill.VerticalAlignment = VerticalAlignment.Top;
            // A short status still gets a pill at least 56 wide, and a long one is capped at 74
            // and cut with an ellipsis instead of wrapping.
            pill.MinWidth = 56d;
            pill.MaxWidth = 74d;

            TextBlock status = new TextBlock();
            pill.Child = status;
            status.Bind(TextBlock.TextProperty, new Binding("Status"));
            status.FontSize = 10d;
            status.FontWeight = FontWeight.SemiBold;
            status.TextWrapping = TextWrapping.NoWrap;
            status.TextTrimming = TextTrimming.CharacterEllipsis;
            status.TextAlignment = TextAlignment.Center;

            return row;
        }
        private static Control BuildEntryRow() {
            Grid row = new Grid();
            // Fixed 120 and 100 columns keep labels and values aligned from row to row, while the
            // middle column stretches.
            row.ColumnDefinitions = new ColumnDefinitions("120,*,100");
            row.ColumnSpacing = 12d;
            row.Margin = new Thickness(0d, 0d, 0d, 10d);

            TextBlock label = new TextBlock();
            // With no column set, the label lands in column 0.
            row.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.Classes.Add("muted");

            StackPanel text = new StackPanel();
            row.Children.Add(text);
            Grid.SetColumn(text, 1);

            TextBlock title = new TextBlock();
            text.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontWeight = FontWeight.SemiBold;

            TextBlock detail = new TextBlock();
            text.Children.Add(detail);
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detail.Classes.Add("muted");
            detail.TextWrapping = TextWrapping.Wrap;

            TextBlock value = new TextBlock();
            row.Children.Add(value);
            Grid.SetColumn(value, 2);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            value.Classes.Add("muted");

            return row;
        }
    }
}
