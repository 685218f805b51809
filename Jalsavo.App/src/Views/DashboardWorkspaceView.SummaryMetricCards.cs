/*
 * Builds the look of one summary metric card and the six-column grid that lays the cards out.
 * Build_32 returns a clickable card whose text binds to the item's Title, Value and Detail, and
 * Build_33 returns the panel that holds those cards.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Jalsavo.App.Views;

public partial class DashboardWorkspaceView : UserControl
{
    private partial class XamlClosure_7
    {
        public static object Build_32(IServiceProvider e)
        {
            // The background is white with zero alpha, so the card looks flat while its whole area
            // still takes clicks; zero padding and stretched content let the border fill the
            // button.
            var button = new Button
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // The command comes from the element named Root, not the card's data context, while
            // the empty binding passes the card item itself as the parameter, so the command knows
            // which card was chosen.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectCardCommand") { ElementName = "Root" });
            button.Bind(Button.CommandParameterProperty, new Binding());

            var border = new Border();
            button.Content = border;
            // The brush follows the BorderBrush resource and updates when it changes; with
            // bottom-only thickness it draws a divider under each card.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush"));
            border.BorderThickness = new Thickness(0, 0, 0, 1);
            border.Padding = new Thickness(0, 0, 0, 10);
            border.Margin = new Thickness(0, 0, 0, 10);

            var stack = new StackPanel { Spacing = 4 };
            border.Child = stack;

            var titleText = new TextBlock();
            stack.Children.Add(titleText);
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.Classes.Add("section-kicker");
            titleText.TextWrapping = TextWrapping.Wrap;

            var valueText = new TextBlock();
            stack.Children.Add(valueText);
            valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
            valueText.FontSize = 18;
            valueText.FontWeight = FontWeight.SemiBold;
            // Value and detail colours come from the item, so each card can tint its own figures.
            valueText.Bind(TextBlock.ForegroundProperty, new Binding("ValueBrush"));
            valueText.TextWrapping = TextWrapping.Wrap;

            var detailText = new TextBlock();
            stack.Children.Add(detailText);
            detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detailText.Bind(TextBlock.ForegroundProperty, new Binding("DetailBrush"));
            detailText.FontSize = 11;
            detailText.TextWrapping = TextWrapping.Wrap;

            return button;
        }

        public static object Build_33(IServiceProvider e)
        {
            var grid = new UniformGrid();
            // Set at template priority, so a Columns value set directly on the panel overrides the
            // six.
            grid.SetValue(UniformGrid.ColumnsProperty, 6, BindingPriority.Template);
            return grid;
        }
    }
}
