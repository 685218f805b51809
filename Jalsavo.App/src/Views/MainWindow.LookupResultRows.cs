/*
 * Builds Avalonia controls in code and returns each as a new object whose text bindings resolve by
 * property name against the control's DataContext. Three builders make single trimmed TextBlocks.
 * Two build bordered result rows that differ in layout: one pairs a description with an auto-sized
 * source, the other stacks description over source beside a fixed-width amount. The
 * IServiceProvider argument is not read by any builder.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Jalsavo.App.Views
{
    public partial class MainWindow : Window
    {
        private partial class XamlClosure_18
        {
            public static object Build_51(IServiceProvider param)
            {
                // MaxWidth caps the block at 260 pixels, so longer text is cut with an ellipsis
                // even when the parent would allow more room.
                var root = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 260D
                };
                root.Bind(TextBlock.TextProperty, new Binding("LinkHelp"));
                return root;
            }

            public static object Build_52(IServiceProvider param)
            {
                // With no MaxWidth, the ellipsis only appears when the parent limits the width.
                var root = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                root.Bind(TextBlock.TextProperty, new Binding("AmountText"));
                return root;
            }

            public static object Build_53(IServiceProvider param)
            {
                var root = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 260D
                };
                root.Bind(TextBlock.TextProperty, new Binding("SelectedNominalCode"));
                return root;
            }

            public static object Build_54(IServiceProvider param)
            {
                var root = new Border();
                // The class lets styles target these rows; the same class is added in Build_55.
                root.Classes.Add("lookup-result-row");

                // The star column takes whatever width the auto column leaves, so the description
                // is the part that shrinks and trims while the source keeps its full text.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(1D, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(0D, GridUnitType.Auto))
                    },
                    ColumnSpacing = 8D
                };
                root.Child = grid;

                // Without Grid.SetColumn this stays in column 0, the star column.
                var description = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontWeight = FontWeight.SemiBold
                };
                description.Bind(TextBlock.TextProperty, new Binding("Description"));
                grid.Children.Add(description);

                var source = new TextBlock();
                Grid.SetColumn(source, 1);
                source.Bind(TextBlock.TextProperty, new Binding("Source"));
                source.Classes.Add("muted");
                grid.Children.Add(source);

                return root;
            }

            public static object Build_55(IServiceProvider param)
            {
                var root = new Border();
                root.Classes.Add("lookup-result-row");

                // The amount column is fixed at 92 pixels. In a 400-pixel row, 400 - 92 - 8
                // spacing leaves 300 pixels for the description and source stack.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(1D, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(92D, GridUnitType.Pixel))
                    },
                    ColumnSpacing = 8D
                };
                root.Child = grid;

                // The stack has no column set, so it sits in column 0 and puts the source under
                // the description.
                var stack = new StackPanel();
                grid.Children.Add(stack);

                var description = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontWeight = FontWeight.SemiBold
                };
                description.Bind(TextBlock.TextProperty, new Binding("Description"));
                stack.Children.Add(description);

                var source = new TextBlock
                {
                    FontSize = 11D
                };
                source.Bind(TextBlock.TextProperty, new Binding("Source"));
                source.Classes.Add("muted");
                stack.Children.Add(source);

                // Right alignment inside the fixed column lines up amounts on their right edge
                // from row to row.
                var amount = new TextBlock
                {
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeight.SemiBold
                };
                Grid.SetColumn(amount, 1);
                amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
                grid.Children.Add(amount);

                return root;
            }
        }
    }
}
