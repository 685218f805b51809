/*
 * Exposes, as public properties, the panel factories and data templates that build a chart's
 * visuals in code: legend entries, axis labels, grid lines, series lines, clickable points and
 * guide lines. Each template reads named properties from the item it is given through bindings, so
 * the item types only need matching property names. Grid and guide lines share one dashed-path
 * builder. Point buttons send clicks to a command found on the element named "Root".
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

namespace Jalsavo.App.Views;

public partial class MainWindow : Window
{
    // Light dashed guide lines behind the chart series.
    static readonly ImmutableSolidColorBrush GridLineBrush = new(0xFFE5EAF0);

    public ITemplate<Panel?> LegendItemsPanel { get; } =
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    public IDataTemplate LegendItemTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
    {
        var dot = new Ellipse { Width = 8, Height = 8 };
        // The path is resolved against the legend item, so each item must expose Brush and Label.
        dot.Bind(Shape.FillProperty, new Binding("Brush"));

        var label = new TextBlock { FontSize = 11 };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("muted");

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Margin = new Thickness(10, 0, 0, 0),
            Children = { dot, label },
        };
    });

    /// <summary>
    /// Three rows split the height evenly, so three labels sit at the top, middle and bottom
    /// thirds.
    /// </summary>
    public ITemplate<Panel?> AxisLabelsPanel { get; } =
        new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 3 });

    public IDataTemplate AxisLabelTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
    {
        var label = new TextBlock
        {
            FontSize = 10,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // An empty path binds to the item itself, so a plain string item shows as-is.
        label.Bind(TextBlock.TextProperty, new Binding());
        label.Classes.Add("muted");
        return label;
    });

    public ITemplate<Panel?> GridLinesPanel { get; } =
        new FuncTemplate<Panel?>(() => new Canvas());

    /// <summary>
    /// Uses the same builder as GuideLineTemplate, so grid and guide lines look identical.
    /// </summary>
    public IDataTemplate GridLineTemplate { get; } = new FuncDataTemplate<object>((_, _) => BuildGuideLine());

    public ITemplate<Panel?> SeriesPanel { get; } =
        new FuncTemplate<Panel?>(() => new Canvas());

    public IDataTemplate SeriesTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
    {
        var line = new Avalonia.Controls.Shapes.Path
        {
            StrokeThickness = 2.2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        };
        // Canvas does not arrange its children, so the geometry's own coordinates place the line.
        line.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("LineGeometry"));
        line.Bind(Shape.StrokeProperty, new Binding("Stroke"));
        return line;
    });

    public ITemplate<Panel?> PointsPanel { get; } =
        new FuncTemplate<Panel?>(() => new Canvas());

    /// <summary>
    /// Expression-bodied because the lambda captures this for the name scope, and an initializer
    /// cannot use this; each read creates a new template.
    /// </summary>
    public IDataTemplate PointTemplate => new FuncDataTemplate<object>((_, _) =>
    {
        var point = new Button
        {
            Width = 14,
            Height = 14,
            Padding = new Thickness(0),
            BorderBrush = new ImmutableSolidColorBrush(0xFFFFFFFF),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(7),
        };
        point.Bind(TemplatedControl.BackgroundProperty, new Binding("Fill"));
        point.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        // The button's DataContext is the point item, so the command is read from the Root
        // element's DataContext instead.
        point.Bind(Button.CommandProperty, new Binding("DataContext.SelectPointCommand")
        {
            ElementName = "Root",
            NameScope = new System.WeakReference<INameScope?>(Avalonia.Controls.NameScope.GetNameScope(this)),
        });
        // An empty path passes the point item itself to the command.
        point.Bind(Button.CommandParameterProperty, new Binding());
        return point;
    });

    public ITemplate<Panel?> GuideLinesPanel { get; } =
        new FuncTemplate<Panel?>(() => new Canvas());

    public IDataTemplate GuideLineTemplate { get; } = new FuncDataTemplate<object>((_, _) => BuildGuideLine());

    public ITemplate<Panel?> SingleRowPanel { get; } =
        new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });

    /// <summary>
    /// A dash array of 2 and 3 at thickness 1 gives 2-pixel dashes with 3-pixel gaps.
    /// </summary>
    static Control BuildGuideLine()
    {
        var line = new Avalonia.Controls.Shapes.Path
        {
            Stroke = GridLineBrush,
            StrokeThickness = 1,
            StrokeDashArray = new AvaloniaList<double> { 2, 3 },
        };
        line.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("Geometry"));
        return line;
    }
}
