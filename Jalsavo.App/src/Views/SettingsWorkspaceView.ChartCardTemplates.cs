/*
 * Builds the Avalonia item panels and item templates for the settings view in code rather than
 * markup. The panels lay items out in wrapping rows or a three-column grid. Each data template
 * ignores the item it is handed and builds new controls whose bindings resolve against that item
 * through the DataContext. Items therefore need properties such as Label, BarHeight, BarBrush,
 * Kicker, Title, Description or DisplayName. Only the bar button calls out of its item: it reaches
 * the DataContext of an element named Root for its command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class SettingsWorkspaceView : UserControl
{
    /// <summary>
    /// FuncTemplate runs its function on every Build, so one static instance can serve many item
    /// controls, each getting its own panel.
    /// </summary>
    private static readonly ITemplate<Panel?> WrapItemsPanel =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private static readonly IDataTemplate BarButtonTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBarButton());

    private static readonly ITemplate<Panel?> ThreeColumnItemsPanel =
        new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 3 });

    private static readonly IDataTemplate DataCardTemplate =
        new FuncDataTemplate<object>((_, _) => CreateDataCard());

    private static readonly IDataTemplate DisplayNameTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBoundText("DisplayName"));

    private static readonly IDataTemplate LabelTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBoundText("Label"));

    private static readonly ITemplate<Panel?> HorizontalWrapItemsPanel =
        new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

    public SettingsWorkspaceView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Lays out a label over a bar inside a borderless, transparent button, so only the text and
    /// the coloured bar show.
    /// </summary>
    private static Control CreateBarButton()
    {
        var label = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.ForegroundProperty, new Binding("LabelBrush"));

        var bar = new Border();
        // The label stays in the default row 0, so the bar sits below it.
        Grid.SetRow(bar, 1);
        // Each item's BarHeight sets how tall its bar is, letting the bars of different items be
        // compared by height.
        bar.Bind(Layoutable.HeightProperty, new Binding("BarHeight"));
        bar.Bind(Border.BackgroundProperty, new Binding("BarBrush"));

        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 10
        };
        grid.Children.Add(label);
        grid.Children.Add(bar);

        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(18, 0, 18, 0),
            Margin = new Thickness(0),
            Content = grid
        };
        // ElementName makes the binding start at the element named Root instead of the item, so
        // the command is looked up on that element's DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectItemCommand") { ElementName = "Root" });
        // A binding with no path yields the item itself, so the command receives the item that was
        // clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        return button;
    }

    private static Control CreateDataCard()
    {
        var kicker = new TextBlock { TextWrapping = TextWrapping.Wrap };
        kicker.Classes.Add("section-kicker");
        kicker.Bind(TextBlock.TextProperty, new Binding("Kicker"));

        var title = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // Binding to the resource observable lets the title colour follow later changes to
        // PrimaryTextBrush.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("PrimaryTextBrush"));

        var description = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        description.Classes.Add("muted");
        Grid.SetRow(description, 2);
        description.Bind(TextBlock.TextProperty, new Binding("Description"));

        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            RowSpacing = 8
        };
        grid.Children.Add(kicker);
        grid.Children.Add(title);
        grid.Children.Add(description);

        var card = new Border
        {
            Margin = new Thickness(0, 0, 10, 10),
            Child = grid
        };
        card.Classes.Add("data-card");
        return card;
    }

    private static Control CreateBoundText(string path)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }
}
