/*
 * Builds in code the visuals for one dashboard list row and the panel that holds dashboard tiles.
 * Each row is a flat button: its text and icon bind to the row's own item, while its command is
 * looked up on the view named "Root", so a click hands that item to OpenItemCommand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Jalsavo.App.ViewModels;
using System.Text.Json;

namespace Jalsavo.App.Views;

public partial class DashboardWorkspaceView : UserControl
{

    /// <summary>
    /// ReportOnly defaults to false, so callers may omit it.
    /// </summary>
    private sealed record QuickAction(string Title, string Description, string Destination, string Icon, bool EditorOnly, bool OperationsOnly, bool ReportOnly = false);

    private Control BuildDashboardRow()
    {
        // Alpha byte 00 makes the fill fully transparent, so only the one-pixel bottom border
        // shows as a row separator.
        var button = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderBrush = this.FindResource("BorderBrush") as IBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(0, 0, 0, 0),
            Padding = new Thickness(0, 8, 0, 8),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // The row's DataContext is the item, so the command has to be found on the Root element's
        // DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenItemCommand") { ElementName = "Root" });
        // An empty binding passes the whole item as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // A fixed 28-wide column for the 20-pixel icon, the text column takes the remaining width,
        // and the value column sizes to its content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("28,*,Auto"),
            ColumnSpacing = 10
        };
        button.Content = grid;

        var icon = new Image { Width = 20, Height = 20 };
        // If the converter resource is missing, `as` yields null and the raw Icon value is bound.
        icon.Bind(Image.SourceProperty, new Binding("Icon")
        {
            Converter = this.FindResource("AssetImageConverter") as IValueConverter
        });
        grid.Children.Add(icon);

        var texts = new StackPanel { Spacing = 2 };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var description = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Classes.Add("muted");
        texts.Children.Add(description);

        var value = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(value, 2);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Bind(TextBlock.ForegroundProperty, new Binding("ValueBrush"));
        grid.Children.Add(value);

        return button;
    }

    private static Panel BuildDashboardTilesPanel()
    {
        var panel = new UniformGrid();
        // Template priority lets a style or local value override the four columns.
        panel.SetValue(UniformGrid.ColumnsProperty, 4, BindingPriority.Template);
        return panel;
    }
}
