/*
 * Builds, in code, the control tree that displays one navigation entry: a layered icon made of a
 * tint, a selection highlight and an image, beside a title and description column with a nested
 * list of sub-entries below. Most bindings read from the entry's own data context, while icon
 * sizes and the expanded state come from the window's data context through the element named Root.
 * Presses are handled by OnNavigationItemPointerPressed, which navigates only when the pressed
 * border's data context is a NavigationSubItemViewModel.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Jalsavo.App.Models;
using Jalsavo.App.ViewModels;
using Jalsavo.Application.UseCases;
using Jalsavo.Contracts.Security;
using Jalsavo.Domain.Entities;
using Jalsavo.Import.GardeVo;
using Jalsavo.Reporting;

namespace Jalsavo.App.Views;

public partial class MainWindow : Window
{
    private void OnNavigationItemPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // For any other sender, including a top-level entry border, nothing happens and the event
        // is left unhandled.
        if (sender is Border { DataContext: NavigationSubItemViewModel subItem })
        {
            NavigateToView(subItem.ViewId, subItem.Profile);
            // Marking the press handled keeps handlers further up the tree from seeing it.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Lets template content, whose DataContext is the entry, read a window-level value; for
    /// example "NavigationIconSize" becomes the path "DataContext.NavigationIconSize" on Root, and
    /// Root is looked up in this window's name scope, which the binding holds weakly.
    /// </summary>
    private Binding RootDataContextBinding(string path) =>
        new Binding("DataContext." + path)
        {
            ElementName = "Root",
            NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this))
        };

    private Control BuildNavigationItemTemplate()
    {
        var item = new Border();
        item.Classes.Add("nav-item");
        item.Bind(Border.BackgroundProperty, new Binding("Background"));
        item.Bind(ToolTip.TipProperty, new Binding("Title"));
        item.Bind(AutomationProperties.NameProperty, new Binding("Title"));
        // Direct plus Bubble makes the handler run for presses on the border itself and for
        // presses that bubble up from its children.
        item.AddHandler(PointerPressedEvent, OnNavigationItemPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Column 0 is a fixed 42 units for the icon and column 1 takes the remaining width; row 1
        // holds the sub-entries.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("42,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 10
        };
        item.Child = layout;

        var iconShell = new Border();
        iconShell.Classes.Add("nav-icon-shell");
        iconShell.Bind(Layoutable.WidthProperty, RootDataContextBinding("NavigationIconShellSize"));
        iconShell.Bind(Layoutable.HeightProperty, RootDataContextBinding("NavigationIconShellSize"));
        layout.Children.Add(iconShell);

        var iconLayers = new Grid();
        iconShell.Child = iconLayers;

        var tint = new Border { CornerRadius = new CornerRadius(10) };
        tint.Classes.Add("nav-icon-tint");
        // Toggles the "selected" style class with IsSelected so styles can restyle the tint.
        tint.BindClass("selected", new Binding("IsSelected"), null!);
        tint.Bind(Border.BackgroundProperty, new Binding("IconTint"));
        iconLayers.Children.Add(tint);

        var highlight = new Border();
        highlight.Classes.Add("nav-icon-highlight");
        highlight.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        iconLayers.Children.Add(highlight);

        var icon = new Image
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The converter is looked up once, when the template is built; if the resource is missing,
        // the cast yields null and the binding has no converter.
        icon.Bind(Image.SourceProperty, new Binding("IconAsset")
        {
            Converter = (IValueConverter?)this.FindResource("AssetImageConverter")
        });
        icon.Bind(Layoutable.WidthProperty, RootDataContextBinding("NavigationIconSize"));
        icon.Bind(Layoutable.HeightProperty, RootDataContextBinding("NavigationIconSize"));
        iconLayers.Children.Add(icon);

        var texts = new StackPanel { Spacing = 1 };
        Grid.SetColumn(texts, 1);
        // When navigation is collapsed, only the icon column stays visible.
        texts.Bind(Visual.IsVisibleProperty, RootDataContextBinding("IsNavigationExpanded"));
        layout.Children.Add(texts);

        var label = new TextBlock { FontWeight = FontWeight.SemiBold };
        label.Bind(TextBlock.TextProperty, new Binding("Title"));
        label.Classes.Add("nav-label");
        texts.Children.Add(label);

        var description = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Classes.Add("nav-description");
        texts.Children.Add(description);

        var subItems = new ItemsControl
        {
            Margin = new Thickness(0, 8, 0, 0),
            ItemTemplate = new FuncDataTemplate<NavigationSubItemViewModel>((_, _) => BuildNavigationSubItemTemplate())
        };
        // Sub-entries sit under the texts in column 1, and their visibility depends only on
        // ShowSubItems, not on IsNavigationExpanded.
        Grid.SetRow(subItems, 1);
        Grid.SetColumn(subItems, 1);
        subItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("SubItems"));
        subItems.Bind(Visual.IsVisibleProperty, new Binding("ShowSubItems"));
        layout.Children.Add(subItems);

        return item;
    }
}
