/*
 * Builds Avalonia controls in code, and each one binds to whatever DataContext it is given rather
 * than holding state of its own. The binding paths for the enterprise health button and the
 * partner data header are named from DashboardWorkspaceViewModel, so they resolve when the
 * DataContext exposes those properties. The health button gets its command through the element
 * named "Root", while its parameter binds to the DataContext itself, as the caption text does. The
 * methods share no fields, and each call returns a new control tree.
 */
using Jalsavo.App.ViewModels;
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
    private static class DashboardTemplates
    {
        public static Control BuildEnterpriseHealthButton()
        {
            // A 14 by 14 size with a corner radius of 7, half the side, draws the button as a
            // circle with a 2-pixel opaque white ring around the bound fill.
            var button = new Button
            {
                Width = 14,
                Height = 14,
                Padding = new Thickness(0, 0, 0, 0)
            };
            button.Bind(TemplatedControl.BackgroundProperty, new Binding(nameof(DashboardWorkspaceViewModel.EnterpriseHealthFill)));
            button.BorderBrush = new ImmutableSolidColorBrush(0xFFFFFFFFu);
            button.BorderThickness = new Thickness(2, 2, 2, 2);
            button.CornerRadius = new CornerRadius(7, 7, 7, 7);
            button.Bind(ToolTip.TipProperty, new Binding(nameof(DashboardWorkspaceViewModel.EnterpriseHealthTooltip)));
            // The command lives on the DataContext of the element named "Root", not on the
            // button's own DataContext, so the binding reaches it through ElementName plus a
            // "DataContext." prefix on the path.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(DashboardWorkspaceViewModel.NavigateToPartnerDataInsightsCommand))
            {
                ElementName = "Root"
            });
            // A Binding with no path passes the button's own DataContext as the command parameter,
            // so the command receives the object this button is bound to.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        public static Panel BuildSingleRowPanel()
        {
            var panel = new UniformGrid();
            // Template priority sets one row while still letting local values override it. The
            // column count then follows the number of children, so three children give three equal
            // cells.
            panel.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
            return panel;
        }

        public static Control BuildCaptionText()
        {
            var textBlock = new TextBlock();
            // A Binding with no path shows the DataContext itself as the text, so the DataContext
            // should be the caption or an object whose string form is the caption.
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            textBlock.Classes.Add("section-kicker");
            textBlock.FontSize = 10;
            textBlock.TextAlignment = TextAlignment.Center;
            textBlock.TextWrapping = TextWrapping.Wrap;
            return textBlock;
        }

        public static Control BuildPartnerDataHeader()
        {
            // Column 0 takes the width left over for the heading and summary, and column 1 sizes
            // to the net position text, with 8 pixels between them.
            var grid = new Grid();
            var columnDefinitions = new ColumnDefinitions();
            columnDefinitions.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
            columnDefinitions.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
            grid.ColumnDefinitions = columnDefinitions;
            grid.ColumnSpacing = 8;
            grid.Margin = new Thickness(0, 0, 0, 10);

            var stackPanel = new StackPanel();
            grid.Children.Add(stackPanel);

            var headingText = new TextBlock();
            stackPanel.Children.Add(headingText);
            headingText.Bind(TextBlock.TextProperty, new Binding(nameof(DashboardWorkspaceViewModel.PartnerDataHeading)));
            headingText.Classes.Add("section-kicker");

            var summaryText = new TextBlock();
            stackPanel.Children.Add(summaryText);
            summaryText.Bind(TextBlock.TextProperty, new Binding(nameof(DashboardWorkspaceViewModel.PartnerDataInsightSummary)));
            summaryText.Classes.Add("muted");
            summaryText.FontSize = 11;
            summaryText.TextWrapping = TextWrapping.Wrap;

            // This text is added to the grid directly and placed in column 1, so it sits to the
            // right of the heading stack, and its colour comes from the bound brush.
            var netPositionText = new TextBlock();
            grid.Children.Add(netPositionText);
            Grid.SetColumn(netPositionText, 1);
            netPositionText.Bind(TextBlock.TextProperty, new Binding(nameof(DashboardWorkspaceViewModel.PartnerNetPositionText)));
            netPositionText.Bind(TextBlock.ForegroundProperty, new Binding(nameof(DashboardWorkspaceViewModel.PartnerNetPositionBrush)));
            netPositionText.FontWeight = FontWeight.SemiBold;
            netPositionText.TextAlignment = TextAlignment.Right;
            netPositionText.TextWrapping = TextWrapping.Wrap;

            return grid;
        }
    }
}
