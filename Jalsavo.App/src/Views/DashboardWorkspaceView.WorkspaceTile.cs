/*
 * Builds in code a clickable tile for one workspace item: a transparent button holding a
 * three-column grid with an accent badge and icon, a title and eyebrow text stack, and a trailing
 * glyph. Each visual part binds to the item's own properties. The button's command comes from the
 * element named "Root" in this view's name scope, so a click passes the item to
 * SelectWorkspaceCommand.
 */
using System;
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
    internal Control BuildWorkspaceTile()
    {
        // A zero-alpha background with no border or padding leaves only the grid visible.
        var button = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Left
        };

        // The name scope lets the ElementName binding find "Root". It is held weakly, and if the
        // view has no scope the binding gets none.
        var rootScope = NameScope.GetNameScope(this);
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectWorkspaceCommand")
        {
            ElementName = "Root",
            NameScope = rootScope is null ? null : new WeakReference<INameScope?>(rootScope)
        });
        // An empty binding path binds to the data context itself, so the command parameter is the
        // tile's item.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // The first column is fixed at 34 to fit the 28-wide badge, the second takes the remaining
        // width, and the third sizes to the glyph.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("34,*,Auto"),
            ColumnSpacing = 10,
            Margin = new Thickness(0, 0, 0, 10)
        };
        button.Content = grid;

        var badge = new Border
        {
            CornerRadius = new CornerRadius(6),
            Width = 28,
            Height = 28
        };
        badge.Bind(Border.BackgroundProperty, new Binding("Accent"));
        grid.Children.Add(badge);

        var icon = new Image
        {
            Width = 18,
            Height = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // If the converter resource is missing or is not an IValueConverter, the cast yields null
        // and the binding runs without a converter.
        icon.Bind(Image.SourceProperty, new Binding("Tile")
        {
            Converter = this.FindResource("AssetImageConverter") as IValueConverter
        });
        badge.Child = icon;

        var textStack = new StackPanel { Spacing = 2 };
        Grid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        textStack.Children.Add(title);

        var eyebrow = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        eyebrow.Classes.Add("muted");
        eyebrow.Bind(TextBlock.TextProperty, new Binding("Eyebrow"));
        textStack.Children.Add(eyebrow);

        var glyph = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(glyph, 2);
        glyph.Bind(TextBlock.TextProperty, new Binding("Glyph"));
        // The same Accent value colors both the badge background and the glyph text.
        glyph.Bind(TextBlock.ForegroundProperty, new Binding("Accent"));
        grid.Children.Add(glyph);

        return button;
    }
}
