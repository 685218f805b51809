/*
 * Builds in code the visual row for one document line. BuildLineRow wraps a two-row grid in a box
 * with a bottom border: the first row holds number, description, quantity, unit price and amount,
 * and the second stacks item, account and tax texts. Each text is bound by property name through
 * BoundText, so its values come from the DataContext the row inherits. Brushes come from
 * application resources through FindBrush.
 */
using Jalsavo.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.Views;

public partial class DocumentDetailWorkspaceView : UserControl
{
    public DocumentDetailWorkspaceView()
    {
        // Runs before InitializeComponent, so whatever it sets up is in place when the markup
        // loads.
        AcctControls.EnsureRegistered();

        InitializeComponent();
    }

    internal static Control BuildLineRow()
    {
        var border = new Border
        {
            BorderBrush = FindBrush("BorderBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 12, 16, 12)
        };

        // Only the description column is star-sized and the others are fixed at 28, 46, 82 and 96,
        // so the numbers stay aligned across rows while the description takes up width changes.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("28,*,46,82,96"),
            ColumnSpacing = 8,
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        border.Child = grid;

        var lineNumber = BoundText("LineNumberText");
        lineNumber.Foreground = FindBrush("PrimaryTextBrush");
        grid.Children.Add(lineNumber);

        var description = BoundText("Description");
        description.TextWrapping = TextWrapping.NoWrap;
        // Kept to one line and cut with an ellipsis, so a long description cannot make the first
        // row taller.
        description.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(description, 1);
        grid.Children.Add(description);

        var quantity = BoundText("QuantityText");
        quantity.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(quantity, 2);
        grid.Children.Add(quantity);

        var unitPrice = BoundText("UnitPriceText");
        unitPrice.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(unitPrice, 3);
        grid.Children.Add(unitPrice);

        var amount = BoundText("AmountText");
        amount.FontWeight = FontWeight.SemiBold;
        amount.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(amount, 4);
        grid.Children.Add(amount);

        var details = new StackPanel
        {
            Margin = new Thickness(0, 5, 0, 0),
            Spacing = 3
        };
        Grid.SetRow(details, 1);
        Grid.SetColumn(details, 1);
        // Starting at column 1 and spanning the remaining four columns leaves the line-number
        // column empty, which places the details under the description.
        Grid.SetColumnSpan(details, 4);
        grid.Children.Add(details);

        var itemText = BoundText("ItemText");
        itemText.FontWeight = FontWeight.SemiBold;
        itemText.Foreground = FindBrush("PrimaryTextBrush");
        itemText.TextWrapping = TextWrapping.Wrap;
        details.Children.Add(itemText);

        var accountText = BoundText("AccountText");
        accountText.Classes.Add("muted");
        accountText.TextWrapping = TextWrapping.Wrap;
        details.Children.Add(accountText);

        var taxText = BoundText("TaxText");
        taxText.Classes.Add("muted");
        taxText.TextWrapping = TextWrapping.Wrap;
        details.Children.Add(taxText);

        return border;
    }

    private static TextBlock BoundText(string path)
    {
        var text = new TextBlock();
        // The binding names no source, so it resolves against the TextBlock's inherited
        // DataContext.
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    /// <summary>
    /// Returns null when no Application is running, when the key is missing, or when the resource
    /// is not a brush.
    /// </summary>
    private static IBrush? FindBrush(string key) =>
        global::Avalonia.Application.Current is { } app && app.TryFindResource(key, out var value)
            ? value as IBrush
            : null;
}
