/*
 * Builds the write-off CSV export button: its content is a two-by-two grid with action text and a
 * coloured status pill on top, and detail and batch text below. Texts, colours and the command
 * parameter bind to the button's inherited DataContext, while the command comes through the
 * element named "Root".
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class MainWindow : Window
{
    private Control BuildWriteOffExportActionButton()
    {
        var button = new Button();
        button.Classes.Add("invoice-action-command");
        // Going through "Root" lets the command resolve from that element's DataContext even when
        // the button's own DataContext is another object.
        button.Bind(Button.CommandProperty, new Binding("DataContext.WriteOffExportCsvCommand") { ElementName = "Root" });
        button.Bind(Button.CommandParameterProperty, new Binding("SelectedInvoice"));
        button.Bind(ToolTip.TipProperty, new Binding("WriteOffExportActionToolTip"));

        var row = new Border();
        row.Classes.Add("invoice-action-row");
        button.Content = row;

        // Column "*" gives the left texts the leftover width, and "Auto" sizes the right column to
        // the wider of the pill and the batch text.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 10d,
            RowSpacing = 4d
        };
        row.Child = grid;

        // The brush is cast with "as", so a missing or non-brush resource leaves Foreground null
        // rather than throwing.
        var actionText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = this.FindResource("PrimaryTextBrush") as IBrush,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        actionText.Bind(TextBlock.TextProperty, new Binding("WriteOffExportActionText"));
        grid.Children.Add(actionText);

        var statusPill = new Border();
        Grid.SetColumn(statusPill, 1);
        statusPill.Classes.Add("status-pill");
        statusPill.Bind(Border.BackgroundProperty, new Binding("WriteOffExportStatusBrush"));
        grid.Children.Add(statusPill);

        var statusLabel = new TextBlock
        {
            FontSize = 11d,
            FontWeight = FontWeight.SemiBold
        };
        statusLabel.Bind(TextBlock.TextProperty, new Binding("WriteOffExportStatusLabel"));
        statusLabel.Bind(TextBlock.ForegroundProperty, new Binding("WriteOffExportStatusForeground"));
        statusPill.Child = statusLabel;

        var detailText = new TextBlock
        {
            FontSize = 11d,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(detailText, 1);
        // Repeats the tooltip text inline, wrapping where the action text trims.
        detailText.Bind(TextBlock.TextProperty, new Binding("WriteOffExportActionToolTip"));
        detailText.Classes.Add("muted");
        grid.Children.Add(detailText);

        var batchText = new TextBlock
        {
            TextAlignment = TextAlignment.Right
        };
        Grid.SetRow(batchText, 1);
        Grid.SetColumn(batchText, 1);
        batchText.Bind(TextBlock.TextProperty, new Binding("WriteOffExportBatchDescription"));
        batchText.Classes.Add("section-kicker");
        grid.Children.Add(batchText);

        return button;
    }
}
