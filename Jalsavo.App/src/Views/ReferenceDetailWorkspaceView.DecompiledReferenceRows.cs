/*
 * Builds two row layouts in code, each a Grid of data-bound TextBlocks, and returns the Grid as
 * the root. Build_4 makes a four-column row: a star column holding a two-line stack, then three
 * fixed-width cells. Build_5 makes a three-column row with a wrapping two-line stack in its middle
 * star column. Both call AddBoundText for every text cell, which binds Text to one property and
 * then applies that cell's styling. Each element is wrapped in BeginInit/EndInit and pushed onto
 * the context's parent stack while its children are built, so pushes and pops must stay paired in
 * nesting order.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Core;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using CompiledAvaloniaXaml;

namespace Jalsavo.App.Views
{
    public partial class ReferenceDetailWorkspaceView : UserControl
    {
        private partial class XamlClosure_23
        {
            public static object Build_4(IServiceProvider e)
            {
                // The context holds the parent stack that binding resolution reads, and the grid
                // becomes its intermediate root before any child is added.
                XamlIlContext.Context<ReferenceDetailWorkspaceView> context = CreateContext(e);
                Grid grid = new Grid();
                context.IntermediateRoot = grid;
                ((ISupportInitialize)grid).BeginInit();
                context.PushParent(grid);
                // The star column takes whatever width the fixed columns and gaps leave: a 600px
                // row gives 600 - 110 - 120 - 120 - 3×10 = 220px to column 0.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(110.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(120.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(120.0, GridUnitType.Pixel))
                };
                grid.ColumnSpacing = 10.0;
                grid.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);

                StackPanel stackPanel = new StackPanel();
                ((ISupportInitialize)stackPanel).BeginInit();
                // No Grid.SetColumn is called, so the stack sits in column 0 by default.
                grid.Children.Add(stackPanel);
                context.PushParent(stackPanel);
                // The column is null because the stack orders its children vertically; the muted
                // second line uses ellipsis trimming so long text stays inside the star column.
                AddBoundText(context, stackPanel, null, XamlIlHelpers.mjb(), textBlock =>
                {
                    textBlock.FontWeight = FontWeight.SemiBold;
                });
                AddBoundText(context, stackPanel, null, XamlIlHelpers.mjx(), textBlock =>
                {
                    textBlock.Classes.Add("muted");
                    textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                });
                // Popping before EndInit mirrors the push order and makes the grid the current
                // parent again for the remaining cells.
                context.PopParent();
                ((ISupportInitialize)stackPanel).EndInit();

                // Columns 1 to 3 are set explicitly, and the last two right-align within their
                // fixed widths.
                AddBoundText(context, grid, 1, XamlIlHelpers.mnq(), textBlock =>
                {
                    textBlock.Classes.Add("muted");
                });
                AddBoundText(context, grid, 2, XamlIlHelpers.ood(), textBlock =>
                {
                    textBlock.TextAlignment = TextAlignment.Right;
                    textBlock.FontWeight = FontWeight.SemiBold;
                });
                AddBoundText(context, grid, 3, XamlIlHelpers.mjr(), textBlock =>
                {
                    textBlock.TextAlignment = TextAlignment.Right;
                    textBlock.FontWeight = FontWeight.SemiBold;
                });

                context.PopParent();
                ((ISupportInitialize)grid).EndInit();
                return grid;
            }

            public static object Build_5(IServiceProvider e)
            {
                XamlIlContext.Context<ReferenceDetailWorkspaceView> context = CreateContext(e);
                Grid grid = new Grid();
                context.IntermediateRoot = grid;
                ((ISupportInitialize)grid).BeginInit();
                context.PushParent(grid);
                // The star column is in the middle here: a 500px row leaves 500 - 130 - 100 - 2×12
                // = 246px for the stack.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(130.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(100.0, GridUnitType.Pixel))
                };
                grid.ColumnSpacing = 12.0;
                grid.Margin = new Thickness(0.0, 0.0, 0.0, 10.0);

                // A null column leaves this text in column 0, the 130px column.
                AddBoundText(context, grid, null, XamlIlHelpers.muu(), textBlock =>
                {
                    textBlock.Classes.Add("muted");
                });

                StackPanel stackPanel = new StackPanel();
                ((ISupportInitialize)stackPanel).BeginInit();
                grid.Children.Add(stackPanel);
                context.PushParent(stackPanel);
                // Unlike the stack in Build_4, this one is placed explicitly in the star column.
                Grid.SetColumn(stackPanel, 1);
                AddBoundText(context, stackPanel, null, XamlIlHelpers.mul(), textBlock =>
                {
                    textBlock.FontWeight = FontWeight.SemiBold;
                });
                AddBoundText(context, stackPanel, null, XamlIlHelpers.muo(), textBlock =>
                {
                    textBlock.Classes.Add("muted");
                    // Wrapping instead of trimming lets the row grow taller for long text, with
                    // the star column setting the wrap width.
                    textBlock.TextWrapping = TextWrapping.Wrap;
                });
                context.PopParent();
                ((ISupportInitialize)stackPanel).EndInit();

                AddBoundText(context, grid, 2, XamlIlHelpers.mur(), textBlock =>
                {
                    textBlock.Classes.Add("muted");
                });

                context.PopParent();
                ((ISupportInitialize)grid).EndInit();
                return grid;
            }

            /// <summary>
            /// Shared by both builders, which ignore the returned block. The block is added to its
            /// parent and pushed before binding, so the context reflects its place in the tree.
            /// </summary>
            private static TextBlock AddBoundText(
                XamlIlContext.Context<ReferenceDetailWorkspaceView> context,
                Panel parent,
                int? column,
                IPropertyInfo property,
                Action<TextBlock> configure)
            {
                TextBlock textBlock = new TextBlock();
                ((ISupportInitialize)textBlock).BeginInit();
                parent.Children.Add(textBlock);
                context.PushParent(textBlock);
                if (column.HasValue)
                {
                    Grid.SetColumn(textBlock, column.Value);
                }

                // The path has one step: it reads the given property from the data context and
                // tracks changes through INotifyPropertyChanged.
                CompiledBindingExtension binding = new CompiledBindingExtension(
                    new CompiledBindingPathBuilder(1)
                        .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build());
                // The target property is set only around ProvideValue and cleared afterwards, so a
                // later call on the shared context does not see Text as its target.
                context.ProvideTargetProperty = TextBlock.TextProperty;
                CompiledBindingExtension provided = binding.ProvideValue(context);
                context.ProvideTargetProperty = null;
                textBlock.Bind(TextBlock.TextProperty, provided, null);

                // The configure action runs after the binding but before EndInit, so classes and
                // font settings are in place before initialization completes.
                configure(textBlock);
                context.PopParent();
                ((ISupportInitialize)textBlock).EndInit();
                return textBlock;
            }
        }
    }
}
