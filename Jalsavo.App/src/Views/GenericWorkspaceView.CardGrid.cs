/*
 * Supplies a four-column uniform grid panel and a per-item card template built entirely in code.
 * Each card is a transparent, borderless button. Its content is a styled border holding a
 * three-row grid: a header with category text and a status dot, then the title, then the
 * description. Text bindings read the item's own data context. The click command is looked up on
 * the enclosing GenericWorkspaceView's data context and receives the item itself.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Jalsavo.App.Views;

/// <summary>
/// Workspace view that lists its items as clickable cards laid out in a four-column grid.
/// </summary>
public partial class GenericWorkspaceView : UserControl
{
    public static readonly FuncTemplate<Panel?> CardsPanelTemplate =
        new(() => new UniformGrid { Columns = 4 });

    /// <summary>
    /// Both template arguments are ignored, so every item gets an identical freshly built tree and
    /// only the bindings make cards differ.
    /// </summary>
    public static readonly FuncDataTemplate<object> CardTemplate =
        new((_, _) => BuildCard());

    public GenericWorkspaceView()
    {
        InitializeComponent();
    }

    private static Control BuildCard()
    {
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            Padding = new Avalonia.Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        // Tying hit-testing to the item's IsEnabled makes disabled items ignore pointer input
        // while the card stays visible.
        button.Bind(InputElement.IsHitTestVisibleProperty, new Binding("IsEnabled"));
        // The command lives on the view's data context rather than the item's, so the binding
        // climbs to the ancestor GenericWorkspaceView first.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenItemCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(GenericWorkspaceView),
            },
        });
        // A binding with no path passes the whole item as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // Margin only on the right and bottom spaces neighbouring cells in the uniform grid.
        var card = new Border
        {
            Margin = new Avalonia.Thickness(0, 0, 10, 10),
        };
        card.Classes.Add("data-card");
        button.Content = card;

        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            RowSpacing = 8,
        };
        card.Child = layout;

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        layout.Children.Add(header);

        var kicker = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
        };
        kicker.Bind(TextBlock.TextProperty, new Binding("Category"));
        kicker.Classes.Add("section-kicker");
        header.Children.Add(kicker);

        var statusPill = new Border
        {
            MinWidth = 8,
            Height = 8,
            Padding = new Avalonia.Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Column 1 is the Auto column, so the pill sits to the right while the category text fills
        // the star column and wraps.
        Grid.SetColumn(statusPill, 1);
        statusPill.Classes.Add("status-pill");
        header.Children.Add(statusPill);

        var title = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // A resource observable updates the foreground whenever the PrimaryTextBrush resource
        // found from this element changes.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("PrimaryTextBrush"));
        layout.Children.Add(title);

        var description = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(description, 2);
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Classes.Add("muted");
        layout.Children.Add(description);

        return button;
    }
}
