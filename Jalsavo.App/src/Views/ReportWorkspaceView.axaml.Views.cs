/*
 * Builds one row of a report table in code: a bordered eight-column grid whose first column stacks
 * a title, two optional detail lines and a wrapping note, followed by five right-aligned values, a
 * sixth value that can be hidden, and two buttons. Text and foreground bindings read from each
 * control's own data context, which is the row item. Visibility and the button commands read
 * instead from the data context of the element named "Root", so one view-level object controls
 * every row. Each button passes the row item itself as its command parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using System;

namespace Jalsavo.App.Views
{
    public partial class ReportWorkspaceView : UserControl
    {
        private partial class XamlClosure_24
        {
            /// <summary>
            /// Creates and returns a new control tree on each call, so each row gets its own
            /// controls.
            /// </summary>
            public static object Build_1(IServiceProvider serviceProvider)
            {
                // The name scope is kept so that RootBinding can find the element named "Root"
                // when its bindings resolve.
                INameScope nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

                // The path starts at the target control's DataContext and reads one property
                // through change notification, so the text updates when the row item raises a
                // change.
                CompiledBindingExtension DataBinding(IPropertyInfo property) =>
                    new CompiledBindingExtension(new CompiledBindingPathBuilder()
                        .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build());

                // The path goes from the element named "Root" to its DataContext and then to the
                // given property, so the value comes from the view-level context and not the row
                // item.
                CompiledBindingExtension RootBinding(IPropertyInfo property) =>
                    new CompiledBindingExtension(new CompiledBindingPathBuilder()
                        .ElementName(nameScope, "Root")
                        .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                        .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build());

                Border rootControl = new Border();
                // The brush is applied only when the resource resolves to an IBrush; otherwise the
                // border keeps its default brush.
                if (new StaticResourceExtension("BorderBrush").ProvideValue(serviceProvider) is IBrush borderBrush)
                {
                    rootControl.BorderBrush = borderBrush;
                }
                // Only the top edge is drawn, which gives a single dividing line above each row.
                rootControl.BorderThickness = new Thickness(0D, 1D, 0D, 0D);
                rootControl.Padding = new Thickness(0D, 10D, 0D, 10D);

                // Only the first column is star-sized, so it takes all width left after the fixed
                // columns and the spacing. The fixed columns sum to 5×120 + 110 + 150 = 860 and
                // the seven gaps add 70, so a 1330-wide row leaves 400 for the first column.
                Grid gridLayout = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("2*,120,120,120,120,120,110,150"),
                    ColumnSpacing = 10D
                };
                rootControl.Child = gridLayout;

                // No column is set, so this stack stays in column 0.
                StackPanel stackPanel = new StackPanel();
                gridLayout.Children.Add(stackPanel);

                TextBlock titleText = new TextBlock();
                stackPanel.Children.Add(titleText);
                titleText.Bind(TextBlock.TextProperty, DataBinding(CompiledAvaloniaXaml.XamlIlHelpers.sto()));
                titleText.FontWeight = FontWeight.SemiBold;

                TextBlock firstDetailText = new TextBlock();
                stackPanel.Children.Add(firstDetailText);
                firstDetailText.Bind(TextBlock.TextProperty, DataBinding(CompiledAvaloniaXaml.XamlIlHelpers.str()));
                firstDetailText.Classes.Add("muted");
                // This line's text comes from the row, but whether it shows depends on a property
                // of Root's context, which applies the same to every row.
                firstDetailText.Bind(Visual.IsVisibleProperty, RootBinding(CompiledAvaloniaXaml.XamlIlHelpers.pwk()));

                TextBlock secondDetailText = new TextBlock();
                stackPanel.Children.Add(secondDetailText);
                secondDetailText.Bind(TextBlock.TextProperty, DataBinding(CompiledAvaloniaXaml.XamlIlHelpers.stt()));
                secondDetailText.Classes.Add("muted");
                secondDetailText.Bind(Visual.IsVisibleProperty, RootBinding(CompiledAvaloniaXaml.XamlIlHelpers.pwn()));

                TextBlock noteText = new TextBlock();
                stackPanel.Children.Add(noteText);
                noteText.Bind(TextBlock.TextProperty, DataBinding(CompiledAvaloniaXaml.XamlIlHelpers.stv()));
                noteText.Classes.Add("muted");
                // Wrapping lets a long note grow the row's height instead of being cut off by the
                // first column's width.
                noteText.TextWrapping = TextWrapping.Wrap;

                TextBlock column1Text = new TextBlock();
                gridLayout.Children.Add(column1Text);
                // Columns 1 to 5 each hold one bold value aligned to the right, so the numbers
                // line up down the table.
                Grid.SetColumn(column1Text, 1);
                column1Text.Bind(TextBlock.TextProperty, DataBinding(CompiledAvaloniaXaml.XamlIlHelpers.stx()));
                column1Text.TextAlignment = TextAlignment.Right;
                column1Text.FontWeight = FontWeight.SemiBold;

                TextBlock column2Text = new TextBlock();
                gridLayout.Children.Add(column2Text);
                Grid.SetColumn(column2Text, 2);
                column2Text.Bind(TextBlock.TextProperty, DataBinding(CompiledAvaloniaXaml.XamlIlHelpers.stz()));
                column2Text.TextAlignment = TextAlignment.Right;
                column2Text.FontWeight = FontWeight.SemiBold;
                // The foreground is bound per row, so each item can set its own colour for this
                // value.
                column2Text.Bind(TextBlock.ForegroundProperty, DataBinding(CompiledAvaloniaXaml.XamlIlHelpers.sub()));

                TextBlock column3Text = new TextBlock();
                gridLayout.Children.Add(column3Text);
                Grid.SetColumn(column3Text, 3);
                column3Text.Bind(TextBlock.TextProperty, DataBinding(CompiledAvaloniaXaml.XamlIlHelpers.sud()));
                column3Text.TextAlignment = TextAlignment.Right;
                column3Text.FontWeight = FontWeight.SemiBold;
                column3Text.Bind(TextBlock.ForegroundProperty, DataBinding(CompiledAvaloniaXaml.XamlIlHelpers.suf()));

                TextBlock column4Text = new TextBlock();
                gridLayout.Children.Add(column4Text);
                Grid.SetColumn(column4Text, 4);
                column4Text.Bind(TextBlock.TextProperty, DataBinding(CompiledAvaloniaXaml.XamlIlHelpers.suh()));
                column4Text.TextAlignment = TextAlignment.Right;
                column4Text.FontWeight = FontWeight.SemiBold;
                column4Text.Bind(TextBlock.ForegroundProperty, DataBinding(CompiledAvaloniaXaml.XamlIlHelpers.suj()));

                TextBlock column5Text = new TextBlock();
                gridLayout.Children.Add(column5Text);
                Grid.SetColumn(column5Text, 5);
                column5Text.Bind(TextBlock.TextProperty, DataBinding(CompiledAvaloniaXaml.XamlIlHelpers.sul()));
                column5Text.TextAlignment = TextAlignment.Right;
                column5Text.FontWeight = FontWeight.SemiBold;

                TextBlock column6Text = new TextBlock();
                gridLayout.Children.Add(column6Text);
                Grid.SetColumn(column6Text, 6);
                column6Text.Bind(TextBlock.TextProperty, DataBinding(CompiledAvaloniaXaml.XamlIlHelpers.sun()));
                column6Text.TextAlignment = TextAlignment.Right;
                column6Text.Bind(TextBlock.ForegroundProperty, DataBinding(CompiledAvaloniaXaml.XamlIlHelpers.sup()));
                // This value is regular weight, not bold, and can be hidden for all rows at once
                // through Root's context.
                column6Text.Bind(Visual.IsVisibleProperty, RootBinding(CompiledAvaloniaXaml.XamlIlHelpers.pwh()));

                // The buttons sit side by side in the last column, which is 150 wide.
                StackPanel buttonPanel = new StackPanel();
                gridLayout.Children.Add(buttonPanel);
                Grid.SetColumn(buttonPanel, 7);
                buttonPanel.Orientation = Orientation.Horizontal;
                buttonPanel.Spacing = 6D;

                Button contactButton = new Button();
                buttonPanel.Children.Add(contactButton);
                contactButton.Classes.Add("secondary");
                contactButton.Content = "Contact";
                // The command belongs to Root's context, so one command serves every row.
                contactButton.Bind(Button.CommandProperty, RootBinding(CompiledAvaloniaXaml.XamlIlHelpers.sur()));
                // A binding with no path yields the DataContext itself, so the command receives
                // the whole row item.
                contactButton.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());

                Button invoicesButton = new Button();
                buttonPanel.Children.Add(invoicesButton);
                invoicesButton.Classes.Add("secondary");
                invoicesButton.Content = "Invoices";
                invoicesButton.Bind(Button.CommandProperty, RootBinding(CompiledAvaloniaXaml.XamlIlHelpers.sut()));
                invoicesButton.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());

                // Returns the outer Border as the root of the row.
                return rootControl;
            }
        }
    }
}
