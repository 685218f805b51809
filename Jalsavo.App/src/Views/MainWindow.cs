/*
 * Builds three Avalonia control trees in code: an entry row with name, email and include fields, a
 * one-line summary text, and a titled list of actions. Each builder creates new controls and links
 * their properties to data by property name, so values come from whatever data context the
 * returned control gets. Only the third builder uses the service provider, to look up a resource
 * and to pass it on to its item template.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class MainWindow
{
    private partial class XamlClosure_18
    {
        public static object Build_37(IServiceProvider e)
        {
            var root = new Grid();
            // The two star columns share the width left after the Auto column: at 600 px wide,
            // with a 92 px checkbox and two 8 px gaps, each text box gets (600-92-16)/2 = 246 px.
            root.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            };
            root.ColumnSpacing = 8;
            root.Margin = new Thickness(0, 0, 0, 8);

            var nameBox = new TextBox();
            // The name box gets no column, so it stays in column 0.
            root.Children.Add(nameBox);
            nameBox.Bind(TextBox.TextProperty, new Binding("NewName"));
            nameBox.Watermark = "Name";

            var emailBox = new TextBox();
            root.Children.Add(emailBox);
            Grid.SetColumn(emailBox, 1);
            emailBox.Bind(TextBox.TextProperty, new Binding("NewEmail"));
            emailBox.Watermark = "Email";

            var includeBox = new CheckBox();
            root.Children.Add(includeBox);
            Grid.SetColumn(includeBox, 2);
            includeBox.Content = "Include";
            includeBox.Bind(ToggleButton.IsCheckedProperty, new Binding("NewIncluded"));

            return root;
        }

        public static object Build_38(IServiceProvider e)
        {
            var root = new TextBlock();
            root.Bind(TextBlock.TextProperty, new Binding("SummaryText"));
            // A long summary is cut with an ellipsis rather than wrapped or overflowed.
            root.TextTrimming = TextTrimming.CharacterEllipsis;
            return root;
        }

        public static object Build_39(IServiceProvider e)
        {
            var root = new StackPanel();
            root.Spacing = 6;
            root.Margin = new Thickness(0, 0, 0, 12);

            var title = new TextBlock();
            root.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Label"));
            title.FontWeight = FontWeight.SemiBold;
            var foreground = new StaticResourceExtension("PrimaryTextBrush").ProvideValue(e);
            // The resource can resolve to a binding or a plain value, so the title uses Bind for a
            // binding and SetValue for anything else.
            if (foreground is IBinding foregroundBinding)
                title.Bind(TextBlock.ForegroundProperty, foregroundBinding);
            else
                title.SetValue(TextBlock.ForegroundProperty, foreground);

            var actions = new ItemsControl();
            root.Children.Add(actions);
            actions.Bind(ItemsControl.ItemsSourceProperty, new Binding("Actions"));
            var template = new DataTemplate();
            // Only items of this view-model type use this template.
            template.DataType = typeof(Jalsavo.App.ViewModels.InvoiceCapabilityActionViewModel);
            // Each item's controls come from Build_40, called later through a deferred factory
            // that gets the same provider.
            template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(Build_40, e);
            actions.ItemTemplate = template;

            return root;
        }
    }
}
