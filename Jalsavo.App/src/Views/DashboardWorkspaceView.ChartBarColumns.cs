/*
 * Builds three control trees for the dashboard's bar chart directly in code, each from a static
 * method that takes a service provider and returns the root as an object. Build_28 makes a one-row
 * panel, Build_27 makes a single chart column (a caption above a clickable bar), and Build_29
 * makes a small centred label. Each method gets a context from CreateContext, brackets its root
 * with BeginInit/EndInit, and pushes each parent onto that context while its child values and
 * bindings are provided. Pushes and pops must therefore stay paired and nested in reverse order.
 */
#pragma warning disable CA2248

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Markup.Xaml;
namespace Jalsavo.App.Views;

public partial class DashboardWorkspaceView : UserControl
{
    private partial class XamlClosure_7
    {
        /// <summary>
        /// Builds a two-row Grid with a caption on top and a borderless button holding the bar
        /// below. Caption text, tooltip, bar height and bar fill all bind to the current data
        /// context. The command binds through the element named Root, so a click runs an outer
        /// command and passes the column's own data as the parameter.
        /// </summary>
        public static object Build_27(System.IServiceProvider e)
        {
            // The context carries the service provider, the parent stack and the name scope, and
            // every binding below reads from it during ProvideValue.
            CompiledAvaloniaXaml.XamlIlContext.Context<Jalsavo.App.Views.DashboardWorkspaceView> context = CreateContext(e);
            context.IntermediateRoot = new Avalonia.Controls.Grid();
            object root = context.IntermediateRoot;
            ((System.ComponentModel.ISupportInitialize)root).BeginInit();
            // grid, gridPanel and gridTarget all refer to the same root Grid; the separate locals
            // only differ in the type they are cast to.
            Avalonia.Controls.Grid grid = (Avalonia.Controls.Grid)root;
            context.PushParent(grid);
            object rootObject = root;
            Avalonia.Controls.Grid gridPanel = grid;
            Avalonia.Controls.Grid gridTarget = grid;
            // Row 0 is Auto, so it is exactly as tall as the caption needs. Row 1 is Star, so it
            // takes all remaining height, which is the space the bar grows into. Capacity 2
            // matches the two rows added.
            Avalonia.Controls.RowDefinitions rowDefinitions = new Avalonia.Controls.RowDefinitions();
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.RowDefinition>)rowDefinitions).Capacity = 2;
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.RowDefinition>)rowDefinitions).Add(new Avalonia.Controls.RowDefinition(new Avalonia.Controls.GridLength(0d, Avalonia.Controls.GridUnitType.Auto)));
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.RowDefinition>)rowDefinitions).Add(new Avalonia.Controls.RowDefinition(new Avalonia.Controls.GridLength(1d, Avalonia.Controls.GridUnitType.Star)));
            gridTarget.RowDefinitions = rowDefinitions;
            ((Avalonia.Layout.Layoutable)gridPanel).Margin = new Avalonia.Thickness(5, 0, 5, 0);
            Avalonia.Controls.Controls gridChildren = ((Avalonia.Controls.Panel)gridPanel).Children;
            // The caption is added to the grid's children before its properties and binding are
            // set. It lands in row 0 because Grid.SetRow is never called for it.
            Avalonia.Controls.TextBlock caption = new Avalonia.Controls.TextBlock();
            Avalonia.Controls.TextBlock captionInit = caption;
            ((System.ComponentModel.ISupportInitialize)caption).BeginInit();
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)gridChildren).Add(caption);
            Avalonia.Controls.TextBlock captionParent = captionInit;
            Avalonia.Controls.TextBlock captionNode = captionParent;
            // Pushing the caption makes it the current parent while its binding is provided. The
            // PopParent after its styling returns the stack to the grid.
            context.PushParent(captionNode);
            Avalonia.Controls.TextBlock captionText = captionNode;
            Avalonia.Controls.TextBlock captionStyled = captionNode;
            Avalonia.StyledProperty<string> textProperty = Avalonia.Controls.TextBlock.TextProperty;
            // The path has one step: the property given by npi(), read from the data context
            // through an INotifyPropertyChanged accessor, so the caption updates when that
            // property raises change notification.
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension captionBinding = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.npi(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<Jalsavo.App.Views.DashboardWorkspaceView> captionContext = context;
            // ProvideTargetProperty tells the extension which property it is being provided for.
            // It is reset to null straight after, so the next extension does not see a stale
            // target.
            context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension captionValue = captionBinding.ProvideValue((global::System.IServiceProvider)captionContext);
            context.ProvideTargetProperty = null;
            Avalonia.AvaloniaObjectExtensions.Bind((Avalonia.AvaloniaObject)captionText, (Avalonia.AvaloniaProperty)textProperty, (global::Avalonia.Data.IBinding)captionValue, (object)null);
            ((Avalonia.StyledElement)captionStyled).Classes.Add("muted");
            captionStyled.FontSize = 10;
            captionStyled.TextAlignment = Avalonia.Media.TextAlignment.Center;
            captionStyled.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            context.PopParent();
            ((System.ComponentModel.ISupportInitialize)captionInit).EndInit();
            Avalonia.Controls.Controls buttonChildren = ((Avalonia.Controls.Panel)gridPanel).Children;
            Avalonia.Controls.Button button = new Avalonia.Controls.Button();
            Avalonia.Controls.Button buttonInit = button;
            ((System.ComponentModel.ISupportInitialize)button).BeginInit();
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)buttonChildren).Add(button);
            Avalonia.Controls.Button buttonParent = buttonInit;
            Avalonia.Controls.Button buttonNode = buttonParent;
            context.PushParent(buttonNode);
            // Row 1 is the Star row, so the button fills whatever height the caption leaves.
            global::Avalonia.Controls.Grid.SetRow(buttonNode, 1);
            ((Avalonia.Controls.Primitives.TemplatedControl)buttonNode).Padding = new Avalonia.Thickness(0, 0, 0, 0);
            ((Avalonia.Controls.Primitives.TemplatedControl)buttonNode).Background = new Avalonia.Media.Immutable.ImmutableSolidColorBrush((uint)16777215);
            ((Avalonia.Controls.Primitives.TemplatedControl)buttonNode).BorderThickness = new Avalonia.Thickness(0, 0, 0, 0);
            ((Avalonia.Controls.ContentControl)buttonNode).HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            ((Avalonia.Controls.ContentControl)buttonNode).VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Bottom;
            ((Avalonia.Layout.Layoutable)buttonNode).VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch;
            Avalonia.Controls.Button buttonTarget = buttonNode;
            Avalonia.Controls.Button tipTarget = buttonNode;
            // The tooltip binds the data-context property given by npl(), with ToolTip.TipProperty
            // as the target during ProvideValue. It is then applied through XamlDynamicSetters.txe
            // instead of Bind.
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension tipBinding = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.npl(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<Jalsavo.App.Views.DashboardWorkspaceView> tipContext = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.ToolTip.TipProperty;
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension tipValue = tipBinding.ProvideValue((global::System.IServiceProvider)tipContext);
            context.ProvideTargetProperty = null;
            CompiledAvaloniaXaml.XamlDynamicSetters.txe(tipTarget, tipValue);
            Avalonia.Controls.Button commandTarget = buttonTarget;
            Avalonia.StyledProperty<System.Windows.Input.ICommand> commandProperty = Avalonia.Controls.Button.CommandProperty;
            // The command path starts at the element named "Root" in the context's name scope,
            // reads its DataContext, and then reads the property given by npn(). The command
            // therefore comes from Root's data context rather than from the column's own data.
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension commandBinding = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).ElementName(context.AvaloniaNameScope, "Root").Property((Avalonia.Data.Core.IPropertyInfo)Avalonia.StyledElement.DataContextProperty, new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)).Property(CompiledAvaloniaXaml.XamlIlHelpers.npn(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<Jalsavo.App.Views.DashboardWorkspaceView> commandContext = context;
            context.ProvideTargetProperty = Avalonia.Controls.Button.CommandProperty;
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension commandValue = commandBinding.ProvideValue((global::System.IServiceProvider)commandContext);
            context.ProvideTargetProperty = null;
            Avalonia.AvaloniaObjectExtensions.Bind((Avalonia.AvaloniaObject)commandTarget, (Avalonia.AvaloniaProperty)commandProperty, (global::Avalonia.Data.IBinding)commandValue, (object)null);
            Avalonia.Controls.Button parameterTarget = buttonTarget;
            // A binding with no path yields the data context itself, so the command receives this
            // column's whole data object as its parameter.
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension parameterBinding = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
            CompiledAvaloniaXaml.XamlIlContext.Context<Jalsavo.App.Views.DashboardWorkspaceView> parameterContext = context;
            context.ProvideTargetProperty = Avalonia.Controls.Button.CommandParameterProperty;
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension parameterValue = parameterBinding.ProvideValue((global::System.IServiceProvider)parameterContext);
            context.ProvideTargetProperty = null;
            CompiledAvaloniaXaml.XamlDynamicSetters.tww(parameterTarget, parameterValue);
            Avalonia.Controls.Button contentTarget = buttonTarget;
            Avalonia.Controls.Border bar = new Avalonia.Controls.Border();
            Avalonia.Controls.Border barInit = bar;
            ((System.ComponentModel.ISupportInitialize)bar).BeginInit();
            ((Avalonia.Controls.ContentControl)contentTarget).Content = bar;
            Avalonia.Controls.Border barParent = barInit;
            Avalonia.Controls.Border barNode = barParent;
            context.PushParent(barNode);
            ((Avalonia.Layout.Layoutable)barNode).Width = 44;
            Avalonia.Controls.Border barStyled = barNode;
            Avalonia.Controls.Border heightTarget = barNode;
            Avalonia.StyledProperty<double> heightProperty = Avalonia.Layout.Layoutable.HeightProperty;
            // Height binds to the property given by npq() and is used as a layout height. For
            // example, a value of 60 requests a bar 60 units tall, drawn up from the bottom of the
            // button.
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension heightBinding = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.npq(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<Jalsavo.App.Views.DashboardWorkspaceView> heightContext = context;
            context.ProvideTargetProperty = Avalonia.Layout.Layoutable.HeightProperty;
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension heightValue = heightBinding.ProvideValue((global::System.IServiceProvider)heightContext);
            context.ProvideTargetProperty = null;
            Avalonia.AvaloniaObjectExtensions.Bind((Avalonia.AvaloniaObject)heightTarget, (Avalonia.AvaloniaProperty)heightProperty, (global::Avalonia.Data.IBinding)heightValue, (object)null);
            Avalonia.Controls.Border backgroundTarget = barStyled;
            Avalonia.StyledProperty<global::Avalonia.Media.IBrush> backgroundProperty = Avalonia.Controls.Border.BackgroundProperty;
            // The fill binds to the property given by npt() on Border.BackgroundProperty, so each
            // bar can carry its own brush.
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension backgroundBinding = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.npt(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<Jalsavo.App.Views.DashboardWorkspaceView> backgroundContext = context;
            context.ProvideTargetProperty = Avalonia.Controls.Border.BackgroundProperty;
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension backgroundValue = backgroundBinding.ProvideValue((global::System.IServiceProvider)backgroundContext);
            context.ProvideTargetProperty = null;
            Avalonia.AvaloniaObjectExtensions.Bind((Avalonia.AvaloniaObject)backgroundTarget, (Avalonia.AvaloniaProperty)backgroundProperty, (global::Avalonia.Data.IBinding)backgroundValue, (object)null);
            // The corners are rounded by 4 on every side. Bottom alignment on the bar itself
            // matches the button's bottom content alignment.
            barStyled.CornerRadius = new Avalonia.CornerRadius(4, 4, 4, 4);
            ((Avalonia.Layout.Layoutable)barStyled).VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom;
            // The pops unwind in reverse order: bar, then button, then grid. Each pop is followed
            // by EndInit on the element just finished, so the root's EndInit runs last, once the
            // whole tree is complete.
            context.PopParent();
            ((System.ComponentModel.ISupportInitialize)barParent).EndInit();
            context.PopParent();
            ((System.ComponentModel.ISupportInitialize)buttonParent).EndInit();
            context.PopParent();
            ((System.ComponentModel.ISupportInitialize)rootObject).EndInit();
            return root;
        }

        /// <summary>
        /// Builds a UniformGrid fixed to one row, which lays its children side by side in
        /// equal-width cells. It starts with no children.
        /// </summary>
        public static object Build_28(System.IServiceProvider e)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<Jalsavo.App.Views.DashboardWorkspaceView> context = CreateContext(e);
            context.IntermediateRoot = new Avalonia.Controls.Primitives.UniformGrid();
            object root = context.IntermediateRoot;
            ((System.ComponentModel.ISupportInitialize)root).BeginInit();
            ((Avalonia.AvaloniaObject)root).SetValue<int>(Avalonia.Controls.Primitives.UniformGrid.RowsProperty, 1, global::Avalonia.Data.BindingPriority.Template);
            ((System.ComponentModel.ISupportInitialize)root).EndInit();
            return root;
        }

        /// <summary>
        /// Builds one TextBlock whose text is its data context, styled like the column caption in
        /// Build_27.
        /// </summary>
        public static object Build_29(System.IServiceProvider e)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<Jalsavo.App.Views.DashboardWorkspaceView> context = CreateContext(e);
            context.IntermediateRoot = new Avalonia.Controls.TextBlock();
            object root = context.IntermediateRoot;
            ((System.ComponentModel.ISupportInitialize)root).BeginInit();
            Avalonia.Controls.TextBlock label = (Avalonia.Controls.TextBlock)root;
            context.PushParent(label);
            object rootObject = root;
            Avalonia.Controls.TextBlock labelStyled = label;
            Avalonia.Controls.TextBlock labelTarget = label;
            Avalonia.StyledProperty<string> textProperty = Avalonia.Controls.TextBlock.TextProperty;
            // An empty binding path binds Text to the data context itself, so the label shows that
            // object as its text.
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension textBinding = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
            CompiledAvaloniaXaml.XamlIlContext.Context<Jalsavo.App.Views.DashboardWorkspaceView> textContext = context;
            context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension textValue = textBinding.ProvideValue((global::System.IServiceProvider)textContext);
            context.ProvideTargetProperty = null;
            Avalonia.AvaloniaObjectExtensions.Bind((Avalonia.AvaloniaObject)labelTarget, (Avalonia.AvaloniaProperty)textProperty, (global::Avalonia.Data.IBinding)textValue, (object)null);
            ((Avalonia.StyledElement)labelStyled).Classes.Add("section-kicker");
            labelStyled.FontSize = 10;
            labelStyled.TextAlignment = Avalonia.Media.TextAlignment.Center;
            labelStyled.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            // This single PopParent matches the single PushParent on the label, leaving the
            // context's parent stack as it was before EndInit runs on the root.
            context.PopParent();
            ((System.ComponentModel.ISupportInitialize)rootObject).EndInit();
            return root;
        }
    }
}
