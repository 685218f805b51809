/*
 * Builds in code the dashboard card that shows a title and value header above a three-column body.
 * The body has a text summary on the left, a centre area holding a schedule chart, business-health
 * bars, an operational-issues table and a hint, and a metrics list on the right. Build_15 creates
 * each control, binds it by property path to the inherited data context, and returns the finished
 * Border. Repeated content comes from ItemsControls whose panels and item templates are produced
 * by the sibling Build_16 to Build_32 builders, each passed the same serviceProvider. Within this
 * method, which centre views show is decided only by bound visibility flags.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Jalsavo.App.ViewModels;

namespace Jalsavo.App.Views;

public partial class DashboardWorkspaceView : UserControl
{
    private partial class XamlClosure_7
    {
        /// <summary>
        /// Every Binding here has no explicit source, so it resolves against the DataContext the
        /// returned card inherits from its host. Dotted paths such as "ScheduleElement.ChartWidth"
        /// walk through a nested object on that context. The serviceProvider is captured by the
        /// template lambdas below and forwarded to each nested builder whenever a panel or item
        /// control is created.
        /// </summary>
        public static object Build_15(System.IServiceProvider serviceProvider)
        {
            // The bottom margin of 14 spaces this card from whatever is stacked beneath it; the
            // "data-card" class lets shared styles supply the card's look.
            var card = new Border { Margin = new Thickness(0, 0, 0, 14) };
            card.Classes.Add("data-card");

            // Two Auto rows: row 0 holds the header and row 1 the body (placed by Grid.SetRow
            // below); Auto lets the card grow to its content height.
            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                RowSpacing = 14
            };
            card.Child = layout;

            // Header
            var header = new StackPanel { Spacing = 4 };
            layout.Children.Add(header);

            var title = new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold };
            // Title and value take their colour from the bound ForegroundBrush, so the data
            // context can recolour the header, while the headline below follows the theme resource
            // instead.
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Bind(TextBlock.ForegroundProperty, new Binding("ForegroundBrush"));
            header.Children.Add(title);

            var value = new TextBlock();
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            value.Bind(TextBlock.ForegroundProperty, new Binding("ForegroundBrush"));
            value.FontWeight = FontWeight.SemiBold;
            header.Children.Add(value);

            // Body
            var body = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("220,*,230"),
                ColumnSpacing = 18
            };
            // The body's columns are a fixed 220 for the summary, star width for the centre and a
            // fixed 230 for metrics, so only the centre stretches when the card is resized.
            Grid.SetRow(body, 1);
            layout.Children.Add(body);

            var summary = new StackPanel { Spacing = 10 };
            body.Children.Add(summary);

            var sectionLabel = new TextBlock();
            sectionLabel.Bind(TextBlock.TextProperty, new Binding("SectionLabel"));
            sectionLabel.Classes.Add("section-kicker");
            summary.Children.Add(sectionLabel);

            var headline = new TextBlock { FontSize = 23, FontWeight = FontWeight.SemiBold };
            headline.Bind(TextBlock.TextProperty, new Binding("Headline"));
            // A DynamicResourceExtension is looked up from the resource tree and re-applied when
            // that resource changes, so the headline follows theme switches without rebinding.
            headline.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextBrush"));
            headline.TextWrapping = TextWrapping.Wrap;
            summary.Children.Add(headline);

            var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Classes.Add("muted");
            summary.Children.Add(description);

            // Centre column
            var centre = new Grid();
            Grid.SetColumn(centre, 1);
            body.Children.Add(centre);

            var schedule = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                RowSpacing = 8
            };
            schedule.Bind(Visual.IsVisibleProperty, new Binding("IsPolicyWindowVisible"));
            centre.Children.Add(schedule);

            var scheduleHeader = new StackPanel { Spacing = 2 };
            schedule.Children.Add(scheduleHeader);

            var policyTitle = new TextBlock { FontWeight = FontWeight.SemiBold };
            policyTitle.Bind(TextBlock.TextProperty, new Binding("ScheduleElement.PolicyTitle"));
            scheduleHeader.Children.Add(policyTitle);

            var subtitle = new TextBlock();
            subtitle.Bind(TextBlock.TextProperty, new Binding("ScheduleElement.SubtitleDisplay"));
            subtitle.Classes.Add("muted");
            subtitle.FontSize = 11;
            subtitle.TextWrapping = TextWrapping.Wrap;
            scheduleHeader.Children.Add(subtitle);

            // Column 0 (52 wide) holds the slot markers spanning both rows; column 1 row 0 holds
            // the line chart and bar chart on top of each other, and column 1 row 1 holds the y
            // markers beneath them.
            var chart = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("52,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = 8,
                RowSpacing = 4
            };
            Grid.SetRow(chart, 1);
            schedule.Children.Add(chart);

            var slotMarkers = new ItemsControl();
            Grid.SetRowSpan(slotMarkers, 2);
            slotMarkers.Bind(ItemsControl.ItemsSourceProperty, new Binding("ScheduleElement.SlotMarkers"));
            // FuncTemplate calls its factory whenever the ItemsControl needs a panel, so each
            // control gets its own panel instance rather than sharing one.
            slotMarkers.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_16(serviceProvider));
            // FuncDataTemplate<object> accepts any item type, and both lambda arguments are
            // ignored: the built control gets its item through the DataContext of its container.
            slotMarkers.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)Build_17(serviceProvider));
            chart.Children.Add(slotMarkers);

            // Line chart
            var lineCanvas = new Canvas();
            Grid.SetColumn(lineCanvas, 1);
            lineCanvas.Bind(Layoutable.WidthProperty, new Binding("ScheduleElement.ChartWidth"));
            lineCanvas.Bind(Layoutable.HeightProperty, new Binding("ScheduleElement.ChartHeight"));
            lineCanvas.Bind(Visual.IsVisibleProperty, new Binding("ScheduleElement.IsLineChartVisible"));
            chart.Children.Add(lineCanvas);

            var lineGridlines = new ItemsControl();
            lineGridlines.Bind(Layoutable.WidthProperty, new Binding("ScheduleElement.ChartWidth"));
            lineGridlines.Bind(Layoutable.HeightProperty, new Binding("ScheduleElement.ChartHeight"));
            lineGridlines.Bind(ItemsControl.ItemsSourceProperty, new Binding("ScheduleElement.ChartGridlines"));
            lineGridlines.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_18(serviceProvider));
            lineGridlines.ItemTemplate = new FuncDataTemplate<DashboardChartGridlineViewModel>((_, _) => (Control)Build_19(serviceProvider));
            lineCanvas.Children.Add(lineGridlines);

            var lineSeries = new ItemsControl();
            lineSeries.Bind(Layoutable.WidthProperty, new Binding("ScheduleElement.ChartWidth"));
            lineSeries.Bind(Layoutable.HeightProperty, new Binding("ScheduleElement.ChartHeight"));
            lineSeries.Bind(ItemsControl.ItemsSourceProperty, new Binding("ScheduleElement.ChartLineSeries"));
            lineSeries.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_20(serviceProvider));
            lineSeries.ItemTemplate = new FuncDataTemplate<DashboardLineSeriesViewModel>((_, _) => (Control)Build_21(serviceProvider));
            lineCanvas.Children.Add(lineSeries);

            var points = new ItemsControl();
            points.Bind(Layoutable.WidthProperty, new Binding("ScheduleElement.ChartWidth"));
            points.Bind(Layoutable.HeightProperty, new Binding("ScheduleElement.ChartHeight"));
            points.Bind(ItemsControl.ItemsSourceProperty, new Binding("ScheduleElement.ChartPoints"));
            points.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_22(serviceProvider));
            // Items are wrapped in ContentPresenter containers, and those containers are the
            // direct children of the items panel, so Canvas.Left and Canvas.Top are set there from
            // each point's X and Y. A Binding used as a setter value evaluates against the
            // container's DataContext, which is the point item.
            var pointStyle = new Style(selector => selector.OfType<ContentPresenter>());
            pointStyle.Setters.Add(new Setter(Canvas.LeftProperty, new Binding("X")));
            pointStyle.Setters.Add(new Setter(Canvas.TopProperty, new Binding("Y")));
            points.Styles.Add(pointStyle);
            // A typed FuncDataTemplate only matches items of DashboardChartPointViewModel.
            points.ItemTemplate = new FuncDataTemplate<DashboardChartPointViewModel>((_, _) => (Control)Build_23(serviceProvider));
            lineCanvas.Children.Add(points);

            // Bar chart
            var barChart = new Grid();
            Grid.SetColumn(barChart, 1);
            barChart.Bind(Layoutable.WidthProperty, new Binding("ScheduleElement.ChartWidth"));
            barChart.Bind(Layoutable.HeightProperty, new Binding("ScheduleElement.ChartHeight"));
            barChart.Bind(Visual.IsVisibleProperty, new Binding("ScheduleElement.IsBarChartVisible"));
            chart.Children.Add(barChart);

            var barCanvas = new Canvas();
            barCanvas.Bind(Layoutable.WidthProperty, new Binding("ScheduleElement.ChartWidth"));
            barCanvas.Bind(Layoutable.HeightProperty, new Binding("ScheduleElement.ChartHeight"));
            barChart.Children.Add(barCanvas);

            var barGridlines = new ItemsControl();
            barGridlines.Bind(Layoutable.WidthProperty, new Binding("ScheduleElement.ChartWidth"));
            barGridlines.Bind(Layoutable.HeightProperty, new Binding("ScheduleElement.ChartHeight"));
            // The same ChartGridlines collection also feeds the line chart's gridlines; each
            // ItemsControl builds its own controls from it, so both charts show matching
            // gridlines.
            barGridlines.Bind(ItemsControl.ItemsSourceProperty, new Binding("ScheduleElement.ChartGridlines"));
            barGridlines.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_24(serviceProvider));
            barGridlines.ItemTemplate = new FuncDataTemplate<DashboardChartGridlineViewModel>((_, _) => (Control)Build_25(serviceProvider));
            barCanvas.Children.Add(barGridlines);

            var bars = new ItemsControl();
            bars.Bind(Layoutable.WidthProperty, new Binding("ScheduleElement.ChartWidth"));
            bars.Bind(Layoutable.HeightProperty, new Binding("ScheduleElement.ChartHeight"));
            bars.Bind(ItemsControl.ItemsSourceProperty, new Binding("ScheduleElement.ChartBars"));
            bars.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_26(serviceProvider));
            bars.ItemTemplate = new FuncDataTemplate<DashboardChartBarViewModel>((_, _) => (Control)Build_27(serviceProvider));
            barChart.Children.Add(bars);

            // The y markers sit in row 1 under the plot, in the same column as the charts, so
            // their horizontal positions line up with the chart width.
            var yMarkers = new ItemsControl();
            Grid.SetRow(yMarkers, 1);
            Grid.SetColumn(yMarkers, 1);
            yMarkers.Bind(ItemsControl.ItemsSourceProperty, new Binding("ScheduleElement.YMarkers"));
            yMarkers.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_28(serviceProvider));
            yMarkers.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)Build_29(serviceProvider));
            chart.Children.Add(yMarkers);

            // Business health
            var healthBars = new ItemsControl();
            // Unlike the chart bindings, the health bars, issues and metrics bind to properties on
            // the root data context, not under ScheduleElement.
            healthBars.Bind(ItemsControl.ItemsSourceProperty, new Binding("BusinessHealthBars"));
            healthBars.Bind(Visual.IsVisibleProperty, new Binding("IsBusinessHealthChartVisible"));
            healthBars.ItemTemplate = new FuncDataTemplate<DashboardBusinessHealthBarViewModel>((_, _) => (Control)Build_30(serviceProvider));
            centre.Children.Add(healthBars);

            var issues = new Grid();
            issues.Bind(Visual.IsVisibleProperty, new Binding("IsBusinessHealthVisible"));
            issues.RowDefinitions = new RowDefinitions("Auto,*");
            issues.RowSpacing = 6;
            centre.Children.Add(issues);

            // The header columns (star, 80, 100, 110) set the widths that each queue row's
            // template needs to match for Count, Amount and Action to line up under their
            // headings.
            var issuesHeader = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,80,100,110"),
                ColumnSpacing = 10
            };
            issues.Children.Add(issuesHeader);

            // The title has no Grid.SetColumn call, so it lands in column 0, the star column, and
            // takes whatever width the three fixed columns leave.
            var issuesTitle = new TextBlock
            {
                Text = "Operational Issues Requiring Attention",
                FontWeight = FontWeight.SemiBold
            };
            issuesHeader.Children.Add(issuesTitle);

            var countHeader = new TextBlock { Text = "Count" };
            Grid.SetColumn(countHeader, 1);
            countHeader.Classes.Add("section-kicker");
            countHeader.TextAlignment = TextAlignment.Right;
            issuesHeader.Children.Add(countHeader);

            var amountHeader = new TextBlock { Text = "Amount" };
            Grid.SetColumn(amountHeader, 2);
            amountHeader.Classes.Add("section-kicker");
            amountHeader.TextAlignment = TextAlignment.Right;
            issuesHeader.Children.Add(amountHeader);

            var actionHeader = new TextBlock { Text = "Action" };
            Grid.SetColumn(actionHeader, 3);
            actionHeader.Classes.Add("section-kicker");
            actionHeader.TextAlignment = TextAlignment.Right;
            issuesHeader.Children.Add(actionHeader);

            // Row 1 is star-sized, so the queue takes the remaining height of the issues grid
            // below the Auto-sized header.
            var queue = new ItemsControl();
            Grid.SetRow(queue, 1);
            queue.Bind(ItemsControl.ItemsSourceProperty, new Binding("PrimaryQueue"));
            queue.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Both the container alignment and its content alignment are stretched so each row
            // template spans the full width, keeping its columns aligned with the header.
            var queueStyle = new Style(selector => selector.OfType<ContentPresenter>());
            queueStyle.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            queueStyle.Setters.Add(new Setter(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            queue.Styles.Add(queueStyle);
            queue.ItemTemplate = new FuncDataTemplate<DashboardBusinessHealthQueueItemViewModel>((_, _) => (Control)Build_31(serviceProvider));
            issues.Children.Add(queue);

            // Hint
            var hint = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFF6F8F7u)
            };
            hint.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush"));
            hint.BorderThickness = new Thickness(1);
            hint.CornerRadius = new CornerRadius(6);
            hint.Padding = new Thickness(10);
            // Visibility comes from IsHintVisible on the root context, while the text comes from
            // ScheduleElement.HintText.
            hint.Bind(Visual.IsVisibleProperty, new Binding("IsHintVisible"));
            centre.Children.Add(hint);

            var hintText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            hintText.Bind(TextBlock.TextProperty, new Binding("ScheduleElement.HintText"));
            hintText.Classes.Add("muted");
            hint.Child = hintText;

            // Metrics column
            var metrics = new ItemsControl();
            Grid.SetColumn(metrics, 2);
            metrics.Bind(ItemsControl.ItemsSourceProperty, new Binding("SummaryMetrics"));
            metrics.ItemTemplate = new FuncDataTemplate<DashboardBusinessHealthMetricViewModel>((_, _) => (Control)Build_32(serviceProvider));
            body.Children.Add(metrics);

            // The card is not attached to any parent here; the caller places it in the visual
            // tree, and its bindings resolve once it inherits a DataContext.
            return card;
        }
    }
}
