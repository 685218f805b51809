/*
 * Builds, in code, a secondary-styled shortcut button with a 16-pixel icon beside a wrapping text
 * label, all bound to the item in its data context. Clicking runs a command taken from the named
 * root element's data context.
 */
using System;
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Jalsavo.App.ViewModels;

namespace Jalsavo.App.Views;

public partial class DashboardWorkspaceView : UserControl
{
    public DashboardWorkspaceView()
    {
        InitializeComponent();
    }

    private Button BuildShortcutButton()
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 8, 0)
        };
        button.Classes.Add("secondary");
        // The button's own data context is the shortcut item, so the command is found through the
        // element named Root instead.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenShortcutCommand") { ElementName = "Root" });
        // An empty binding passes the whole item as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7
        };

        var icon = new Image
        {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        // If the looked-up resource is not an IValueConverter, the cast yields null and the
        // binding has no converter.
        icon.Bind(Image.SourceProperty, new Binding("Icon")
        {
            Converter = this.FindResource("AssetImageConverter") as IValueConverter
        });
        content.Children.Add(icon);

        var label = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        content.Children.Add(label);

        button.Content = content;
        return button;
    }
}
