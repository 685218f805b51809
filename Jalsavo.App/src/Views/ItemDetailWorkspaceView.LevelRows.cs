/*
 * Builds the visual row for one level: a bordered nine-column grid whose text cells bind to
 * properties of the row's data item. The third column holds a button showing the level name. It
 * runs the rename command taken from the DataContext of the element named "Root", looked up in the
 * given view's name scope. The row's own item is passed as the command parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Jalsavo.App.Views
{
    public partial class ItemDetailWorkspaceView : UserControl
    {
        private static partial class LevelRowTemplate
        {
            public static Control Build(ItemDetailWorkspaceView view)
            {
                var row = new Border();
                row.Classes.Add("table-row");
                row.Padding = new Thickness(8, 8, 8, 8);
                row.Margin = new Thickness(0, 0, 0, 6);

                var grid = new Grid();
                row.Child = grid;
                // Columns 3 and 4 are the only star columns, sharing whatever width is left after
                // the seven fixed ones, so they are the cells created with trimming.
                grid.ColumnDefinitions = new ColumnDefinitions("90,80,110,*,*,80,90,90,120");
                grid.ColumnSpacing = 8;

                grid.Children.Add(CreateCell(0, "LevelText", false));
                grid.Children.Add(CreateCell(1, "DisplayCode", false));

                var renameButton = new Button();
                grid.Children.Add(renameButton);
                Grid.SetColumn(renameButton, 2);
                renameButton.Bind(ContentControl.ContentProperty, new Binding("NameText"));
                renameButton.Classes.Add("secondary");

                // The command lives on the view's data context rather than the row item's, so the
                // binding reaches out through the named element instead of the row's DataContext.
                var commandBinding = new Binding("DataContext.RenameLevelCommand") { ElementName = "Root" };
                if (view != null)
                {
                    // The scope is held by a weak reference, so the binding does not keep the
                    // view's name scope alive.
                    commandBinding.NameScope = new WeakReference<INameScope>(Avalonia.Controls.NameScope.GetNameScope(view));
                }
                renameButton.Bind(Button.CommandProperty, commandBinding);
                // A path-less Binding yields the DataContext itself, so the command receives the
                // row's item.
                renameButton.Bind(Button.CommandParameterProperty, new Binding());

                grid.Children.Add(CreateCell(3, "NormalSideText", true));
                grid.Children.Add(CreateCell(4, "OppositeSideText", true));
                grid.Children.Add(CreateCell(5, "FreePatternText", false));
                grid.Children.Add(CreateCell(6, "RequestedBalanceText", false));
                grid.Children.Add(CreateCell(7, "ActualBalanceText", false));
                grid.Children.Add(CreateCell(8, "TrackingText", false));

                return row;
            }

            private static TextBlock CreateCell(int column, string path, bool trimmed)
            {
                var cell = new TextBlock();
                Grid.SetColumn(cell, column);
                cell.Bind(TextBlock.TextProperty, new Binding(path));
                // Trimming shows an ellipsis when text exceeds the column width rather than
                // letting it overflow into the next column.
                if (trimmed)
                {
                    cell.TextTrimming = TextTrimming.CharacterEllipsis;
                }
                return cell;
            }
        }
    }
}
