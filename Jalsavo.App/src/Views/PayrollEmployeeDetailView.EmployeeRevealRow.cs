/*
 * Builds, in code, the controls for one employee detail field row and one metric card, each bound
 * to its item's data context rather than to fixed values. The view loads its XAML in the
 * constructor. The row's reveal button then reaches through the element named Root to the view's
 * DataContext for its command, passing the field item itself as the parameter. Both builders look
 * up PrimaryTextBrush when the controls are built.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Jalsavo.App.ViewModels;

namespace Jalsavo.App.Views;

public partial class PayrollEmployeeDetailView : UserControl
{
    public PayrollEmployeeDetailView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private Control BuildFieldRow()
    {
        // The label column is fixed at 170, the value takes the remaining width, and the reveal
        // button sizes to its content.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("170,*,Auto"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 0, 0, 7)
        };

        var label = new TextBlock { TextWrapping = TextWrapping.Wrap };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("muted");
        row.Children.Add(label);

        var value = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("DisplayValue"));
        row.Children.Add(value);

        var reveal = new Button();
        Grid.SetColumn(reveal, 2);
        reveal.Classes.Add("sensitive-reveal");
        // The view's name scope is passed explicitly so the ElementName lookup for Root has a
        // scope to search from this code-built row. It is read when the row is built, after the
        // constructor's XAML load.
        var rootScope = Avalonia.Controls.NameScope.GetNameScope(this);
        reveal.Bind(Button.CommandProperty, new Binding("DataContext.Employee.ToggleRevealCommand")
        {
            ElementName = "Root",
            NameScope = new WeakReference<INameScope?>(rootScope)
        });
        // An empty binding passes the row's own data context, the field item, so the shared
        // command knows which field to toggle.
        reveal.Bind(Button.CommandParameterProperty, new Binding());
        // The button shows only for items whose IsSensitive is true.
        reveal.Bind(Visual.IsVisibleProperty, new Binding("IsSensitive"));
        reveal.Bind(ToolTip.TipProperty, new Binding("RevealToolTip"));
        reveal.Bind(AutomationProperties.NameProperty, new Binding("RevealToolTip"));

        var icon = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M12,4 C7,4 3,7 1,12 C3,17 7,20 12,20 C17,20 21,17 23,12 C21,7 17,4 12,4 Z M12,8 A4,4 0 1 1 12,16 A4,4 0 0 1 12,8 Z"),
            Stretch = Stretch.Uniform,
            Width = 14,
            Height = 14
        };
        // If the resource is missing, or is not a brush, Fill stays unset, because "as" yields
        // null.
        if (this.TryFindResource("PrimaryTextBrush", out var iconBrush))
        {
            icon.Fill = iconBrush as IBrush;
        }
        reveal.Content = icon;
        row.Children.Add(reveal);

        return row;
    }

    private Control BuildMetricCard()
    {
        var card = new Border
        {
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 12)
        };
        card.Classes.Add("data-card");

        var stack = new StackPanel { Spacing = 10 };
        card.Child = stack;

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        if (this.TryFindResource("PrimaryTextBrush", out var titleBrush))
        {
            title.Foreground = titleBrush as IBrush;
        }
        stack.Children.Add(title);

        var metrics = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<DetailMetricViewModel>((_, _) => BuildMetricRow())
        };
        metrics.Bind(ItemsControl.ItemsSourceProperty, new Binding("Metrics"));
        stack.Children.Add(metrics);

        return card;
    }
}
