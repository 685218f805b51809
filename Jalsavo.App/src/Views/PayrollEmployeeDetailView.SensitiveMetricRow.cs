/*
 * Builds, in code, the controls used as templates on the payroll employee detail page.
 * BuildSensitiveMetricRow makes a three-column row: a label, a value and an eye-icon button that
 * is shown only for sensitive rows. BuildMetricCard makes a titled card that lists its Rows
 * through BuildCardMetricRow. Both take the view's name scope so that controls inside a row can
 * reach the element named "Root".
 */
using System;
using Jalsavo.App.ViewModels;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Jalsavo.App.Views;

/// <summary>
/// Payroll employee detail page. Rows use the shared DetailMetric data-template; sensitive rows
/// carry a Reveal/Hide toggle.
/// </summary>
public partial class PayrollEmployeeDetailView : UserControl
{
    public PayrollEmployeeDetailView()
    {
        InitializeComponent();
    }

    private static partial class DetailTemplates
    {
        /// <summary>
        /// The columns are a fixed 170-unit label column, a star value column that takes the
        /// remaining width, and an Auto column sized to the reveal button.
        /// </summary>
        public static Control BuildSensitiveMetricRow(INameScope nameScope)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("170,*,Auto"),
                ColumnSpacing = 12,
                Margin = new Thickness(0, 0, 0, 7)
            };

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.Classes.Add("muted");
            label.TextWrapping = TextWrapping.Wrap;
            grid.Children.Add(label);

            var value = new TextBlock();
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new Binding("DisplayValue"));
            value.FontWeight = FontWeight.SemiBold;
            value.TextWrapping = TextWrapping.Wrap;
            grid.Children.Add(value);

            var reveal = new Button();
            Grid.SetColumn(reveal, 2);
            reveal.Classes.Add("sensitive-reveal");
            // The row's DataContext is the metric item, so the command is looked up on "Root" in
            // the given name scope. The path runs through that element's DataContext and then
            // PayrollEmployeeDetail. The scope is held by a WeakReference, so the binding does not
            // keep it alive.
            reveal.Bind(Button.CommandProperty, new Binding("DataContext.PayrollEmployeeDetail.ToggleRevealCommand")
            {
                ElementName = "Root",
                NameScope = new WeakReference<INameScope>(nameScope)
            });
            // A path-less Binding passes the row's own data item as the parameter, which tells the
            // shared toggle command which row to reveal or hide.
            reveal.Bind(Button.CommandParameterProperty, new Binding());
            // When IsSensitive is false, the button is hidden and the row shows only its label and
            // value.
            reveal.Bind(Visual.IsVisibleProperty, new Binding("IsSensitive"));
            // The tooltip and the automation name share RevealLabel, so screen readers announce
            // the same text that sighted users see.
            reveal.Bind(ToolTip.TipProperty, new Binding("RevealLabel"));
            reveal.Bind(AutomationProperties.NameProperty, new Binding("RevealLabel"));

            var icon = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M12,4 C7,4 3,7 1,12 C3,17 7,20 12,20 C17,20 21,17 23,12 C21,7 17,4 12,4 Z M12,8 A4,4 0 1 1 12,16 A4,4 0 0 1 12,8 Z")
            };
            // The fill follows the PrimaryTextBrush resource, so the icon updates whenever that
            // resource changes.
            icon.Bind(Shape.FillProperty, icon.GetResourceObservable("PrimaryTextBrush"));
            icon.Stretch = Stretch.Uniform;
            icon.Width = 14;
            icon.Height = 14;
            reveal.Content = icon;
            grid.Children.Add(reveal);

            return grid;
        }

        public static Control BuildMetricCard(INameScope nameScope)
        {
            var card = new Border
            {
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 12)
            };
            card.Classes.Add("data-card");

            var stack = new StackPanel { Spacing = 10 };
            card.Child = stack;

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontWeight = FontWeight.SemiBold;
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("PrimaryTextBrush"));
            stack.Children.Add(title);

            var rows = new ItemsControl();
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
            // The name scope is passed on to every row built for an item in Rows.
            // FuncDataTemplate<DetailMetricViewModel> only matches items of that type.
            rows.ItemTemplate = new FuncDataTemplate<DetailMetricViewModel>((_, _) => BuildCardMetricRow(nameScope));
            stack.Children.Add(rows);

            return card;
        }
    }
}
