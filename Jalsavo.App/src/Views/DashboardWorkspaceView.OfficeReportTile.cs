/*
 * Builds, in code, a clickable report tile for one item and binds its visuals to that item.
 * Accent, Icon, Label, Value and Detail are read from the item set as the tile's data context. The
 * command is read from the data context of the element named "Root", and the item itself is passed
 * as the command parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
namespace Jalsavo.App.Views;
public partial class DashboardWorkspaceView : UserControl
{
    private Button BuildOfficeReportTile()
    {
        // The zero-alpha background, zero border and zero padding strip the button's own chrome so
        // the card fills it. ElementName "Root" reaches past the item to the view's command. The
        // empty Binding passes the whole current data context, the item, as the parameter.
        var button = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0, 0, 0, 0),
            Padding = new Thickness(0, 0, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            [!Button.CommandProperty] = new Binding("DataContext.OpenOfficeReportCommand")
            {
                ElementName = "Root",
            },
            [!Button.CommandParameterProperty] = new Binding(),
        };

        // The right and bottom margins of 10 leave space between neighbouring tiles. The grid
        // gives the icon a fixed 28-pixel column and the text the remaining width.
        button.Content = new Border
        {
            Classes = { "data-card" },
            MinHeight = 92,
            Margin = new Thickness(0, 0, 10, 10),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("28,*"),
                ColumnSpacing = 8,
                Children =
                {
                    new Border
                    {
                        // The 24×24 rounded badge takes its colour from Accent, with a centred
                        // 16×16 icon. If FindResource finds nothing or not an IValueConverter, the
                        // `as` cast yields null and Icon binds without conversion.
                        Width = 24,
                        Height = 24,
                        CornerRadius = new CornerRadius(6, 6, 6, 6),
                        [!Border.BackgroundProperty] = new Binding("Accent"),
                        Child = new Image
                        {
                            Width = 16,
                            Height = 16,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            [!Image.SourceProperty] = new Binding("Icon")
                            {
                                Converter = this.FindResource("AssetImageConverter") as IValueConverter,
                            },
                        },
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Spacing = 3,
                        Children =
                        {
                            new TextBlock
                            {
                                // The label, the value drawn in AccentDark, and the muted detail
                                // are stacked, and each wraps rather than clipping in narrow
                                // tiles.
                                FontWeight = FontWeight.SemiBold,
                                FontSize = 11,
                                TextWrapping = TextWrapping.Wrap,
                                [!TextBlock.TextProperty] = new Binding("Label"),
                            },
                            new TextBlock
                            {
                                FontSize = 15,
                                FontWeight = FontWeight.SemiBold,
                                [!TextBlock.ForegroundProperty] = new Binding("AccentDark"),
                                TextWrapping = TextWrapping.Wrap,
                                [!TextBlock.TextProperty] = new Binding("Value"),
                            },
                            new TextBlock
                            {
                                Classes = { "muted" },
                                FontSize = 12,
                                TextWrapping = TextWrapping.Wrap,
                                [!TextBlock.TextProperty] = new Binding("Detail"),
                            },
                        },
                    },
                },
            },
        };

        return button;
    }
}
