/*
 * Builds a table-style row for one reference line, with four columns of text blocks bound to
 * Title, Subtitle, Category, DateText and AmountText on whatever data context the row receives.
 * The constructor loads the view's XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class ReferenceDetailWorkspaceView : UserControl
{
    public ReferenceDetailWorkspaceView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Each call creates a new grid with its own children, and the bindings resolve only once a
    /// data context reaches the row.
    /// </summary>
    internal static Control BuildReferenceLineRow()
    {
        // The star column takes whatever width remains after 330 fixed pixels and three 10-pixel
        // gaps. With 600 pixels available, it gets 600 - 330 - 30 = 240.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(100, GridUnitType.Pixel),
                new ColumnDefinition(120, GridUnitType.Pixel),
                new ColumnDefinition(110, GridUnitType.Pixel)
            },
            ColumnSpacing = 10,
            Margin = new Thickness(0, 0, 0, 8)
        };

        // The heading panel sets no column, so it stays in column 0 and stacks the title above the
        // subtitle.
        var heading = new StackPanel();
        row.Children.Add(heading);

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        heading.Children.Add(title);

        var subtitle = new TextBlock();
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Classes.Add("muted");
        heading.Children.Add(subtitle);

        var category = new TextBlock();
        Grid.SetColumn(category, 1);
        category.Bind(TextBlock.TextProperty, new Binding("Category"));
        category.Classes.Add("muted");
        row.Children.Add(category);

        var date = new TextBlock();
        Grid.SetColumn(date, 2);
        date.Bind(TextBlock.TextProperty, new Binding("DateText"));
        date.Classes.Add("muted");
        row.Children.Add(date);

        var amount = new TextBlock
        {
            TextAlignment = TextAlignment.Right,
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(amount, 3);
        amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        row.Children.Add(amount);

        return row;
    }
}
