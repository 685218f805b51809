/*
 * Builds the dashboard's item templates in code instead of markup. Small helper methods create
 * text blocks, stacks, cards, column grids and item lists, and each binds by property path to
 * whatever item becomes its DataContext. Clickable items are transparent buttons. Each finds
 * NavigateCommand by walking up to the enclosing view and reading its DataContext, and passes a
 * property of the item as the command parameter. The constructor registers the KPI card template
 * before PopulatePages runs. Binding paths are plain strings, so renaming a view model property
 * means editing the matching paths here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Jalsavo.App.ViewModels;

namespace Jalsavo.App.Views;

/// <summary>
/// The constructor and the item builders the five dashboard pages call. Each item binds through
/// its own DataContext; drill-downs reach the dashboard's NavigateCommand with the item's target
/// section as the parameter.
/// </summary>
public partial class DashboardWorkspaceView : UserControl
{
    public DashboardWorkspaceView()
    {
        // The template is stored under this resource key before PopulatePages runs. Each KPI card
        // is a navigate button around a card holding label, value, detail, trend and link text,
        // with the value in 22-point semibold and coloured by ToneBrush.
        Resources["DashboardKpiCardTemplate"] = new FuncDataTemplate<DashboardKpiCardViewModel>((_, _) => NavigateButton(Card(null,
            Text("Label", kicker: true),
            Text("Value", 22, true, "ToneBrush"),
            Text("Detail", muted: true),
            Text("Trend"),
            Text("LinkLabel", bold: true))));
        PopulatePages(this);
    }

    /// <summary>
    /// The attention, recent activity and continuity lists share one row shape, so a change to
    /// BuildListItem changes all three.
    /// </summary>
    private static Control BuildAttentionItem() => BuildListItem();

    private static Control BuildRecentActivityItem() => BuildListItem();

    private static Control BuildContinuityItem() => BuildListItem();

    /// <summary>
    /// Title and detail stack in the star column and the value sits in the auto column on the
    /// right, so a long title wraps instead of pushing the value out of view.
    /// </summary>
    private static Control BuildListItem() => NavigateButton(Columns("*,Auto",
        Stack(Text("Title", bold: true), Text("Detail", muted: true)),
        Text("Value", bold: true, foreground: "ToneBrush")));

    private static Control BuildQuickActionItem()
    {
        // Stretching lets each quick action fill the panel's width. IsAvailable turns the button
        // on or off, and AvailabilityDetail supplies the tooltip that explains it.
        var button = new Button { Margin = new Thickness(0, 0, 0, 6), HorizontalAlignment = HorizontalAlignment.Stretch };
        button.Classes.Add("secondary");
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(Button.CommandProperty, ViewCommand("NavigateCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding("TargetSectionKey"));
        button.Bind(InputElement.IsEnabledProperty, new Binding("IsAvailable"));
        button.Bind(ToolTip.TipProperty, new Binding("AvailabilityDetail"));
        return button;
    }

    /// <summary>
    /// Unlike most items, this card is not wrapped in a navigate button, so summary cards are not
    /// clickable. Their background is bound to the item's Background property.
    /// </summary>
    private static Control BuildTaskQueueSummaryItem() => Card("Background",
        Columns("*,Auto", Text("Title", bold: true), Text("Icon", bold: true, foreground: "ToneBrush")),
        Text("Count", 26, true, "ToneBrush"),
        Text("Description", muted: true));

    /// <summary>
    /// Four equal columns. With more than four summaries, the extra cards flow into new rows.
    /// </summary>
    private static Panel BuildTaskQueueSummaryPanel() => new UniformGrid { Columns = 4 };

    private static Control BuildTaskQueueGroupItem()
    {
        // Shown below the item list, and only while the group's IsEmpty is true.
        var empty = Text("EmptyText", muted: true);
        empty.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
        return Card(null,
            Text("TitleWithCount", 16, true, "ToneBrush"),
            Text("Description", muted: true),
            Items("Items", () => NavigateButton(Columns("110,*,150,Auto",
                Text("Type", kicker: true),
                Stack(Text("Title", bold: true), Text("Description", muted: true)),
                Text("DueLabel", foreground: "ToneBrush"),
                Text("Amount", bold: true)))),
            empty);
    }

    private static Control BuildActivityTabItem()
    {
        var button = new Button { Margin = new Thickness(0, 0, 6, 6) };
        button.Classes.Add("secondary");
        button.Bind(ContentControl.ContentProperty, new Binding("DisplayLabel"));
        button.Bind(Button.CommandProperty, ViewCommand("SelectActivityCategoryCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding("CategoryKey"));
        // The selected tab is the one that cannot be chosen again.
        button.Bind(InputElement.IsEnabledProperty, new Binding("!IsSelected"));
        return button;
    }

    private static Panel BuildActivityTabPanel() => new WrapPanel();

    private static Control BuildActivityTimelineGroupItem() => Stack(
        Text("Heading", 15, true),
        Text("Detail", muted: true),
        Items("Items", () => NavigateButton(Columns("60,*,Auto,150",
            Text("TimeText", muted: true),
            Stack(Text("Title", bold: true), Text("Description", muted: true), Text("SourceLabel", kicker: true)),
            Text("Amount", bold: true),
            Stack(Text("Category", kicker: true), Text("ActorLabel", muted: true))), "RouteTarget")));

    private static Control BuildHealthDimensionItem() => Card("Background",
        Text("Title", bold: true),
        Text("ScoreDisplay", 26, true, "ToneBrush"),
        Text("Status", foreground: "ToneBrush"),
        Text("KeyMetric"),
        Text("Reason", muted: true));

    private static Panel BuildHealthDimensionPanel() => new UniformGrid { Columns = 4 };

    private static Control BuildHealthSectionItem() => Card(null,
        Columns("*,Auto", Text("Title", 16, true), Text("Status", bold: true, foreground: "ToneBrush")),
        Text("PrimaryLabel", kicker: true),
        Text("PrimaryValue", 22, true),
        Text("PrimaryDetail", muted: true),
        Items("Metrics", () => NavigateButton(Columns("*,Auto",
            Stack(Text("Title"), Text("Detail", muted: true)),
            Text("Value", bold: true, foreground: "ToneBrush")))),
        Items("DistributionBars", () =>
        {
            // Width is bound exactly as the item gives it, with no scaling here. The bar is
            // left-aligned inside a column 250 wide.
            var bar = new Border { Height = 10, CornerRadius = new CornerRadius(5), HorizontalAlignment = HorizontalAlignment.Left };
            bar.Bind(Layoutable.WidthProperty, new Binding("Width"));
            bar.Bind(Border.BackgroundProperty, new Binding("Brush"));
            var row = Columns("150,250,*", Text("Label", muted: true), bar, Stack(Text("Value", bold: true), Text("Count", muted: true)));
            // The tooltip is set on the whole row, so hovering over the label, the bar or the
            // value shows it.
            row.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
            return row;
        }));

    private static Control BuildSystemHealthStatusCardItem() => NavigateButton(Card("Background",
        Text("Title", kicker: true),
        Text("Status", 16, true, "ToneBrush"),
        Text("Detail", muted: true)));

    private static Panel BuildSystemHealthStatusPanel() => new UniformGrid { Columns = 3 };

    private static Control BuildSystemHealthSectionItem() => Card(null,
        Text("Title", 16, true),
        Text("Description", muted: true),
        Items("Metrics", () => NavigateButton(Columns("180,110,*,Auto",
            Text("Title"),
            Text("StatusLabel", bold: true, foreground: "ToneBrush"),
            Text("Detail", muted: true),
            Text("Value", bold: true)))),
        Items("Actions", () =>
        {
            var button = new Button { Margin = new Thickness(0, 6, 6, 0) };
            button.Classes.Add("secondary");
            button.Bind(ContentControl.ContentProperty, new Binding("Title"));
            button.Bind(Button.CommandProperty, ViewCommand("NavigateCommand"));
            button.Bind(Button.CommandParameterProperty, new Binding("TargetSectionKey"));
            return button;
        }, wrap: true));

    /// <summary>
    /// Item templates sit in their own name scopes, so commands are found on the view's DataContext
    /// through the visual tree rather than by the "Root" name.
    /// </summary>
    private static Binding ViewCommand(string command) =>
        new("DataContext." + command) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DashboardWorkspaceView) } };

    /// <summary>
    /// A transparent button stretched in both directions, so the whole row or card area is
    /// clickable and its content fills it. The targetPath argument chooses which item property
    /// becomes the command parameter.
    /// </summary>
    private static Button NavigateButton(Control content, string targetPath = "TargetSectionKey")
    {
        var button = new Button
        {
            Content = content,
            Background = Brushes.Transparent,
            Padding = new Thickness(0, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        button.Bind(Button.CommandProperty, ViewCommand("NavigateCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding(targetPath));
        return button;
    }

    private static TextBlock Text(string path, double size = 13, bool bold = false, string? foreground = null, bool muted = false, bool kicker = false)
    {
        // Every text wraps. The bold flag gives semibold weight, and size defaults to 13.
        var text = new TextBlock { FontSize = size, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal, TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        // Foreground is a binding path on the item, such as "ToneBrush", not a colour. Null leaves
        // the inherited colour.
        if (foreground is not null) text.Bind(TextBlock.ForegroundProperty, new Binding(foreground));

        // muted and section-kicker are style classes, so their appearance comes from matching
        // style selectors, not from this code.
        if (muted) text.Classes.Add("muted");
        if (kicker) text.Classes.Add("section-kicker");
        return text;
    }

    private static StackPanel Stack(params Control[] children)
    {
        var stack = new StackPanel { Spacing = 3 };
        stack.Children.AddRange(children);
        return stack;
    }

    private static Border Card(string? backgroundPath, params Control[] children)
    {
        // Children are stacked with a spacing of 3 inside the border. The right and bottom margins
        // of 10 separate cards placed in grids and lists.
        var card = new Border { Child = Stack(children), Margin = new Thickness(0, 0, 10, 10) };
        card.Classes.Add("data-card");
        if (backgroundPath is not null) card.Bind(Border.BackgroundProperty, new Binding(backgroundPath));
        return card;
    }

    private static Grid Columns(string definitions, params Control[] children)
    {
        // Children are placed in order, the first in column 0, the second in column 1 and so on.
        // The definition string therefore needs one column for each child.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(definitions), ColumnSpacing = 10 };
        for (var column = 0; column < children.Length; column++)
        {
            Grid.SetColumn(children[column], column);
            grid.Children.Add(children[column]);
        }

        return grid;
    }

    private static ItemsControl Items(string path, Func<Control> buildItem, bool wrap = false)
    {
        // FuncDataTemplate of object matches any item and calls buildItem once per item, so every
        // item gets its own new controls bound to it as DataContext.
        var list = new ItemsControl { ItemTemplate = new FuncDataTemplate<object>((_, _) => buildItem()) };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(path));
        // Only the item panel changes when wrap is set. Otherwise the ItemsControl keeps its
        // default stacking panel.
        if (wrap) list.ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());
        return list;
    }
}
