/*
 * Builds Avalonia controls in code: a summary card with three stacked text lines, and label/value
 * rows in two widths. Every text is bound by property name to the control's inherited DataContext,
 * so one built control shows whichever item it is given. Brushes are looked up from resources
 * once, when the control is built, and are not re-read afterwards.
 */
using Jalsavo.App.Composition;
using Jalsavo.App.Services;
using Jalsavo.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private Control BuildSummaryCard()
    {
        var card = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF111C31),
            BorderBrush = new ImmutableSolidColorBrush(0xFF334155),
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(10)
        };
        // The data-card style class lets stylesheet rules target the card alongside the colours
        // set inline.
        card.Classes.Add("data-card");

        var panel = new StackPanel { Spacing = 3 };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        // With only a path and no source, the binding reads Title from the inherited DataContext,
        // and Subtitle and Detail below read from that same item.
        title[!TextBlock.TextProperty] = new Binding("Title");
        // The as cast leaves Foreground null when the lookup finds nothing or finds something that
        // is not a brush.
        title.Foreground = this.FindResource("ShellTextBrush") as IBrush;
        panel.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        subtitle[!TextBlock.TextProperty] = new Binding("Subtitle");
        subtitle.Foreground = this.FindResource("ShellMutedTextBrush") as IBrush;
        panel.Children.Add(subtitle);

        var detail = new TextBlock
        {
            FontSize = 11
        };
        detail[!TextBlock.TextProperty] = new Binding("Detail");
        detail.Foreground = this.FindResource("ShellMutedTextBrush") as IBrush;
        panel.Children.Add(detail);

        card.Child = panel;
        return card;
    }

    private Control BuildDetailRow()
    {
        // Both row kinds share one builder and differ only in label width: 150 pixels here, 58 in
        // the compact row.
        return BuildLabelValueRow(150);
    }

    private Control BuildCompactDetailRow()
    {
        return BuildLabelValueRow(58);
    }

    private Control BuildLabelValueRow(double labelWidth)
    {
        var row = new Grid
        {
            Margin = new Thickness(0, 0, 0, 6)
        };
        // The label column keeps this fixed pixel width, and the star column takes all remaining
        // width, where the value wraps.
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(labelWidth, GridUnitType.Pixel)));
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

        var label = new TextBlock();
        label[!TextBlock.TextProperty] = new Binding("Label");
        label.Classes.Add("muted");
        row.Children.Add(label);

        var value = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        // Only the value is moved to column 1; the label stays in the default column 0.
        Grid.SetColumn(value, 1);
        value[!TextBlock.TextProperty] = new Binding("Value");
        value.Foreground = this.FindResource("PrimaryTextBrush") as IBrush;
        row.Children.Add(value);

        return row;
    }
}
