/*
 * Builds one dashboard summary row as a flat, full-width button whose content is a four-column
 * grid of text blocks bound to the row's data item. Clicking the row runs an open-item command
 * taken from the view root's data context, passing the row's item as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class DashboardWorkspaceView : UserControl
{
    private Control BuildSummaryRow(object? item, INameScope scope)
    {
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // The element named Root is looked up in this view's name scope, held through a weak
        // reference. Every row therefore runs the same view-level OpenItemCommand rather than a
        // command on its own item.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenItemCommand")
        {
            ElementName = "Root",
            NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this))
        });
        // An empty-path binding yields the button's own DataContext, which is the row item handed
        // to the command.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // The name column takes whatever width remains after the three fixed-width columns of 80,
        // 100 and 110.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,80,100,110"),
            ColumnSpacing = 10,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 8)
        };
        button.Content = grid;

        var name = new TextBlock { FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var change = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right
        };
        Grid.SetColumn(change, 1);
        change.Bind(TextBlock.TextProperty, new Binding("ChangeText"));
        change.Bind(TextBlock.ForegroundProperty, new Binding("ChangeBrush"));
        grid.Children.Add(change);

        var detail = new TextBlock { TextAlignment = TextAlignment.Right };
        Grid.SetColumn(detail, 2);
        detail.Bind(TextBlock.TextProperty, new Binding("DetailText"));
        detail.Classes.Add("muted");
        grid.Children.Add(detail);

        // The accent brush is read once when the row is built, so later changes to the resource
        // don't reach it. A missing or non-brush resource becomes null.
        var amount = new TextBlock
        {
            Foreground = this.FindResource("AccentBlueBrush") as IBrush,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right
        };
        Grid.SetColumn(amount, 3);
        amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        grid.Children.Add(amount);

        return button;
    }
}
