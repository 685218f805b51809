/*
 * Builds the dashboard's templates in code for the recent-items list and the chart, creating a
 * fresh control for each item and binding it to that item's properties. Each recent item becomes a
 * full-width transparent button. The button runs a command taken from the element named "Root" and
 * passes the item as its parameter. The chart gets a three-row uniform grid for axis labels and
 * canvases for grid lines, series and overlay. Its grid-line and series items are paths drawing a
 * bound Geometry.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Jalsavo.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace Jalsavo.App.Views;

public partial class DashboardWorkspaceView : UserControl
{
    /// <summary>
    /// This builds a new template object on every read. It is an instance member because the button
    /// builder looks up a resource through this view.
    /// </summary>
    private IDataTemplate RecentItemTemplate => new FuncDataTemplate<object>((_, _) => BuildRecentItemButton());

    /// <summary>
    /// Fixing Rows at 3 gives each axis label an equal third of the panel's height.
    /// </summary>
    private static readonly FuncTemplate<Panel?> AxisLabelsPanel = new(() => new UniformGrid { Rows = 3 });

    private static readonly IDataTemplate AxisLabelTemplate = new FuncDataTemplate<object>((_, _) => BuildAxisLabel());

    /// <summary>
    /// A Canvas places children by coordinates, so each bound geometry must carry its own position.
    /// </summary>
    private static readonly FuncTemplate<Panel?> GridLinesPanel = new(() => new Canvas());

    private static readonly IDataTemplate GridLineTemplate = new FuncDataTemplate<object>((_, _) => BuildGridLinePath());

    private static readonly FuncTemplate<Panel?> SeriesPanel = new(() => new Canvas());

    private static readonly IDataTemplate SeriesTemplate = new FuncDataTemplate<object>((_, _) => BuildSeriesPath());

    private static readonly FuncTemplate<Panel?> OverlayPanel = new(() => new Canvas());

    private Button BuildRecentItemButton()
    {
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // The button's DataContext is the item itself, so the command is reached through the
        // element named "Root" and read from its data context instead.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenItemCommand") { ElementName = "Root" });
        // An empty binding passes the whole item as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // The 110 and 80 pixel columns and four 10-pixel gaps take 230 pixels first. The star
        // columns split the rest as 2 : 1.3 : 2, so at 700 wide that is about 177, 115 and 177.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,110,1.3*,2*,80"),
            ColumnSpacing = 10,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 30
        };
        button.Content = grid;

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        // The title sets no column, so it stays in column 0.
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        grid.Children.Add(title);

        var amount = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(amount, 1);
        amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        amount.Bind(TextBlock.ForegroundProperty, new Binding("AmountBrush"));
        grid.Children.Add(amount);

        var category = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(category, 2);
        category.Bind(TextBlock.TextProperty, new Binding("Category"));
        grid.Children.Add(category);

        var detail = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(detail, 3);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("muted");
        grid.Children.Add(detail);

        var view = new TextBlock
        {
            Text = "View",
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(view, 4);
        // If the resource is missing, the text keeps its inherited foreground. If the resource is
        // not an IBrush, the cast gives null.
        if (this.TryFindResource("AccentBlueBrush", out var accent))
        {
            view.Foreground = accent as IBrush;
        }
        grid.Children.Add(view);

        return button;
    }

    private static TextBlock BuildAxisLabel()
    {
        var label = new TextBlock
        {
            FontSize = 10,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The text binds to the item itself, so each label item is shown as it stands.
        label.Bind(TextBlock.TextProperty, new Binding());
        label.Classes.Add("muted");
        return label;
    }

    private static Path BuildGridLinePath()
    {
        var path = new Path
        {
            Stroke = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFE5EAF0)),
            StrokeThickness = 1,
            StrokeDashArray = new AvaloniaList<double> { 2, 3 }
        };
        path.Bind(Path.DataProperty, new Binding("Geometry"));
        return path;
    }

    private static Path BuildSeriesPath()
    {
        var path = new Path
        {
            StrokeThickness = 2.2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round
        };
        path.Bind(Path.DataProperty, new Binding("Geometry"));
        // Each series item supplies its own brush, so lines can differ in colour while sharing
        // width and rounded caps.
        path.Bind(Shape.StrokeProperty, new Binding("Stroke"));
        return path;
    }
}
