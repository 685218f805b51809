/*
 * Builds one ledger table row in code as a bordered ten-column grid whose cells are bound by
 * property name to the row's data object. The row's background and accessible name come from that
 * object. An accent strip, date, title with subtitle, relationship, amounts, a status pill,
 * currency and source each sit in a fixed column. Two helpers stamp out the plain text cells,
 * muted or amount-styled, so each column differs only in index and binding path.
 */
namespace Jalsavo.App.Views;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

public partial class GenericWorkspaceView : UserControl
{
    private partial class XamlClosure_14
    {
        /// <summary>
        /// Returns the assembled row; the serviceProvider argument is not used, and every binding
        /// has no explicit source, so each resolves against the DataContext the row inherits.
        /// </summary>
        public static object Build_3(System.IServiceProvider? serviceProvider)
        {
            var row = new Border { HorizontalAlignment = HorizontalAlignment.Stretch };
            row.Classes.Add("table-row");
            row.Bind(Border.BackgroundProperty, new Binding("RowBackgroundBrush"));
            row.Bind(AutomationProperties.NameProperty, new Binding("Title"));

            // Only column 2 is star-sized; the fixed widths total 820 plus nine 10-pixel gaps, so
            // in a 1200-wide row the title gets 1200 - 910 = 290, and below 910 it shrinks to
            // nothing and trims.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("4,92,*,94,122,104,82,112,112,98"),
                ColumnSpacing = 10d,
                MinHeight = 56d
            };
            row.Child = grid;

            // No column is set, so the accent lands in column 0, the 4-pixel strip, and stretches
            // to the row's full height of at least 56.
            var accent = new Border
            {
                CornerRadius = new CornerRadius(2d),
                VerticalAlignment = VerticalAlignment.Stretch
            };
            accent.Bind(Border.BackgroundProperty, new Binding("AccentBrush"));
            grid.Children.Add(accent);

            grid.Children.Add(MutedCell(1, "DateDue"));

            var titlePanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2d
            };
            Grid.SetColumn(titlePanel, 2);

            var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            // Taking the brush through a resource observable rather than a one-time lookup lets
            // the foreground follow later changes to that resource.
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("PrimaryTextBrush"));
            titlePanel.Children.Add(title);

            var subtitle = new TextBlock
            {
                FontSize = 11d,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            subtitle.Classes.Add("muted");
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            titlePanel.Children.Add(subtitle);

            grid.Children.Add(titlePanel);

            grid.Children.Add(MutedCell(3, "Relationship"));
            grid.Children.Add(MutedCell(4, "DebitText"));
            grid.Children.Add(AmountCell(5, "CreditText"));
            grid.Children.Add(AmountCell(6, "BalanceText"));

            // Left alignment makes the pill size to its text instead of filling column 7's 112
            // pixels.
            var statusPill = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            statusPill.Classes.Add("status-pill");
            Grid.SetColumn(statusPill, 7);

            var status = new TextBlock
            {
                FontSize = 11d,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable("SecondaryTextBrush"));
            statusPill.Child = status;

            grid.Children.Add(statusPill);

            grid.Children.Add(MutedCell(8, "CurrencyText"));
            grid.Children.Add(MutedCell(9, "SourceText"));

            return row;
        }

        /// <summary>
        /// Makes a vertically centred muted text cell in the given column, trimmed with an ellipsis
        /// so long values cannot spill into the next fixed column.
        /// </summary>
        private static TextBlock MutedCell(int column, string path)
        {
            var cell = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(cell, column);
            cell.Classes.Add("muted");
            cell.Bind(TextBlock.TextProperty, new Binding(path));
            return cell;
        }

        /// <summary>
        /// Like the muted cell but semibold and right-aligned, so figures of different lengths line
        /// up on their right edge.
        /// </summary>
        private static TextBlock AmountCell(int column, string path)
        {
            var cell = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextAlignment = TextAlignment.Right,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(cell, column);
            cell.Bind(TextBlock.TextProperty, new Binding(path));
            return cell;
        }
    }
}
