/*
 * Builds one row of a breakdown list as a four-column grid: a label, a proportional bar, an amount
 * and a stacked pair of figures. Every value comes from a binding on the row's inherited
 * DataContext, so the row is reusable across items and shows nothing until a context with those
 * property names is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class DashboardWorkspaceView : UserControl
{
    private static Control BuildBreakdownRow()
    {
        var row = new Grid
        {
            ColumnSpacing = 10.0,
            Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
        };
        // Fixed pixel columns keep labels and figures aligned across rows, and only the star
        // column, the bar, absorbs width changes.
        row.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(new GridLength(94.0, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
            new ColumnDefinition(new GridLength(92.0, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(86.0, GridUnitType.Pixel))
        };
        // Binding on the row gives the whole row one tooltip, not just a single cell.
        row.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("muted");
        row.Children.Add(label);

        var barHost = new Grid
        {
            Height = 13.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(barHost, 1);
        row.Children.Add(barHost);

        var track = new Border
        {
            CornerRadius = new CornerRadius(7.0, 7.0, 7.0, 7.0)
        };
        barHost.Children.Add(track);
        // The resource observable re-applies the brush if the resource changes, where a one-time
        // lookup would keep the old brush.
        track.Bind(Border.BackgroundProperty, track.GetResourceObservable("MutedPanelBrush"));

        // Left alignment keeps the bar from stretching, so its bound width, not the host width,
        // sets its length.
        var bar = new Border
        {
            CornerRadius = new CornerRadius(7.0, 7.0, 7.0, 7.0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        bar.Bind(Layoutable.WidthProperty, new Binding("BarWidth"));
        bar.Bind(Border.BackgroundProperty, new Binding("BarBrush"));
        // Added after the track, so it draws on top of it within the shared cell.
        barHost.Children.Add(bar);

        var amount = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right
        };
        Grid.SetColumn(amount, 2);
        amount.Bind(TextBlock.TextProperty, new Binding("AmountDisplay"));
        row.Children.Add(amount);

        // The share figure sits above the smaller muted detail line in the last column.
        var figures = new StackPanel();
        Grid.SetColumn(figures, 3);
        row.Children.Add(figures);

        var primaryFigure = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right
        };
        primaryFigure.Bind(TextBlock.TextProperty, new Binding("ShareDisplay"));
        figures.Children.Add(primaryFigure);

        var secondaryFigure = new TextBlock
        {
            FontSize = 10.0,
            TextAlignment = TextAlignment.Right
        };
        secondaryFigure.Bind(TextBlock.TextProperty, new Binding("DetailDisplay"));
        secondaryFigure.Classes.Add("muted");
        figures.Children.Add(secondaryFigure);

        return row;
    }
}
