/*
 * Builds two pieces of the reference detail view in code: a header row and a metric card. Neither
 * takes arguments; both bind by property name to whatever DataContext they inherit, so text and
 * metrics appear only once that context exposes Title, Description, Status and Metrics. The metric
 * card renders each metric item by calling BuildMetricRow through a data template.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Jalsavo.App.ViewModels;

namespace Jalsavo.App.Views
{
    public partial class ReferenceDetailWorkspaceView : UserControl
    {
        private Control BuildReferenceHeader()
        {
            // The star column takes the remaining width, and the fixed 74 px column matches the
            // pill's MaxWidth, so a long description wraps rather than pushing the pill aside.
            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(74, GridUnitType.Pixel)
                },
                ColumnSpacing = 10,
                Margin = new Thickness(0, 0, 0, 10)
            };

            var textPanel = new StackPanel();

            var titleText = new TextBlock();
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.FontWeight = FontWeight.SemiBold;
            textPanel.Children.Add(titleText);

            var descriptionText = new TextBlock();
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
            descriptionText.Classes.Add("muted");
            descriptionText.TextWrapping = TextWrapping.Wrap;
            textPanel.Children.Add(descriptionText);

            headerGrid.Children.Add(textPanel);

            var statusPill = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                MinWidth = 56,
                MaxWidth = 74
            };
            // Without this the pill would sit in column 0 on top of the text panel.
            Grid.SetColumn(statusPill, 1);
            statusPill.Classes.Add("status-pill");

            var statusText = new TextBlock();
            statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
            statusText.FontSize = 10;
            statusText.FontWeight = FontWeight.SemiBold;
            statusText.TextWrapping = TextWrapping.NoWrap;
            // A status wider than 74 px is cut with an ellipsis instead of wrapping, keeping the
            // pill one line tall.
            statusText.TextTrimming = TextTrimming.CharacterEllipsis;
            statusText.TextAlignment = TextAlignment.Center;
            statusPill.Child = statusText;

            headerGrid.Children.Add(statusPill);

            return headerGrid;
        }

        private Control BuildMetricSection()
        {
            var card = new Border
            {
                Padding = new Thickness(14, 14, 14, 14),
                Margin = new Thickness(0, 0, 0, 12)
            };
            card.Classes.Add("data-card");

            var content = new StackPanel { Spacing = 10 };
            card.Child = content;

            var titleText = new TextBlock();
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.FontWeight = FontWeight.SemiBold;
            // Looks in this control's resource scope first, then the application's; the brush is
            // set only if found and an IBrush, otherwise the styled default stays.
            if ((this.TryFindResource("PrimaryTextBrush", out var primaryTextBrush)
                 || (Application.Current != null && Application.Current.TryFindResource("PrimaryTextBrush", out primaryTextBrush)))
                && primaryTextBrush is IBrush brush)
            {
                titleText.Foreground = brush;
            }
            content.Children.Add(titleText);

            var metricsList = new ItemsControl();
            metricsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Metrics"));
            // Both template arguments are ignored; each row is built fresh and inherits its
            // DetailMetricViewModel item as DataContext.
            metricsList.ItemTemplate = new FuncDataTemplate<DetailMetricViewModel>((_, _) => BuildMetricRow());
            content.Children.Add(metricsList);

            return card;
        }
    }
}
