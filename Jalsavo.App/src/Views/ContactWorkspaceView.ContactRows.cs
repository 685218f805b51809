/*
 * Builds each contact row of the workspace list in code and supplies the wrap panel that lays
 * those rows out. Each row is a button whose command is found through the element named "Root" in
 * this view's name scope, so clicking a row hands its own data item to the directory's
 * open-contact command. Inside, a grid shows an accent swatch, name and subtitle, and a status
 * pill, all bound to the item.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Jalsavo.App.Views;

public partial class ContactWorkspaceView : UserControl
{
    /// <summary>
    /// One immutable brush is shared by every row's status text instead of being created per row.
    /// </summary>
    private static readonly IBrush StatusPillForeground = new ImmutableSolidColorBrush(0xFF15803D);

    public ContactWorkspaceView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// A new template is returned on each read; the item argument is ignored because the row's
    /// bindings resolve against its DataContext.
    /// </summary>
    private IDataTemplate ContactRowTemplate => new FuncDataTemplate<object>((_, _) => BuildContactRow());

    private static ITemplate<Panel?> ContactsPanelTemplate => new FuncTemplate<Panel?>(() => new WrapPanel
    {
        Orientation = Orientation.Horizontal
    });

    private Control BuildContactRow()
    {
        // If the view has no name scope yet, the binding gets no explicit scope; otherwise the
        // scope is held weakly so rows do not keep it alive.
        var rootScope = NameScope.GetNameScope(this);

        var button = new Button();
        button.Classes.Add("table-row-activator");
        button.Bind(Button.CommandProperty, new Binding("DataContext.Directory.OpenContactCommand")
        {
            ElementName = "Root",
            NameScope = rootScope is null ? null : new WeakReference<INameScope?>(rootScope)
        });
        // An empty path binds the whole data item, so the command receives the contact the row
        // represents.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));

        var swatch = new Border
        {
            CornerRadius = new CornerRadius(2),
            VerticalAlignment = VerticalAlignment.Stretch
        };
        swatch.Bind(Border.BackgroundProperty, new Binding("AccentBrush"));

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        // Following the resource lets the title colour update when the theme resource changes.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("PrimaryTextBrush"));

        var subtitle = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitle.Classes.Add("muted");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));

        var details = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(details, 1);
        details.Children.Add(title);
        details.Children.Add(subtitle);

        var statusText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = StatusPillForeground
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));

        var statusPill = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = statusText
        };
        statusPill.Classes.Add("status-pill");
        statusPill.Classes.Add("success");
        Grid.SetColumn(statusPill, 2);

        // Columns are a 4-pixel swatch, details filling the rest, and a pill sized to its content;
        // the swatch sets no column, so it stays in column 0.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("4,*,Auto"),
            ColumnSpacing = 10,
            MinHeight = 48
        };
        grid.Children.Add(swatch);
        grid.Children.Add(details);
        grid.Children.Add(statusPill);

        var row = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10),
            Child = grid
        };
        row.Classes.Add("table-row");
        row.Bind(Border.BackgroundProperty, new Binding("RowBackground"));

        // Wrapping the styled row in the button makes the whole row surface clickable.
        button.Content = row;
        return button;
    }
}
