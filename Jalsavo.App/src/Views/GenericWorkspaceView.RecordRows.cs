/*
 * Builds one record-list table row in code: a Border around an eight-column Grid whose text,
 * brushes and accessible name come from bindings. The constructor only loads the view's markup.
 * BuildRecordRow shares no state and returns a new control tree on each call. Every Grid.SetColumn
 * index below must match a slot in the column definition string.
 */
using Jalsavo.App.ViewModels;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class GenericWorkspaceView : UserControl
{
    public GenericWorkspaceView()
    {
        // Loads the markup half of this partial class; without it the named controls declared
        // there stay null.
        InitializeComponent();
    }

    private static Control BuildRecordRow()
    {
        var row = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        row.Classes.Add("table-row");
        // These bindings name no source, so they resolve by property name against whatever
        // DataContext the row inherits; a misspelled or renamed path fails only at runtime, not at
        // compile time.
        row.Bind(Border.BackgroundProperty, new Binding("RowBackground"));
        // Gives the whole row the record's title as its accessible name, so assistive tools
        // announce the row rather than each cell.
        row.Bind(AutomationProperties.NameProperty, new Binding("Title"));

        // Only column 1 is star-sized, so it absorbs all leftover width: fixed columns sum to 736
        // and seven 10-pixel gaps add 70, so a 1000-pixel row leaves 194 pixels for the title
        // stack.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("4,*,112,128,128,164,92,108"),
            ColumnSpacing = 10,
            MinHeight = 56
        };
        row.Child = grid;

        // With no Grid.SetColumn call this lands in column 0, the 4-pixel stripe coloured per
        // record.
        var accent = new Border
        {
            CornerRadius = new CornerRadius(2, 2, 2, 2),
            VerticalAlignment = VerticalAlignment.Stretch
        };
        accent.Bind(Border.BackgroundProperty, new Binding("AccentBrush"));
        grid.Children.Add(accent);

        var titleStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        Grid.SetColumn(titleStack, 1);
        grid.Children.Add(titleStack);

        var title = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // A resource observable rather than a fixed brush, so the colour is looked up from the
        // element's place in the tree and follows later resource changes such as a theme switch.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("PrimaryTextBrush"));
        titleStack.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitle.Classes.Add("muted");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        titleStack.Children.Add(subtitle);

        var amount = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(amount, 2);
        amount.Bind(TextBlock.TextProperty, new Binding("Amount"));
        grid.Children.Add(amount);

        var statusPill = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        statusPill.Classes.Add("status-pill");
        Grid.SetColumn(statusPill, 3);
        grid.Children.Add(statusPill);

        var status = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable("SecondaryTextBrush"));
        statusPill.Child = status;

        var date = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        date.Classes.Add("muted");
        Grid.SetColumn(date, 4);
        date.Bind(TextBlock.TextProperty, new Binding("Date"));
        grid.Children.Add(date);

        var reference = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        reference.Classes.Add("muted");
        Grid.SetColumn(reference, 5);
        reference.Bind(TextBlock.TextProperty, new Binding("Reference"));
        grid.Children.Add(reference);

        var placeholderAmount = new TextBlock
        {
            Text = "$0.00",
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(placeholderAmount, 6);
        grid.Children.Add(placeholderAmount);

        var detail = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        detail.Classes.Add("muted");
        Grid.SetColumn(detail, 7);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        grid.Children.Add(detail);

        // Returns the outer Border, not the grid, so the row's classes, background and automation
        // name travel with it.
        return row;
    }
}
