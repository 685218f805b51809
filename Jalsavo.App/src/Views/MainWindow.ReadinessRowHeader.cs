/*
 * Two static factory methods each build a small Avalonia control tree in code and return its root
 * as an object; neither reads its IServiceProvider argument. Every text comes from a binding by
 * property path against whatever DataContext the returned control inherits, so each call yields an
 * independent tree for one item. Build_42 makes a padded row of stacked lines. Build_43 makes a
 * two-by-two header grid. Style classes such as "muted" and "section-kicker" let shared styles
 * target the parts.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class MainWindow : Window
{
    private sealed partial class XamlClosure_18
    {
        /// <summary>
        /// Each call returns a new Border, so every item gets its own copy of the tree.
        /// </summary>
        public static object Build_42(IServiceProvider e)
        {
            Border tableRow = new Border();
            tableRow.Classes.Add("table-row");
            // Padding is 6 above and below with none at the sides, so row content lines up
            // horizontally with the surrounding content.
            tableRow.Padding = new Thickness(0.0, 6.0, 0.0, 6.0);

            StackPanel topPanel = new StackPanel();
            tableRow.Child = topPanel;
            topPanel.Spacing = 3.0;

            Grid topRow = new Grid();
            topPanel.Children.Add(topRow);
            // The Star column takes whatever width the Auto column leaves. For example, in a
            // 300-wide row with a 60-wide kicker, the title gets 240 and trims with an ellipsis
            // instead of pushing the kicker out of view.
            topRow.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
            };

            TextBlock title = new TextBlock();
            topRow.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontWeight = FontWeight.SemiBold;
            title.TextTrimming = TextTrimming.CharacterEllipsis;

            TextBlock kicker = new TextBlock();
            topRow.Children.Add(kicker);
            // Column 1 is the Auto column; without this setting, the kicker would overlap the
            // title in column 0.
            Grid.SetColumn(kicker, 1);
            kicker.Bind(TextBlock.TextProperty, new Binding("Kicker"));
            kicker.Classes.Add("section-kicker");

            Grid readinessRow = new Grid();
            topPanel.Children.Add(readinessRow);
            readinessRow.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
            };

            TextBlock readinessText = new TextBlock();
            readinessRow.Children.Add(readinessText);
            readinessText.Bind(TextBlock.TextProperty, new Binding("ReadinessText"));
            readinessText.Classes.Add("muted");
            // Unlike the title, this text wraps, so a long readiness message makes the row taller
            // instead of being cut off.
            readinessText.TextWrapping = TextWrapping.Wrap;

            StackPanel countPanel = new StackPanel();
            readinessRow.Children.Add(countPanel);
            Grid.SetColumn(countPanel, 1);
            // Right alignment keeps the count and due date flush with the row's right edge when
            // the other text in this column is wider.
            countPanel.HorizontalAlignment = HorizontalAlignment.Right;

            TextBlock labelCount = new TextBlock();
            countPanel.Children.Add(labelCount);
            labelCount.Bind(TextBlock.TextProperty, new Binding("LabelCount"));
            labelCount.FontWeight = FontWeight.SemiBold;
            labelCount.TextAlignment = TextAlignment.Right;

            TextBlock dueText = new TextBlock();
            countPanel.Children.Add(dueText);
            // The format puts "Due " before the bound value's text.
            dueText.Bind(TextBlock.TextProperty, new Binding("DueDate") { StringFormat = "Due {0}" });
            dueText.Classes.Add("muted");
            dueText.FontSize = 11.0;
            dueText.TextAlignment = TextAlignment.Right;

            TextBlock status = new TextBlock();
            // Added straight to the StackPanel, so the status line spans the full row width below
            // both grids.
            topPanel.Children.Add(status);
            status.Bind(TextBlock.TextProperty, new Binding("Status"));
            status.Classes.Add("muted");
            status.FontSize = 11.0;
            status.TextWrapping = TextWrapping.Wrap;

            return tableRow;
        }

        public static object Build_43(IServiceProvider e)
        {
            // The grid has two Auto rows and a Star/Auto column pair; children without row or
            // column settings land in cell 0,0.
            Grid header = new Grid();
            header.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
            };
            header.RowDefinitions = new RowDefinitions
            {
                new RowDefinition(new GridLength(0.0, GridUnitType.Auto)),
                new RowDefinition(new GridLength(0.0, GridUnitType.Auto))
            };
            // The 8-unit bottom margin separates the header from the content that follows it.
            header.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);

            TextBlock title = new TextBlock();
            header.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontWeight = FontWeight.SemiBold;

            TextBlock kicker = new TextBlock();
            header.Children.Add(kicker);
            Grid.SetColumn(kicker, 1);
            kicker.Bind(TextBlock.TextProperty, new Binding("Kicker"));
            kicker.Classes.Add("section-kicker");

            TextBlock description = new TextBlock();
            header.Children.Add(description);
            // Only the row is set, so the description sits under the title in the Star column.
            Grid.SetRow(description, 1);
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Classes.Add("muted");
            description.TextWrapping = TextWrapping.Wrap;

            TextBlock footnote = new TextBlock();
            header.Children.Add(footnote);
            Grid.SetRow(footnote, 1);
            // The footnote sits under the kicker, so the Auto column width is the wider of the
            // two.
            Grid.SetColumn(footnote, 1);
            footnote.Bind(TextBlock.TextProperty, new Binding("Footnote"));
            footnote.Classes.Add("muted");
            footnote.FontSize = 11.0;

            return header;
        }
    }
}
