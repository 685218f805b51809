/*
 * Builds two row layouts by hand as Avalonia control trees, each returned as a Grid with a
 * 10-pixel bottom margin, and binds their text to the data context through one shared helper.
 * Build_5 makes a status row: a small muted caption on the left, a stacked heading, description
 * and hint in the middle, and a bordered pill with a label on the right. Build_6 makes a plainer
 * row of three text cells. Both builders first create a XAML context from the service provider and
 * reuse it for every binding and resource lookup in that tree.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class DocumentDetailWorkspaceView : UserControl
{
    private partial class XamlClosure_9
    {
        public static object Build_5(IServiceProvider e)
        {
            // One context serves every value provided in this tree, so each use sets its target
            // property first and clears it afterwards.
            CompiledAvaloniaXaml.XamlIlContext.Context<DocumentDetailWorkspaceView> context = CreateContext(e);

            // The side columns are fixed and the middle takes the rest; for a 600-pixel-wide row,
            // 600 - 240 - 2 * 12 spacing leaves 336 pixels for the details stack.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("120,*,120"),
                ColumnSpacing = 12d,
                Margin = new Thickness(0d, 0d, 0d, 10d)
            };

            var caption = new TextBlock
            {
                FontSize = 11d,
                TextWrapping = TextWrapping.Wrap
            };
            caption.Classes.Add("muted");
            BindProperty(context, caption, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.muu());
            grid.Children.Add(caption);

            var details = new StackPanel { Spacing = 2d };
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var heading = new TextBlock { FontWeight = FontWeight.SemiBold };
            BindProperty(context, heading, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.mul());
            // The resource extension reads the target property from the context, and clearing it
            // afterwards keeps it from leaking into the next ProvideValue call.
            context.ProvideTargetProperty = TextBlock.ForegroundProperty;
            object foreground = new StaticResourceExtension("PrimaryTextBrush").ProvideValue(context);
            context.ProvideTargetProperty = null;
            // The resource can come back either as a binding or as a plain value, so it is bound
            // in the first case and set directly in the second.
            if (foreground is IBinding foregroundBinding)
            {
                heading.Bind(TextBlock.ForegroundProperty, foregroundBinding);
            }
            else
            {
                heading.SetValue(TextBlock.ForegroundProperty, foreground);
            }
            details.Children.Add(heading);

            var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
            description.Classes.Add("muted");
            BindProperty(context, description, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.muo());
            details.Children.Add(description);

            var hint = new TextBlock
            {
                FontSize = 10d,
                TextWrapping = TextWrapping.Wrap
            };
            hint.Classes.Add("muted");
            BindProperty(context, hint, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.ojr());
            // Text and visibility come from two separate bindings, so the hint can hold text and
            // still be hidden.
            BindProperty(context, hint, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.ojt());
            details.Children.Add(hint);

            // Left and top alignment keep the pill sized to its text instead of stretching across
            // the 120-pixel column.
            var pill = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(pill, 2);
            pill.Classes.Add("status-pill");
            grid.Children.Add(pill);

            var pillText = new TextBlock
            {
                FontSize = 11d,
                FontWeight = FontWeight.SemiBold
            };
            BindProperty(context, pillText, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.mur());
            pill.Child = pillText;

            return grid;
        }

        public static object Build_6(IServiceProvider e)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<DocumentDetailWorkspaceView> context = CreateContext(e);

            // Only the star column wraps its text, as set below; the two fixed columns have no
            // wrapping.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("160,150,*"),
                ColumnSpacing = 12d,
                Margin = new Thickness(0d, 0d, 0d, 10d)
            };

            var firstColumn = new TextBlock { FontWeight = FontWeight.SemiBold };
            BindProperty(context, firstColumn, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.oka());
            grid.Children.Add(firstColumn);

            var secondColumn = new TextBlock();
            Grid.SetColumn(secondColumn, 1);
            secondColumn.Classes.Add("muted");
            BindProperty(context, secondColumn, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.okd());
            grid.Children.Add(secondColumn);

            var thirdColumn = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(thirdColumn, 2);
            thirdColumn.Classes.Add("muted");
            BindProperty(context, thirdColumn, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.okg());
            grid.Children.Add(thirdColumn);

            return grid;
        }

        /// <summary>
        /// Builds a single-step compiled binding path from the given property info, using an
        /// INotifyPropertyChanged accessor so the target can follow change notifications. It then
        /// provides the binding with the target property set on the context, clears that property,
        /// and attaches the result to the target.
        /// </summary>
        private static void BindProperty(
            CompiledAvaloniaXaml.XamlIlContext.Context<DocumentDetailWorkspaceView> context,
            AvaloniaObject target,
            AvaloniaProperty property,
            IPropertyInfo source)
        {
            var binding = new CompiledBindingExtension(
                new CompiledBindingPathBuilder(1)
                    .Property(source, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            context.ProvideTargetProperty = property;
            CompiledBindingExtension provided = binding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            target.Bind(property, provided);
        }
    }
}
