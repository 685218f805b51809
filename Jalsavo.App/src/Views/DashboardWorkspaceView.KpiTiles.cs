/*
 * Builds the dashboard's KPI strip in code: a five-column uniform grid and a tile factory whose
 * controls take every value from bindings on their DataContext. Each tile looks up its divider
 * brush and icon converter in application resources when it is built. The object set as
 * DataContext must expose the bound property names for the text, colours and icon to show.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Jalsavo.App.ViewModels;
using Jalsavo.App;
using static Jalsavo.App.Views.DashboardColumns;

namespace Jalsavo.App.Views;

/// <summary>
/// Dashboard workspace.
/// </summary>
public partial class DashboardWorkspaceView : UserControl
{
    /// <summary>
    /// Panel hosting the KPI tiles: five equal columns across the row.
    /// </summary>
    private static Control BuildKpiTiles()
    {
        // UniformGrid gives every cell the same size, so each child takes a fifth of the width,
        // and a sixth child would start a second row.
        var tiles = new UniformGrid { Columns = 5 };

        return tiles;
    }

    /// <summary>
    /// One KPI tile: a coloured circular icon over four centred lines of bound text.
    /// </summary>
    private static Control BuildKpiTile()
    {
        // Static local helper that makes a centred semi-bold line bound to the given property
        // path. It sets no font size, so the text inherits the surrounding size.
        static Control Value(string path)
        {
            var text = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextAlignment = TextAlignment.Center
            };
            text.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(path));
            return text;
        }

        // Each tile calls FindResource once, when it is built. If the resource is missing or there
        // is no current application, the `as` cast yields null and no divider is drawn. Under the
        // icon come four lines: Ltc, then Ytd with its colour bound to ValueBrush, then Mtd, then
        // Intervals in the muted style. The last two wrap inside the 14-pixel padding.
        return new Border
        {
            // Left divider on each tile; Padding clears the neighbouring divider.
            BorderThickness = new Thickness(1, 0, 0, 0),
            BorderBrush = Avalonia.Application.Current?.FindResource("BorderBrush") as IBrush,
            Padding = new Thickness(14, 0, 14, 0),
            MinHeight = 132,
            Child = new StackPanel
            {
                Spacing = 7,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    // Centred coloured circle holding the converter-driven icon image.
                    new Border
                    {
                        // A corner radius of half the 36-pixel size makes the square a circle. The
                        // 22-pixel image leaves a ring of the bound background on each side: (36 -
                        // 22) / 2 = 7. The converter cast throws if the resource exists but is not
                        // an IValueConverter.
                        Width = 36,
                        Height = 36,
                        CornerRadius = new CornerRadius(18),
                        [!Border.BackgroundProperty] = new Avalonia.Data.Binding("Background"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new Image
                        {
                            Width = 22,
                            Height = 22,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            [!Image.SourceProperty] = new Avalonia.Data.Binding("IconAssetPath")
                            {
                                Converter = (IValueConverter?)
                                    Avalonia.Application.Current?.FindResource("AssetImageConverter")
                            }
                        }
                    },
                    Value("Ltc"),
                    new TextBlock
                    {
                        FontWeight = FontWeight.SemiBold,
                        FontSize = 14,
                        TextAlignment = TextAlignment.Center,
                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Ytd"),
                        [!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding("ValueBrush")
                    },
                    new TextBlock
                    {
                        FontWeight = FontWeight.SemiBold,
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Mtd")
                    },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Intervals")
                    }
                }
            }
        };
    }
}
