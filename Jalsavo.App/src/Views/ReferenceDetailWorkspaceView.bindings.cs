/*
 * Builds, in code, a three-column Grid that shows a muted text, a semi-bold text in the main text
 * brush, and two buttons side by side, all fed by compiled bindings. Build_10 turns the incoming
 * service provider into a context, creates each element in document order and returns the finished
 * Grid. Every element is added to its parent, then has its properties set between BeginInit and
 * EndInit while it sits on the context's parent stack. Both button commands are read from the
 * DataContext of the element named "Root", and each button's CommandParameter comes from the
 * empty-path binding set on it.
 */
namespace Jalsavo.App.Views
{
    public partial class ReferenceDetailWorkspaceView : global::Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_23
        {
            /// <summary>
            /// Each call builds a fresh Grid with new children, so nothing is shared between calls
            /// except what param supplies, such as resources and the name scope that "Root" is
            /// looked up in.
            /// </summary>
            public static object Build_10(global::System.IServiceProvider param)
            {
                // The context carries the parent stack, the name scope and the current target
                // property. Every later step reads or changes this single object, so it must exist
                // before any element is built.
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Jalsavo.App.Views.ReferenceDetailWorkspaceView> context = CreateContext(param);

                // Local helper that runs one markup extension's ProvideValue with the context as
                // its service provider, so the extension can see which property it is filling.
                TValue Provide<TValue>(object property, global::System.Func<global::System.IServiceProvider, TValue> provideValue)
                {
                    // Set just before the call because an extension may query the target property
                    // while it builds its value, for example to decide what kind of value it
                    // returns.
                    context.ProvideTargetProperty = property;
                    TValue value = provideValue(context);
                    // Cleared afterwards so a later extension, or code that reads the context
                    // outside Provide, never sees a target property left over from an earlier one.
                    context.ProvideTargetProperty = null;
                    return value;
                }

                // The Grid is stored on the context as IntermediateRoot before any child exists,
                // so extensions run during the build can reach the root, and the method returns it
                // at the end.
                context.IntermediateRoot = new global::Avalonia.Controls.Grid();
                {
                    // BeginInit on the Grid is matched by the EndInit just before the return, so
                    // the Grid's initialization only completes after all descendants have finished
                    // theirs.
                    global::Avalonia.Controls.Grid target = (global::Avalonia.Controls.Grid)context.IntermediateRoot;
                    ((global::System.ComponentModel.ISupportInitialize)target).BeginInit();
                    {
                        global::Avalonia.Controls.Grid source = (global::Avalonia.Controls.Grid)context.IntermediateRoot;
                        // Pushing the Grid makes it the innermost ancestor seen by the extensions
                        // provided for its children. This includes the StaticResource lookups for
                        // "PrimaryTextBrush" further down.
                        context.PushParent(source);
                        // The Grid gets columns "170,*,Auto", 12 units between columns and a
                        // bottom margin of 7. For a 600-wide grid whose buttons need 80, column 0
                        // is 170, column 2 is 80, and column 1 receives 600 − 170 − 80 − 2×12 =
                        // 326.
                        global::Avalonia.Controls.Grid source__ParentsStackForChildren_0 = source;
                        {
                            ((global::Avalonia.Controls.Grid)source__ParentsStackForChildren_0).ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions("170,*,Auto");
                        }
                        ((global::Avalonia.Controls.Grid)source__ParentsStackForChildren_0).ColumnSpacing = 12;
                        ((global::Avalonia.Layout.Layoutable)source__ParentsStackForChildren_0).Margin = new global::Avalonia.Thickness(0, 0, 0, 7);
                        {
                            // Children are added to this collection in order. Only the second and
                            // third call Grid.SetColumn, so the first text stays in column 0.
                            global::Avalonia.Controls.Controls _localParents_0 = ((global::Avalonia.Controls.Panel)source__ParentsStackForChildren_0).Children;
                            // First text: its Text is bound to a property of the current
                            // DataContext through an INotifyPropertyChanged accessor, so it
                            // updates when that property raises a change.
                            global::Avalonia.Controls.TextBlock target_1 = new global::Avalonia.Controls.TextBlock();
                            ((global::System.ComponentModel.ISupportInitialize)target_1).BeginInit();
                            // The child is attached to the Grid right after BeginInit and before
                            // its properties are set, so bindings and styles act on an element
                            // that already has its parent.
                            _localParents_0.Add(target_1);
                            {
                                global::Avalonia.Controls.TextBlock source_1 = target_1;
                                // Each push is paired with the PopParent below. A missing pop
                                // would leave this TextBlock on the stack as the ancestor of every
                                // later sibling.
                                context.PushParent(source_1);
                                {
                                    global::Avalonia.Controls.TextBlock target_2 = source_1;
                                    global::Avalonia.Controls.TextBlock source__ParentsStackForChildren_2 = target_2;
                                    {
                                        ((global::Avalonia.AvaloniaObject)target_2).Bind(global::Avalonia.Controls.TextBlock.TextProperty, Provide(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.qle(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue), null);
                                        ((global::Avalonia.StyledElement)source__ParentsStackForChildren_2).Classes.Add("muted");
                                        ((global::Avalonia.Controls.TextBlock)source__ParentsStackForChildren_2).TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
                                    }
                                }
                                // Popped before EndInit, matching the order used for every element
                                // in this method.
                                context.PopParent();
                                ((global::System.ComponentModel.ISupportInitialize)target_1).EndInit();
                            }
                            // Second text, set in column 1 with SetColumn. It has its own compiled
                            // binding on a separate property path, semi-bold weight and wrapping,
                            // so long values grow in height rather than overflowing the star
                            // column.
                            global::Avalonia.Controls.TextBlock target_3 = new global::Avalonia.Controls.TextBlock();
                            ((global::System.ComponentModel.ISupportInitialize)target_3).BeginInit();
                            _localParents_0.Add(target_3);
                            {
                                global::Avalonia.Controls.TextBlock source_2 = target_3;
                                context.PushParent(source_2);
                                {
                                    global::Avalonia.Controls.TextBlock target_4 = source_2;
                                    global::Avalonia.Controls.TextBlock source__ParentsStackForChildren_4 = target_4;
                                    {
                                        global::Avalonia.Controls.Grid.SetColumn(target_4, 1);
                                        ((global::Avalonia.AvaloniaObject)target_4).Bind(global::Avalonia.Controls.TextBlock.TextProperty, Provide(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.qlh(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue), null);
                                        ((global::Avalonia.Controls.TextBlock)source__ParentsStackForChildren_4).FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
                                        // The foreground comes from the StaticResource
                                        // "PrimaryTextBrush", provided with ForegroundProperty as
                                        // the target and passed to twt together with this
                                        // TextBlock.
                                        global::Avalonia.Controls.TextBlock target_5 = (global::Avalonia.Controls.TextBlock)source__ParentsStackForChildren_4;
                                        // The resource is looked up at this point, while the
                                        // TextBlock and the Grid are on the parent stack, so it
                                        // must be reachable from them or from param's resources.
                                        global::CompiledAvaloniaXaml.XamlDynamicSetters.twt(target_5, Provide(global::Avalonia.Controls.TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("PrimaryTextBrush").ProvideValue));
                                        ((global::Avalonia.Controls.TextBlock)source__ParentsStackForChildren_4).TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
                                    }
                                }
                                // Closes the second text's scope. After this the parent stack
                                // again holds only the Grid.
                                context.PopParent();
                                ((global::System.ComponentModel.ISupportInitialize)target_3).EndInit();
                            }
                            // A horizontal StackPanel with 6 units between items, placed in the
                            // Auto column 2, so the width of that column is set by the two buttons
                            // together.
                            global::Avalonia.Controls.StackPanel target_6 = new global::Avalonia.Controls.StackPanel();
                            ((global::System.ComponentModel.ISupportInitialize)target_6).BeginInit();
                            _localParents_0.Add(target_6);
                            {
                                global::Avalonia.Controls.StackPanel source_4 = target_6;
                                // Pushed so that both buttons, and the Path inside the second one,
                                // see the StackPanel and the Grid as ancestors.
                                context.PushParent(source_4);
                                global::Avalonia.Controls.StackPanel source__ParentsStackForChildren_5 = source_4;
                                {
                                    global::Avalonia.Controls.Grid.SetColumn(source_4, 2);
                                    ((global::Avalonia.Controls.StackPanel)source__ParentsStackForChildren_5).Orientation = global::Avalonia.Layout.Orientation.Horizontal;
                                    ((global::Avalonia.Controls.StackPanel)source__ParentsStackForChildren_5).Spacing = 6;
                                    {
                                        // Buttons are added in this order, so "Open" sits left of
                                        // the second button.
                                        global::Avalonia.Controls.Controls _localParents_1 = ((global::Avalonia.Controls.Panel)source__ParentsStackForChildren_5).Children;
                                        // First button: content is the literal text "Open" and it
                                        // carries the "secondary" style class.
                                        global::Avalonia.Controls.Button target_7 = new global::Avalonia.Controls.Button();
                                        ((global::System.ComponentModel.ISupportInitialize)target_7).BeginInit();
                                        _localParents_1.Add(target_7);
                                        {
                                            global::Avalonia.Controls.Button source_5 = target_7;
                                            context.PushParent(source_5);
                                            global::Avalonia.Controls.Button source__ParentsStackForChildren_7 = source_5;
                                            {
                                                ((global::Avalonia.StyledElement)source__ParentsStackForChildren_7).Classes.Add("secondary");
                                                ((global::Avalonia.Controls.ContentControl)source__ParentsStackForChildren_7).Content = "Open";
                                                // The command is found by name: "Root" is looked up
                                                // in context.AvaloniaNameScope, then its DataContext
                                                // is read, then the srz property on that object. The
                                                // command therefore does not depend on this button's
                                                // own DataContext.
                                                global::Avalonia.Controls.Button target_8 = (global::Avalonia.Controls.Button)source__ParentsStackForChildren_7;
                                                ((global::Avalonia.AvaloniaObject)target_8).Bind(global::Avalonia.Controls.Button.CommandProperty, Provide(global::Avalonia.Controls.Button.CommandProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).ElementName(context.AvaloniaNameScope, "Root").Property(global::Avalonia.StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.srz(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue), null);
                                                // The CommandParameter comes from a
                                                // CompiledBindingExtension with no path, which
                                                // refers to the button's current DataContext itself.
                                                // It is provided with CommandParameterProperty as
                                                // the target and passed to tww.
                                                global::Avalonia.Controls.Button target_9 = (global::Avalonia.Controls.Button)source__ParentsStackForChildren_7;
                                                global::CompiledAvaloniaXaml.XamlDynamicSetters.tww(target_9, Provide(global::Avalonia.Controls.Button.CommandParameterProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension().ProvideValue));
                                                // IsVisible is bound to the ssb property of the
                                                // button's DataContext, so the button can be hidden
                                                // when that value is false.
                                                global::Avalonia.Controls.Button target_10 = (global::Avalonia.Controls.Button)source__ParentsStackForChildren_7;
                                                ((global::Avalonia.AvaloniaObject)target_10).Bind(global::Avalonia.Visual.IsVisibleProperty, Provide(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ssb(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue), null);
                                                // The tooltip is provided with ToolTip.TipProperty
                                                // as the target and handed to txe. Its binding uses
                                                // the ssd path.
                                                global::Avalonia.Controls.Button target_11 = (global::Avalonia.Controls.Button)source__ParentsStackForChildren_7;
                                                global::CompiledAvaloniaXaml.XamlDynamicSetters.txe(target_11, Provide(global::Avalonia.Controls.ToolTip.TipProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ssd(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue));
                                                // The automation name is bound to the same ssd path
                                                // as the tooltip, so assistive tools announce the
                                                // text a pointer user sees on hover.
                                                global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)source__ParentsStackForChildren_7, global::Avalonia.Automation.AutomationProperties.NameProperty, Provide(global::Avalonia.Automation.AutomationProperties.NameProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ssd(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue), null);
                                            }
                                            // Ends the first button's scope before the second
                                            // button is created in the same StackPanel.
                                            context.PopParent();
                                            ((global::System.ComponentModel.ISupportInitialize)target_7).EndInit();
                                        }
                                        // Second button, with the "sensitive-reveal" style class.
                                        // Its content is a 14×14 Path instead of text, so the
                                        // bound tooltip and automation name are its only text.
                                        global::Avalonia.Controls.Button target_12 = new global::Avalonia.Controls.Button();
                                        ((global::System.ComponentModel.ISupportInitialize)target_12).BeginInit();
                                        _localParents_1.Add(target_12);
                                        {
                                            // source_5 is declared again here. This is allowed
                                            // because the earlier source_5 belongs to the first
                                            // button's closed block.
                                            global::Avalonia.Controls.Button source_5 = target_12;
                                            context.PushParent(source_5);
                                            global::Avalonia.Controls.Button source__ParentsStackForChildren_8 = source_5;
                                            {
                                                ((global::Avalonia.StyledElement)source__ParentsStackForChildren_8).Classes.Add("sensitive-reveal");
                                                // The command path takes four steps: the element
                                                // "Root", its DataContext, then otu, then rrv on
                                                // that result. If otu yields null, the binding
                                                // cannot reach rrv and Command gets no command from
                                                // it.
                                                global::Avalonia.Controls.Button target_13 = (global::Avalonia.Controls.Button)source__ParentsStackForChildren_8;
                                                ((global::Avalonia.AvaloniaObject)target_13).Bind(global::Avalonia.Controls.Button.CommandProperty, Provide(global::Avalonia.Controls.Button.CommandProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).ElementName(context.AvaloniaNameScope, "Root").Property(global::Avalonia.StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.otu(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.rrv(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue), null);
                                                // As with "Open", the parameter is the button's own
                                                // DataContext via an empty-path binding, so both
                                                // commands receive the same object.
                                                global::Avalonia.Controls.Button target_14 = (global::Avalonia.Controls.Button)source__ParentsStackForChildren_8;
                                                global::CompiledAvaloniaXaml.XamlDynamicSetters.tww(target_14, Provide(global::Avalonia.Controls.Button.CommandParameterProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension().ProvideValue));
                                                // Visibility follows the rrx property of the
                                                // button's DataContext, which is a separate path
                                                // from the one controlling "Open".
                                                global::Avalonia.Controls.Button target_15 = (global::Avalonia.Controls.Button)source__ParentsStackForChildren_8;
                                                ((global::Avalonia.AvaloniaObject)target_15).Bind(global::Avalonia.Visual.IsVisibleProperty, Provide(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.rrx(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue), null);
                                                // Tooltip and automation name below both use the rrz
                                                // path, so they always show the same text for this
                                                // button.
                                                global::Avalonia.Controls.Button target_16 = (global::Avalonia.Controls.Button)source__ParentsStackForChildren_8;
                                                global::CompiledAvaloniaXaml.XamlDynamicSetters.txe(target_16, Provide(global::Avalonia.Controls.ToolTip.TipProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.rrz(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue));
                                                global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)source__ParentsStackForChildren_8, global::Avalonia.Automation.AutomationProperties.NameProperty, Provide(global::Avalonia.Automation.AutomationProperties.NameProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.rrz(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue), null);
                                                // The Path is created and set as the button's
                                                // Content before its own properties are filled. It
                                                // then gets its own push/pop and BeginInit/EndInit
                                                // inside the button's scope.
                                                global::Avalonia.Controls.Button target_17 = (global::Avalonia.Controls.Button)source__ParentsStackForChildren_8;
                                                global::Avalonia.Controls.Shapes.Path target_18 = new global::Avalonia.Controls.Shapes.Path();
                                                ((global::System.ComponentModel.ISupportInitialize)target_18).BeginInit();
                                                ((global::Avalonia.Controls.ContentControl)target_17).Content = target_18;
                                                {
                                                    global::Avalonia.Controls.Shapes.Path source_6 = target_18;
                                                    // Pushed so the StaticResource lookup for its Fill
                                                    // runs with the Path, the button, the StackPanel and
                                                    // the Grid on the parent stack.
                                                    context.PushParent(source_6);
                                                    global::Avalonia.Controls.Shapes.Path source__ParentsStackForChildren_9 = source_6;
                                                    {
                                                        ((global::Avalonia.Controls.Shapes.Path)source__ParentsStackForChildren_9).Data = global::Avalonia.Media.Geometry.Parse("M12,4 C7,4 3,7 1,12 C3,17 7,20 12,20 C17,20 21,17 23,12 C21,7 17,4 12,4 Z M12,8 A4,4 0 1 1 12,16 A4,4 0 0 1 12,8 Z");
                                                        // The geometry parsed just above comes from a fixed
                                                        // path string. Stretch.Uniform then scales it to fit
                                                        // the 14×14 box while keeping its aspect ratio.
                                                        global::Avalonia.Controls.Shapes.Path target_19 = ((global::Avalonia.Controls.Shapes.Path)source__ParentsStackForChildren_9);
                                                        global::Avalonia.Controls.Shapes.Path target_20 = target_19;
                                                        // The Fill uses the same "PrimaryTextBrush" resource
                                                        // as the second text's foreground. It is provided
                                                        // with FillProperty as the target and handed to txk.
                                                        global::CompiledAvaloniaXaml.XamlDynamicSetters.txk(target_20, Provide(global::Avalonia.Controls.Shapes.Shape.FillProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("PrimaryTextBrush").ProvideValue));
                                                        ((global::Avalonia.Controls.Shapes.Shape)target_19).Stretch = global::Avalonia.Media.Stretch.Uniform;
                                                        ((global::Avalonia.Layout.Layoutable)target_19).Width = 14;
                                                        ((global::Avalonia.Layout.Layoutable)target_19).Height = 14;
                                                    }
                                                }
                                                // Pops the Path. The button stays on the stack until
                                                // its own PopParent just below.
                                                context.PopParent();
                                                ((global::System.ComponentModel.ISupportInitialize)target_18).EndInit();
                                            }
                                            // Ends the second button after its content's EndInit,
                                            // so nested initialization finishes from the inside
                                            // out.
                                            context.PopParent();
                                            ((global::System.ComponentModel.ISupportInitialize)target_12).EndInit();
                                        }
                                    }
                                    // Pops the StackPanel once both buttons are complete. The Grid
                                    // is now the only element left on the stack.
                                    context.PopParent();
                                    ((global::System.ComponentModel.ISupportInitialize)target_6).EndInit();
                                }
                            }
                        }
                    }
                    // The last pop matches the very first push, so the parent stack is empty again
                    // before the Grid's EndInit runs.
                    context.PopParent();
                    ((global::System.ComponentModel.ISupportInitialize)target).EndInit();
                    // The Grid is returned as object through context.IntermediateRoot, so the
                    // caller must cast it to use it as a Grid.
                    return context.IntermediateRoot;
                }
            }
        }
    }
}
