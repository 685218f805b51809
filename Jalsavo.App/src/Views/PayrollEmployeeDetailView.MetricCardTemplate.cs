/*
 * Builds Avalonia controls in code for a metric card: a bordered panel with a bound title above an
 * item list whose rows come from a shared template. Each row is a two-column grid of label and
 * value, bound by property name to the item that becomes the row's data context.
 */
using Jalsavo.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Jalsavo.App.Views
{
    public partial class PayrollEmployeeDetailView : UserControl
    {
        /// <summary>
        /// One template is shared by every card; the lambda ignores the item and namescope, so each
        /// row's content comes only from its bindings.
        /// </summary>
        private static readonly FuncDataTemplate<DetailMetricViewModel> MetricRowTemplate =
            new FuncDataTemplate<DetailMetricViewModel>((_, _) => BuildMetricRow());

        public PayrollEmployeeDetailView()
        {
            InitializeComponent();
        }

        private static Control BuildMetricCard()
        {
            var title = new TextBlock { FontWeight = FontWeight.SemiBold };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            // Foreground follows the resource as resolved from the title's place in the tree, and
            // updates if that resource changes.
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("PrimaryTextBrush"));

            var metrics = new ItemsControl { ItemTemplate = MetricRowTemplate };
            metrics.Bind(ItemsControl.ItemsSourceProperty, new Binding("Metrics"));

            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(title);
            panel.Children.Add(metrics);

            var card = new Border
            {
                Padding = new Thickness(14, 14, 14, 14),
                Margin = new Thickness(0, 0, 0, 12),
                Child = panel
            };
            card.Classes.Add("data-card");
            return card;
        }

        private static Control BuildMetricRow()
        {
            var label = new TextBlock { TextWrapping = TextWrapping.Wrap };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.Classes.Add("muted");

            var value = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));

            // The label column is fixed at 110 units and the value takes the remaining width,
            // wrapping when it runs long.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("110,*"),
                ColumnSpacing = 10,
                Margin = new Thickness(0, 0, 0, 6)
            };
            row.Children.Add(label);
            row.Children.Add(value);
            return row;
        }
    }
}
