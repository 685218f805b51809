/*
 * Builds two kinds of row controls, each a bordered grid whose text and check state come from
 * bindings to properties of the row's data context. Both builders start from one shared bordered
 * container styled by the "table-row" class. The detail row also adds a right-aligned column of
 * small muted texts and looks up a brush resource for its title. Each call returns a new control
 * tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class MainWindow : Window
{
    private static class RowTemplates
    {
        /// <summary>
        /// Name and Detail split the two star columns equally, and the check box takes an Auto
        /// column sized to its content.
        /// </summary>
        public static Control BuildIncludedRow()
        {
            var row = CreateRowBorder();

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,Auto"),
                ColumnSpacing = 10
            };
            row.Child = grid;

            var nameText = new TextBlock();
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.FontWeight = FontWeight.SemiBold;
            grid.Children.Add(nameText);

            var detailText = new TextBlock();
            Grid.SetColumn(detailText, 1);
            detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
            grid.Children.Add(detailText);

            var includeBox = new CheckBox();
            Grid.SetColumn(includeBox, 2);
            includeBox.Content = "Include";
            includeBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsIncluded"));
            // The box shows IsIncluded but is disabled, so the user cannot toggle it from this
            // row.
            includeBox.IsEnabled = false;
            grid.Children.Add(includeBox);

            return row;
        }

        public static Control BuildDetailRow()
        {
            var row = CreateRowBorder();

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8
            };
            row.Child = grid;

            var textPanel = new StackPanel { Spacing = 2 };
            grid.Children.Add(textPanel);

            var titleText = new TextBlock();
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.FontWeight = FontWeight.SemiBold;
            // If the key is missing or its value is not a brush, the title keeps its inherited
            // foreground.
            ApplyForegroundResource(titleText, "PrimaryTextBrush");
            textPanel.Children.Add(titleText);

            var descriptionText = new TextBlock();
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
            descriptionText.Classes.Add("muted");
            descriptionText.TextWrapping = TextWrapping.Wrap;
            textPanel.Children.Add(descriptionText);

            var metaPanel = new StackPanel();
            Grid.SetColumn(metaPanel, 1);
            metaPanel.HorizontalAlignment = HorizontalAlignment.Right;
            grid.Children.Add(metaPanel);

            metaPanel.Children.Add(CreateMetaText("Date"));
            metaPanel.Children.Add(CreateMetaText("Status"));

            return row;
        }

        /// <summary>
        /// The bottom margin of 6 separates stacked rows, with padding of 8 on every side.
        /// </summary>
        private static Border CreateRowBorder()
        {
            var border = new Border
            {
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 0, 6)
            };
            border.Classes.Add("table-row");
            return border;
        }

        /// <summary>
        /// Called for Date and Status, which stack in one right-hand column.
        /// </summary>
        private static TextBlock CreateMetaText(string path)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(path));
            text.Classes.Add("muted");
            text.FontSize = 11;
            text.TextAlignment = TextAlignment.Right;
            return text;
        }

        private static void ApplyForegroundResource(TextBlock target, string key)
        {
            // Skips when no application is running. The brush is read once at build time and is
            // not tracked afterwards.
            if (Avalonia.Application.Current is { } app && app.TryFindResource(key, out var value) && value is IBrush brush)
            {
                target.Foreground = brush;
            }
        }
    }
}
