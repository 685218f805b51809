/*
 * Builds, in code, the Avalonia templates that show detail sections as cards, each with a bold
 * title above a list of label and value rows. SectionCardTemplate accepts any data object and
 * binds its Title and Metrics by path. Its list renders each metric through MetricRowTemplate,
 * which binds Label and Value. Each template call builds a new control tree.
 */
namespace Jalsavo.App.Views;

using Jalsavo.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

public partial class PayrollEmployeeDetailView : UserControl
{
    public static readonly IDataTemplate MetricRowTemplate =
        new FuncDataTemplate<DetailMetricViewModel>((_, _) => BuildMetricRow());

    public static readonly IDataTemplate SectionCardTemplate =
        new FuncDataTemplate<object>((_, _) => BuildSectionCard());

    public PayrollEmployeeDetailView()
    {
        InitializeComponent();
    }

    private static Control BuildSectionCard()
    {
        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The brush comes from a resource observable, so the title's colour follows later changes
        // to PrimaryTextBrush.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("PrimaryTextBrush"));

        // Each metric in the bound Metrics collection is drawn as a two-column row by
        // MetricRowTemplate.
        var metrics = new ItemsControl { ItemTemplate = MetricRowTemplate };
        metrics.Bind(ItemsControl.ItemsSourceProperty, new Binding("Metrics"));

        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(title);
        content.Children.Add(metrics);

        var card = new Border
        {
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 12),
            Child = content
        };
        card.Classes.Add("data-card");
        return card;
    }

    private static Control BuildMetricRow()
    {
        var label = new TextBlock { TextWrapping = TextWrapping.Wrap };
        label.Classes.Add("muted");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var value = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        // The label keeps the default column 0, which has a fixed width of 170. The value takes
        // the remaining star width, and wrapping keeps long text inside both columns.
        Grid.SetColumn(value, 1);

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("170,*"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 0, 0, 7)
        };
        row.Children.Add(label);
        row.Children.Add(value);
        return row;
    }
}
