/*
 * Builds the visual tree for one write-off row as a four-column grid whose bindings resolve
 * against the row's data context. A checkbox bound to IsWrittenOff sits before the document number
 * and contact name, then the read-only original amount, then an editable write-off amount. The
 * amount box is enabled through the same IsWrittenOff path, so it can be edited only while the row
 * is marked as written off.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class DocumentDetailWorkspaceView : UserControl
{
    private partial class ViewBuilder
    {
        /// <summary>
        /// The service provider argument is not read; the tree is built from fixed values and
        /// binding paths alone.
        /// </summary>
        public static object BuildViewTree(global::System.IServiceProvider serviceProvider)
        {
            // The 3-pixel top and bottom margin spaces stacked rows apart, and ColumnSpacing adds
            // 10 pixels between every pair of columns.
            return new Grid
            {
                ColumnDefinitions = 
                new ColumnDefinitions
                {

                    new ColumnDefinition
                    {
                        // Columns 0 and 2 size to their content, and column 3 is fixed at 110
                        // pixels. Column 1 is the only star column, so it takes all remaining
                        // width whatever its 1.4 weight.
                        Width = new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto),
                    },
                    new ColumnDefinition
                    {
                        Width = new global::Avalonia.Controls.GridLength(1.4, global::Avalonia.Controls.GridUnitType.Star),
                    },
                    new ColumnDefinition
                    {
                        Width = new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto),
                    },
                    new ColumnDefinition
                    {
                        Width = new global::Avalonia.Controls.GridLength(110, global::Avalonia.Controls.GridUnitType.Pixel),
                    },
                },
                ColumnSpacing = 10,
                Margin = new global::Avalonia.Thickness(0, 3, 0, 3),
                Children = 
                {
                    new CheckBox
                    {
                        // With no Grid.Column set, the checkbox falls into column 0. IsChecked
                        // binds two-way by default, so ticking it writes IsWrittenOff.
                        [!ToggleButton.IsCheckedProperty] = new Binding("IsWrittenOff"), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Spacing = 1,
                        Children = 
                        {
                            new TextBlock
                            {
                                // Wrapping lets a long number grow the row's height instead of
                                // being clipped by the star column.
                                [!TextBlock.TextProperty] = new Binding("Number"), FontWeight = global::Avalonia.Media.FontWeight.SemiBold, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("ContactName"),
                                Classes = 
                                {
                                    "muted",
                                },
                                FontSize = 11 }
                        }
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 2,
                        [!TextBlock.TextProperty] = new Binding("OriginalAmountDisplay"),
                        Classes = 
                        {
                            "muted",
                        },
                        VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, TextAlignment = global::Avalonia.Media.TextAlignment.Right },
                    new TextBox
                    {
                        [Grid.ColumnProperty] = 3,
                        [!TextBox.TextProperty] = new Binding("WriteOffAmount") { Mode = global::Avalonia.Data.BindingMode.TwoWay }, [!InputElement.IsEnabledProperty] = new Binding("IsWrittenOff"), HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Right }
                }
            };
        }
    }
}
