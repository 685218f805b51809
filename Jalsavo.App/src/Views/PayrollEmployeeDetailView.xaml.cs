/*
 * Builds, in code, the item controls for the payroll employee detail view: a three-column row for
 * each detail field and a bordered card for each metric section. Text and visibility come from
 * bindings to the item each control is templated for. The reveal button instead reaches up through
 * the element named Root to the employee's command. Both builders use FindPrimaryTextBrush for
 * colouring.
 */
using System;
using Jalsavo.App.ViewModels;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class PayrollEmployeeDetailView : UserControl
{
    private const string RevealIconData =
        "M12,4 C7,4 3,7 1,12 C3,17 7,20 12,20 C17,20 21,17 23,12 C21,7 17,4 12,4 Z M12,8 A4,4 0 1 1 12,16 A4,4 0 0 1 12,8 Z";

    // One labelled value; sensitive values get a reveal button.
    private Control BuildDetailFieldRow()
    {
        // Fixed 120 px label column, a value column taking the remaining width, and an auto-sized
        // column fitted to the reveal button.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10,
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

        var revealButton = new Button();
        Grid.SetColumn(revealButton, 2);
        revealButton.Classes.Add("sensitive-reveal");
        // The row's DataContext is the field item, so the command is reached through Root,
        // resolved in this view's name scope, and its Employee property.
        revealButton.Bind(Button.CommandProperty, new Binding("DataContext.Employee.RevealValueCommand")
        {
            ElementName = "Root",
            NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this))
        });
        // A pathless binding passes the field item itself, so the command knows which value to
        // reveal.
        revealButton.Bind(Button.CommandParameterProperty, new Binding());
        revealButton.Bind(IsVisibleProperty, new Binding("IsSensitive"));
        revealButton.Bind(ToolTip.TipProperty, new Binding("RevealToolTip"));
        // Uses the tooltip text so assistive tools announce the button's purpose.
        revealButton.Bind(AutomationProperties.NameProperty, new Binding("RevealToolTip"));

        var icon = new Path
        {
            Data = Geometry.Parse(RevealIconData),
            Stretch = Stretch.Uniform,
            Width = 14,
            Height = 14
        };
        icon.Fill = FindPrimaryTextBrush();
        revealButton.Content = icon;
        row.Children.Add(revealButton);

        return row;
    }

    // A titled card listing its metrics.
    private Control BuildMetricSectionCard()
    {
        var card = new Border
        {
            Padding = new Thickness(14, 14, 14, 14),
            Margin = new Thickness(0, 0, 0, 12)
        };
        card.Classes.Add("data-card");

        var panel = new StackPanel { Spacing = 10 };

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Foreground = FindPrimaryTextBrush();
        panel.Children.Add(title);

        var metrics = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<DetailMetricViewModel>((_, _) => BuildDetailMetricRow())
        };
        metrics.Bind(ItemsControl.ItemsSourceProperty, new Binding("Metrics"));
        panel.Children.Add(metrics);

        card.Child = panel;
        return card;
    }

    private IBrush? FindPrimaryTextBrush()
    {
        // Returns null when the resource is missing or is not a brush; the brush is read once per
        // build, not tracked afterwards.
        return this.TryFindResource("PrimaryTextBrush", out var brush) ? brush as IBrush : null;
    }
}
