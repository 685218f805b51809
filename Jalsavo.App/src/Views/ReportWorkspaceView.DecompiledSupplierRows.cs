/*
 * Builds the visual tree for one list row: a Border with a top rule wraps an eight-column Grid
 * holding a stacked text block, six right-aligned value cells and three buttons labelled Supplier,
 * Bills and Statement. Text and colours bind to the row's own data context, while visibility flags
 * and button commands bind through the element named "Root" to the view's data context. Every
 * control is opened with Begin and closed with End, so the shared context's parent stack grows and
 * shrinks in step with the nesting. The finished Border is returned as the row's root.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;

namespace Jalsavo.App.Views;

public partial class ReportWorkspaceView : UserControl
{
    private partial class XamlClosure_24
    {
        /// <summary>
        /// Each call builds a new, independent tree, so every row gets its own controls and
        /// bindings.
        /// </summary>
        public static object Build_2(IServiceProvider serviceProvider)
        {
            // The context holds the name scope, the parent stack and the current target property
            // that every markup extension below reads.
            var context = CreateContext(serviceProvider);

            // BeginInit runs before the control joins its parent so that property sets are batched
            // until EndInit, and pushing the control makes it the parent that later extensions
            // see; each Begin must be matched by one End.
            T Begin<T>(T control, Panel parent) where T : Control
            {
                ((ISupportInitialize)control).BeginInit();
                parent.Children.Add(control);
                context.PushParent(control);
                return control;
            }

            // Pops before EndInit, so calls must close in reverse order of opening, or later
            // children would resolve against the wrong parent.
            void End(Control control)
            {
                context.PopParent();
                ((ISupportInitialize)control).EndInit();
            }

            // A one-step path from the control's inherited data context, the row item, read
            // through a property-changed accessor so the cell updates when the item raises the
            // change.
            CompiledBindingExtension RowBinding(IPropertyInfo property) =>
                new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());

            // Finds the element named "Root" in the name scope, reads its DataContext as an
            // Avalonia property, then reads the given property from that object, so a row can
            // reach view-level state.
            CompiledBindingExtension RootBinding(IPropertyInfo property) =>
                new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                    .ElementName(context.AvaloniaNameScope, "Root")
                    .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());

            // The target property is set only around ProvideValue so the extension knows what it
            // binds, then cleared so a later extension cannot see a stale target.
            void Apply(AvaloniaObject target, AvaloniaProperty property, CompiledBindingExtension binding)
            {
                context.ProvideTargetProperty = property;
                CompiledBindingExtension provided = binding.ProvideValue(context);
                context.ProvideTargetProperty = null;
                target.Bind(property, provided, null);
            }

            // An empty-path binding, so the parameter is the row's whole data context, the item
            // itself.
            void BindCommandParameter(Button button)
            {
                var parameterBinding = new CompiledBindingExtension();
                context.ProvideTargetProperty = Button.CommandParameterProperty;
                CompiledBindingExtension provided = parameterBinding.ProvideValue(context);
                context.ProvideTargetProperty = null;
                XamlDynamicSetters.tww(button, provided);
            }

            var border = new Border();
            // Set before any child is created so lookups made during the build resolve from this
            // border.
            context.IntermediateRoot = border;
            ((ISupportInitialize)border).BeginInit();
            context.PushParent(border);
            // Resolved once, here, through the context.
            var borderBrushResource = new StaticResourceExtension("BorderBrush");
            context.ProvideTargetProperty = Border.BorderBrushProperty;
            object borderBrush = borderBrushResource.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.twu(border, borderBrush);
            // A one-pixel line on the top edge only separates each row from the one above.
            border.BorderThickness = new Thickness(0, 1, 0, 0);
            border.Padding = new Thickness(0, 10, 0, 10);

            var grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            border.Child = grid;
            context.PushParent(grid);
            // Column 0 takes the remaining width; the fixed columns total 940 px, and seven 10 px
            // gaps add 70, so a row 1400 px wide leaves 390 px for column 0.
            var columns = new ColumnDefinitions { Capacity = 8 };
            columns.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(140, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(210, GridUnitType.Pixel)));
            grid.ColumnDefinitions = columns;
            grid.ColumnSpacing = 10;

            // No column is set, so this panel sits in column 0.
            var details = Begin(new StackPanel(), grid);

            var titleText = Begin(new TextBlock(), details);
            Apply(titleText, TextBlock.TextProperty, RowBinding(XamlIlHelpers.swp()));
            titleText.FontWeight = FontWeight.SemiBold;
            End(titleText);

            var secondText = Begin(new TextBlock(), details);
            Apply(secondText, TextBlock.TextProperty, RowBinding(XamlIlHelpers.sws()));
            secondText.Classes.Add("muted");
            // Visibility follows a view-level flag, so it shows or hides this line on every row at
            // once.
            Apply(secondText, Visual.IsVisibleProperty, RootBinding(XamlIlHelpers.pxn()));
            End(secondText);

            var thirdText = Begin(new TextBlock(), details);
            Apply(thirdText, TextBlock.TextProperty, RowBinding(XamlIlHelpers.swu()));
            thirdText.Classes.Add("muted");
            Apply(thirdText, Visual.IsVisibleProperty, RootBinding(XamlIlHelpers.pxq()));
            End(thirdText);

            var noteText = Begin(new TextBlock(), details);
            Apply(noteText, TextBlock.TextProperty, RowBinding(XamlIlHelpers.sww()));
            noteText.Classes.Add("muted");
            // Wrapping lets long notes grow the row's height instead of being cut off inside the
            // star column.
            noteText.TextWrapping = TextWrapping.Wrap;
            End(noteText);

            End(details);

            // Columns 1 to 5 are right-aligned so values line up at the right edge of their
            // fixed-width columns.
            var column1Text = Begin(new TextBlock(), grid);
            Grid.SetColumn(column1Text, 1);
            Apply(column1Text, TextBlock.TextProperty, RowBinding(XamlIlHelpers.swy()));
            column1Text.TextAlignment = TextAlignment.Right;
            column1Text.FontWeight = FontWeight.SemiBold;
            End(column1Text);

            var column2Text = Begin(new TextBlock(), grid);
            Grid.SetColumn(column2Text, 2);
            Apply(column2Text, TextBlock.TextProperty, RowBinding(XamlIlHelpers.sxa()));
            column2Text.TextAlignment = TextAlignment.Right;
            column2Text.FontWeight = FontWeight.SemiBold;
            // The colour is bound per row, so each item chooses its own foreground.
            Apply(column2Text, TextBlock.ForegroundProperty, RowBinding(XamlIlHelpers.sxc()));
            End(column2Text);

            var column3Text = Begin(new TextBlock(), grid);
            Grid.SetColumn(column3Text, 3);
            Apply(column3Text, TextBlock.TextProperty, RowBinding(XamlIlHelpers.sxe()));
            column3Text.TextAlignment = TextAlignment.Right;
            column3Text.FontWeight = FontWeight.SemiBold;
            Apply(column3Text, TextBlock.ForegroundProperty, RowBinding(XamlIlHelpers.sxg()));
            End(column3Text);

            var column4Text = Begin(new TextBlock(), grid);
            Grid.SetColumn(column4Text, 4);
            Apply(column4Text, TextBlock.TextProperty, RowBinding(XamlIlHelpers.sxi()));
            column4Text.TextAlignment = TextAlignment.Right;
            column4Text.FontWeight = FontWeight.SemiBold;
            Apply(column4Text, TextBlock.ForegroundProperty, RowBinding(XamlIlHelpers.sxk()));
            End(column4Text);

            var column5Text = Begin(new TextBlock(), grid);
            Grid.SetColumn(column5Text, 5);
            Apply(column5Text, TextBlock.TextProperty, RowBinding(XamlIlHelpers.sxm()));
            column5Text.TextAlignment = TextAlignment.Right;
            column5Text.FontWeight = FontWeight.SemiBold;
            End(column5Text);

            var column6Text = Begin(new TextBlock(), grid);
            Grid.SetColumn(column6Text, 6);
            Apply(column6Text, TextBlock.TextProperty, RowBinding(XamlIlHelpers.sxo()));
            column6Text.TextAlignment = TextAlignment.Right;
            Apply(column6Text, TextBlock.ForegroundProperty, RowBinding(XamlIlHelpers.sxq()));
            // Hiding this cell leaves its 110 px column in place, because that width is fixed in
            // pixels.
            Apply(column6Text, Visual.IsVisibleProperty, RootBinding(XamlIlHelpers.pxk()));
            End(column6Text);

            // The three buttons sit side by side, 6 px apart, in the 210 px last column.
            var actions = Begin(new StackPanel(), grid);
            Grid.SetColumn(actions, 7);
            actions.Orientation = Orientation.Horizontal;
            actions.Spacing = 6;

            var supplierButton = Begin(new Button(), actions);
            supplierButton.Classes.Add("secondary");
            supplierButton.Content = "Supplier";
            // The command comes from the root's data context and the parameter is the row item, so
            // one command serves every row and tells them apart by its argument.
            Apply(supplierButton, Button.CommandProperty, RootBinding(XamlIlHelpers.sxs()));
            BindCommandParameter(supplierButton);
            End(supplierButton);

            var billsButton = Begin(new Button(), actions);
            billsButton.Classes.Add("secondary");
            billsButton.Content = "Bills";
            Apply(billsButton, Button.CommandProperty, RootBinding(XamlIlHelpers.sxu()));
            BindCommandParameter(billsButton);
            End(billsButton);

            var statementButton = Begin(new Button(), actions);
            statementButton.Classes.Add("secondary");
            statementButton.Content = "Statement";
            Apply(statementButton, Button.CommandProperty, RootBinding(XamlIlHelpers.sxw()));
            BindCommandParameter(statementButton);
            End(statementButton);

            // Closes in the reverse of opening order; the border was opened by hand, without
            // Begin, but End pops and finishes it the same way.
            End(actions);
            End(grid);
            End(border);
            return border;
        }
    }
}
