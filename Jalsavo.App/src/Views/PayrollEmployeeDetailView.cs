/*
 * Builds, in code, the controls that show an employee's payroll details as cards. A metric card
 * shows a round badge with initials, then a label, a value and a note. A row card shows a row
 * number above a nested list of stats, each drawn with the metric card. Both wrap-panel builders
 * give a WrapPanel that lets cards flow and wrap. Colours come from application resources, looked
 * up once when each control is built.
 */
using Jalsavo.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
#nullable enable
namespace Jalsavo.App.Views;

public partial class PayrollEmployeeDetailView : global::Avalonia.Controls.UserControl
{
    /// <summary>
    /// Cards wrap onto a new line when the width runs out; each card's own right and bottom margin
    /// supplies the gaps.
    /// </summary>
    private static Control BuildMetricsItemsPanel()
    {
        return new WrapPanel();
    }

    /// <summary>
    /// The bindings name no source, so they resolve against the DataContext of each templated item,
    /// which is expected to be a DetailMetricViewModel.
    /// </summary>
    private static Control BuildMetricCard()
    {
        var card = new Border
        {
            Width = 180,
            MinHeight = 78,
            Padding = new Thickness(12, 12, 12, 12),
            Margin = new Thickness(0, 0, 10, 8),
        };
        card.Classes.Add("data-card");

        // The Auto column fits the 34-wide badge, and the star column takes the rest: 180 minus 24
        // padding, 34 and 10 spacing leaves about 112 for text.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            },
            ColumnSpacing = 10,
        };
        card.Child = grid;

        var badge = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(17, 17, 17, 17),
            Background = new ImmutableSolidColorBrush(Color.FromArgb(255, 238, 244, 255)),
            VerticalAlignment = VerticalAlignment.Top,
        };
        grid.Children.Add(badge);

        var initials = new TextBlock();
        badge.Child = initials;
        initials.Bind(TextBlock.TextProperty, new Binding(nameof(DetailMetricViewModel.Initials)));
        initials.HorizontalAlignment = HorizontalAlignment.Center;
        initials.VerticalAlignment = VerticalAlignment.Center;
        initials.FontSize = 10;
        initials.FontWeight = FontWeight.SemiBold;
        // If the resource key is missing, the text keeps its default foreground.
        SetStaticResource(initials, TextBlock.ForegroundProperty, "AccentBlueBrush");

        var details = new StackPanel { Spacing = 3 };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var label = new TextBlock();
        details.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding(nameof(DetailMetricViewModel.Label)));
        label.Classes.Add("section-kicker");
        label.TextWrapping = TextWrapping.Wrap;

        var value = new TextBlock();
        details.Children.Add(value);
        value.Bind(TextBlock.TextProperty, new Binding(nameof(DetailMetricViewModel.Value)));
        value.FontSize = 14;
        value.FontWeight = FontWeight.SemiBold;
        SetStaticResource(value, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        value.TextWrapping = TextWrapping.Wrap;

        var note = new TextBlock();
        details.Children.Add(note);
        note.Bind(TextBlock.TextProperty, new Binding(nameof(DetailMetricViewModel.Note)));
        note.Classes.Add("muted");
        note.FontSize = 11;
        note.TextWrapping = TextWrapping.Wrap;

        return card;
    }

    private static Control BuildRowsItemsPanel()
    {
        return new WrapPanel();
    }

    /// <summary>
    /// The card's data is expected to be a PayrollRowViewModel, whose Stats feed the nested
    /// ItemsControl.
    /// </summary>
    private static Control BuildRowCard()
    {
        var card = new Border
        {
            Width = 310,
            MinHeight = 188,
            Padding = new Thickness(14, 14, 14, 14),
            Margin = new Thickness(0, 0, 12, 12),
        };
        card.Classes.Add("data-card");

        var content = new StackPanel { Spacing = 10 };
        card.Child = content;

        var number = new TextBlock();
        content.Children.Add(number);
        number.Bind(TextBlock.TextProperty, new Binding(nameof(PayrollRowViewModel.Number)));
        number.FontWeight = FontWeight.SemiBold;
        SetStaticResource(number, TextBlock.ForegroundProperty, "PrimaryTextBrush");

        var stats = new ItemsControl();
        content.Children.Add(stats);
        stats.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(PayrollRowViewModel.Stats)));
        // Both template parameters are ignored, because the card binds to the item through its
        // DataContext.
        stats.ItemTemplate = new FuncDataTemplate<DetailMetricViewModel>((_, _) => BuildMetricCard());

        return card;
    }

    private static void SetStaticResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // Nothing is set when no application is running or the key is not found, and a later
        // change to the resource is not picked up.
        if (Application.Current is { } app && app.TryFindResource(key, out var resource))
        {
            target.SetValue(property, resource);
        }
    }
}
