/*
 * Builds the payroll employee detail view, including in code a labelled field row with an optional
 * reveal button and a metrics card. The constructor loads the XAML markup first. That markup
 * provides the "Root" element and the resources that the builders look up later. Each field row
 * binds to a field item through its DataContext. The reveal button reaches the parent view model's
 * toggle command through the named Root element and passes its own field item as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Jalsavo.App.ViewModels;

namespace Jalsavo.App.Views;

public partial class PayrollEmployeeDetailView : UserControl
{
    private const string RevealIconData =
        "M12,4 C7,4 3,7 1,12 C3,17 7,20 12,20 C17,20 21,17 23,12 C21,7 17,4 12,4 Z M12,8 A4,4 0 1 1 12,16 A4,4 0 0 1 12,8 Z";

    public PayrollEmployeeDetailView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private IBrush? FindBrush(string key)
    {
        // Looks in this control's resource chain first, then in application resources. A missing
        // key or a non-brush resource yields null, which leaves Fill or Foreground unset.
        return (this.FindResource(key) ?? Application.Current?.FindResource(key)) as IBrush;
    }

    // One labelled field: label, value and an optional button that reveals a masked value.
    private Control BuildDetailFieldRow()
    {
        // Columns are a fixed 170 px label, a star-sized value and an Auto-sized button column,
        // which shrinks to zero width when the button is hidden.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(170, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            },
            ColumnSpacing = 12,
            Margin = new Thickness(0, 0, 0, 7)
        };

        var label = new TextBlock();
        // The label has no Grid.SetColumn call, so it sits in column 0 by default.
        grid.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("muted");
        label.TextWrapping = TextWrapping.Wrap;

        var value = new TextBlock();
        grid.Children.Add(value);
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("DisplayValue"));
        value.FontWeight = FontWeight.SemiBold;
        value.TextWrapping = TextWrapping.Wrap;

        var revealButton = new Button();
        grid.Children.Add(revealButton);
        Grid.SetColumn(revealButton, 2);
        revealButton.Classes.Add("sensitive-reveal");
        // The row's DataContext is the field item, so the command is taken from the Root element's
        // DataContext. The view's own name scope is supplied so ElementName can resolve from this
        // code-built control.
        revealButton.Bind(Button.CommandProperty, new Binding("DataContext.Detail.ToggleRevealCommand")
        {
            ElementName = "Root",
            NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this))
        });
        // An empty binding passes the field item itself, so the toggle command knows which field
        // to reveal.
        revealButton.Bind(Button.CommandParameterProperty, new Binding());
        revealButton.Bind(Visual.IsVisibleProperty, new Binding("CanReveal"));
        revealButton.Bind(ToolTip.TipProperty, new Binding("RevealToolTip"));
        // The button shows only an icon, so the tooltip text doubles as its accessible name.
        revealButton.Bind(AutomationProperties.NameProperty, new Binding("RevealToolTip"));

        var icon = new Path
        {
            Data = Geometry.Parse(RevealIconData),
            Fill = FindBrush("PrimaryTextBrush"),
            Stretch = Stretch.Uniform,
            Width = 14,
            Height = 14
        };
        revealButton.Content = icon;

        return grid;
    }

    // A card with a title and the list of metrics below it.
    private Control BuildMetricsCard()
    {
        var card = new Border
        {
            Padding = new Thickness(14, 14, 14, 14),
            Margin = new Thickness(0, 0, 0, 12)
        };
        card.Classes.Add("data-card");

        var stack = new StackPanel { Spacing = 10 };
        card.Child = stack;

        var title = new TextBlock();
        stack.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontWeight = FontWeight.SemiBold;
        title.Foreground = FindBrush("PrimaryTextBrush");

        var metrics = new ItemsControl();
        stack.Children.Add(metrics);
        metrics.Bind(ItemsControl.ItemsSourceProperty, new Binding("Metrics"));
        // The template ignores its item argument, so each built metric control gets its data
        // through its DataContext.
        metrics.ItemTemplate = new FuncDataTemplate<DetailMetricViewModel>((_, _) => BuildDetailMetricItem());

        return card;
    }
}
