/*
 * Builds a dashboard KPI card in code: a rounded border holding three stacked text lines on the
 * left and a circular icon badge on the right. Every text and colour comes from a binding, so one
 * card can show different KPIs depending on the DataContext it inherits. The constructor loads the
 * markup part of this partial view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace Jalsavo.App.Views;

public partial class DashboardWorkspaceView : UserControl
{
    public DashboardWorkspaceView()
    {
        // Runs before any card is built, so the markup-defined part of the view exists when
        // BuildKpiCard looks up resources.
        InitializeComponent();
    }

    /// <summary>
    /// Each call returns a new card that has no DataContext of its own. Value, Caption, Tone,
    /// Accent, Icon and IconForeground resolve against whatever context the card inherits once it
    /// is placed.
    /// </summary>
    private Control BuildKpiCard()
    {
        // The star column takes the text and the Auto column fits the badge. A 34 by 34 badge with
        // corner radius 17 (half of 34) draws as a circle.
        var card = new Border
        {
            Classes = { "data-card" },
            Margin = new Thickness(0, 0, 10.0, 0),
            MinHeight = 104,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 5,
                        Children =
                        {
                            new TextBlock
                            {
                                // The brush is read once at build time, not tracked like a dynamic
                                // resource. If the lookup finds nothing, the cast gives null
                                // instead of throwing.
                                [!TextBlock.TextProperty] = new Binding("Value"),
                                FontSize = 28,
                                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                                Foreground = this.FindResource("PrimaryTextBrush") as Avalonia.Media.IBrush
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Caption"),
                                FontWeight = Avalonia.Media.FontWeight.SemiBold
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Tone"),
                                Classes = { "muted" },
                                FontSize = 12,
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap
                            }
                        }
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 1,
                        Width = 34,
                        Height = 34,
                        CornerRadius = new Avalonia.CornerRadius(17),
                        [!Border.BackgroundProperty] = new Binding("Accent"),
                        Child = new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Icon"),
                            [!TextBlock.ForegroundProperty] = new Binding("IconForeground"),
                            FontSize = 18,
                            FontWeight = Avalonia.Media.FontWeight.SemiBold,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                        }
                    }
                }
            }
        };

        return card;
    }
}
