/*
 * Builds, in code, the row controls for the dashboard's activity and figure lists, plus a wrapping
 * panel to lay items out. Every text, brush and command is bound by path against the row's
 * DataContext. Each item object must therefore expose the named properties: TimeLabel,
 * StatusBrush, Title and Detail for activities, and Caption, Detail, ValueText and ValueBrush for
 * figures. Figure rows are buttons whose command comes from the element named Root rather than
 * from the item, with the item itself as the parameter.
 */
using Jalsavo.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class DashboardWorkspaceView : UserControl
{
    private static Control BuildActivityItem()
    {
        // The fixed 72-pixel time column and 14-pixel dot column keep titles aligned across rows,
        // while the star column takes the remaining width and lets long text wrap.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("72,14,*,Auto"),
            ColumnSpacing = 8.0,
            Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
        };

        var timeText = new TextBlock { FontSize = 11.0 };
        timeText.Bind(TextBlock.TextProperty, new Binding("TimeLabel"));
        timeText.Classes.Add("muted");
        grid.Children.Add(timeText);

        var statusDot = new Ellipse { Width = 8.0, Height = 8.0 };
        Grid.SetColumn(statusDot, 1);
        statusDot.Bind(Shape.FillProperty, new Binding("StatusBrush"));
        statusDot.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(statusDot);

        var textStack = new StackPanel();
        Grid.SetColumn(textStack, 2);
        grid.Children.Add(textStack);

        var titleText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12.0,
            TextWrapping = TextWrapping.Wrap
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        textStack.Children.Add(titleText);

        var detailText = new TextBlock
        {
            FontSize = 11.0,
            TextWrapping = TextWrapping.Wrap
        };
        detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detailText.Classes.Add("muted");
        textStack.Children.Add(detailText);

        return grid;
    }

    private static Control BuildFigureItem()
    {
        // A transparent, borderless, unpadded button makes the whole row clickable without looking
        // like a button, and stretching its content lets the grid span the full width so the value
        // sits at the right edge.
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0.0),
            Padding = new Thickness(0.0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // The row's DataContext is the item, so the command is read from the DataContext of the
        // element named Root, which is found through the name scope.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenFigureCommand") { ElementName = "Root" });
        // A binding with no path passes the item itself to the command.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8.0,
            Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
        };
        button.Content = grid;

        var textStack = new StackPanel();
        grid.Children.Add(textStack);

        var captionText = new TextBlock();
        captionText.Bind(TextBlock.TextProperty, new Binding("Caption"));
        captionText.Classes.Add("section-kicker");
        textStack.Children.Add(captionText);

        var detailText = new TextBlock
        {
            FontSize = 11.0,
            TextWrapping = TextWrapping.Wrap
        };
        detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detailText.Classes.Add("muted");
        textStack.Children.Add(detailText);

        var valueText = new TextBlock();
        Grid.SetColumn(valueText, 1);
        valueText.Bind(TextBlock.TextProperty, new Binding("ValueText"));
        valueText.Bind(TextBlock.ForegroundProperty, new Binding("ValueBrush"));
        valueText.FontWeight = FontWeight.SemiBold;
        valueText.TextAlignment = TextAlignment.Right;
        grid.Children.Add(valueText);

        return button;
    }

    /// <summary>
    /// Lets items flow onto a new line when the available width runs out.
    /// </summary>
    private static Panel BuildWrapItemsPanel()
    {
        return new WrapPanel();
    }
}
