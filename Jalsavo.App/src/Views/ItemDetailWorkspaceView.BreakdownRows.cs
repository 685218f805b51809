/*
 * Builds Avalonia controls in code for the item breakdown's rows and table cells. Build_3 returns
 * a bordered row whose left column shows a bound item name over a wrapping description and whose
 * right column stacks right-aligned amount and percent figures; Build_4 through Build_9 each
 * return one text cell bound to Column1 or Column2. Every binding is a relative path resolved
 * against the DataContext the returned control receives, and the IServiceProvider argument goes
 * unused.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Jalsavo.App.Views
{
    public partial class ItemDetailWorkspaceView : UserControl
    {
        private partial class XamlClosure_15
        {
            public static object Build_3(IServiceProvider param)
            {
                var itemText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold
                };
                itemText.Bind(TextBlock.TextProperty, new Binding("Item"));
                // The brush comes from the PrimaryTextBrush resource as an observable, so the
                // colour follows resource changes; lookup starts at itemText and reaches app or
                // theme resources once the row is attached to the tree.
                itemText.Bind(TextBlock.ForegroundProperty, itemText.GetResourceObservable("PrimaryTextBrush"));

                var descriptionText = new TextBlock
                {
                    Classes = { "muted" },
                    TextWrapping = TextWrapping.Wrap
                };
                descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));

                var detailsPanel = new StackPanel
                {
                    Spacing = 2,
                    Children = { itemText, descriptionText }
                };

                var amountText = CreateFigureText("AmountLabel");
                var percentText = CreateFigureText("PercentOfTotal");

                var figuresPanel = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { amountText, percentText }
                };
                // Without this the figures panel would default to column 0 and overlap the details
                // panel.
                Grid.SetColumn(figuresPanel, 1);

                // "*,Auto" gives the figures only the width they need and the details everything
                // left, so a long description wraps rather than pushing the amount and percent out
                // of view.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 8,
                    Children = { detailsPanel, figuresPanel }
                };

                // The bottom margin of 6 spaces consecutive rows apart.
                return new Border
                {
                    Classes = { "table-row" },
                    Padding = new Avalonia.Thickness(8, 8, 8, 8),
                    Margin = new Avalonia.Thickness(0, 0, 0, 6),
                    Child = grid
                };
            }

            public static object Build_4(IServiceProvider param)
            {
                return CreateCellText("Column1");
            }

            public static object Build_5(IServiceProvider param)
            {
                return CreateCellText("Column1");
            }

            public static object Build_6(IServiceProvider param)
            {
                return CreateCellText("Column2");
            }

            public static object Build_7(IServiceProvider param)
            {
                return CreateCellText("Column2");
            }

            public static object Build_8(IServiceProvider param)
            {
                return CreateCellText("Column1");
            }

            public static object Build_9(IServiceProvider param)
            {
                return CreateCellText("Column1");
            }

            /// <summary>
            /// Each call builds a fresh TextBlock, since an Avalonia control can have only one
            /// parent and every row needs its own instances.
            /// </summary>
            private static TextBlock CreateFigureText(string path)
            {
                var text = new TextBlock
                {
                    Classes = { "muted" },
                    FontSize = 11,
                    TextAlignment = TextAlignment.Right
                };
                text.Bind(TextBlock.TextProperty, new Binding(path));
                return text;
            }

            private static TextBlock CreateCellText(string path)
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding(path));
                return text;
            }
        }
    }
}
