/*
 * Builds one row of a customer table in code: a ten-column grid, wrapped in a border, whose name
 * stack, figure cells and action buttons all bind by property path to the row's data context.
 * CreateRowCell makes the right-aligned figure cells and CreateRowButton makes the buttons. Each
 * button gets its command from the data context of the element named Root in this view's name
 * scope, and passes the row item as the parameter.
 */
using System;
using Jalsavo.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class ReportWorkspaceView : UserControl
{
    public ReportWorkspaceView()
    {
        InitializeComponent();
    }

    private Control BuildCustomerRow()
    {
        // Column 0 gets the leftover width. The nine fixed widths line up with column indices 1 to
        // 9 used below.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,90,120,100,120,140,120,90,120,190"),
            ColumnSpacing = 10
        };

        var nameBlock = new TextBlock { FontWeight = FontWeight.SemiBold };
        nameBlock.Bind(TextBlock.TextProperty, new Binding("CustomerName"));
        var detailBlock = new TextBlock();
        detailBlock.Bind(TextBlock.TextProperty, new Binding("CustomerDetail"));
        detailBlock.Classes.Add("muted");

        var nameStack = new StackPanel();
        nameStack.Children.Add(nameBlock);
        nameStack.Children.Add(detailBlock);
        grid.Children.Add(nameStack);

        grid.Children.Add(CreateRowCell(1, "InvoiceCountText", false, null));
        grid.Children.Add(CreateRowCell(2, "TotalInvoicedText", true, null));
        grid.Children.Add(CreateRowCell(3, "TotalPaidText", false, null));
        grid.Children.Add(CreateRowCell(4, "OutstandingText", true, null));
        grid.Children.Add(CreateRowCell(5, "LastPaymentText", false, null));
        grid.Children.Add(CreateRowCell(6, "OverdueText", true, "OverdueBrush"));
        grid.Children.Add(CreateRowCell(7, "DaysOverdueText", false, "DaysOverdueBrush"));
        grid.Children.Add(CreateRowCell(8, "CreditLimitText", false, null));

        // The name scope is captured here so the button bindings can resolve the element named
        // Root, because these rows are built in code rather than in markup.
        var scope = NameScope.GetNameScope(this);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        Grid.SetColumn(actions, 9);
        actions.Children.Add(CreateRowButton("Customer", "OpenCustomerCommand", scope));
        actions.Children.Add(CreateRowButton("Invoices", "OpenCustomerInvoicesCommand", scope));
        actions.Children.Add(CreateRowButton("Statement", "OpenCustomerStatementCommand", scope));
        grid.Children.Add(actions);

        var border = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 10, 12, 10),
            Child = grid
        };
        // If the resource is missing or is not a brush, the row's top separator line has no brush.
        if (this.TryFindResource("BorderBrush", out var borderBrush) && borderBrush is IBrush brush)
        {
            border.BorderBrush = brush;
        }

        return border;
    }

    private static TextBlock CreateRowCell(int column, string textPath, bool bold, string? foregroundPath)
    {
        var cell = new TextBlock { TextAlignment = TextAlignment.Right };
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new Binding(textPath));
        // Without a foreground path, the cell keeps its inherited foreground.
        if (foregroundPath != null)
        {
            cell.Bind(TextBlock.ForegroundProperty, new Binding(foregroundPath));
        }

        if (bold)
        {
            cell.FontWeight = FontWeight.SemiBold;
        }

        return cell;
    }

    private static Button CreateRowButton(string content, string commandPath, INameScope? scope)
    {
        var button = new Button { Content = content };
        button.Classes.Add("secondary");
        // The command comes from Root's data context rather than the row, because the commands
        // live there, not on the row item.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandPath)
        {
            ElementName = "Root",
            NameScope = new WeakReference<INameScope?>(scope)
        });
        // A path-less binding passes the button's own data context, which is the row item, as the
        // command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }
}
