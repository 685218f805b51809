/*
 * Builds the window's navigation sub-item controls in code and binds them to the view model each
 * control inherits as its DataContext. A group holds a header button (caret plus label) and an
 * indented list of child entries. Both header and entry buttons share one click handler. It passes
 * the clicked item's view model to the window view model's navigation command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Jalsavo.App.ViewModels;

namespace Jalsavo.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the XAML markup paired with this window into this instance.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Builds a navigation sub-item: a header button with an expand caret and its label,
    /// followed by the indented list of its child sub-items.
    /// </summary>
    internal Control BuildNavigationSubItemGroup()
    {
        var panel = new StackPanel { Spacing = 2 };

        var header = CreateNavigationSubItemButton();
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            ColumnSpacing = 6
        };

        var caret = new TextBlock
        {
            Text = "▾",
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(0xFFB8CCE8),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The caret is shown only when the item reports children; its glyph stays the same whether
        // or not the list is expanded.
        caret.Bind(Visual.IsVisibleProperty, new Binding("HasChildren"));
        headerGrid.Children.Add(caret);

        var label = CreateNavigationSubItemLabel();
        // The label sits in the star column, so it takes the remaining width and is trimmed with
        // an ellipsis when too long.
        Grid.SetColumn(label, 1);
        headerGrid.Children.Add(label);

        header.Content = headerGrid;
        panel.Children.Add(header);

        var children = new ItemsControl
        {
            Margin = new Thickness(14, 0, 0, 2),
            ItemTemplate = new FuncDataTemplate<NavigationSubItemViewModel>((_, _) => BuildNavigationSubItemEntry())
        };
        children.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
        // Expanding or collapsing only toggles visibility; the children stay bound either way.
        children.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        panel.Children.Add(children);

        return panel;
    }

    /// <summary>
    /// Builds a child navigation sub-item: a button showing only its label.
    /// </summary>
    internal Control BuildNavigationSubItemEntry()
    {
        var button = CreateNavigationSubItemButton();
        button.Content = CreateNavigationSubItemLabel();
        return button;
    }

    private Button CreateNavigationSubItemButton()
    {
        var button = new Button();
        button.Classes.Add("nav-subitem");
        // Adds the "active" class while IsActive is true, so styles can highlight the current
        // item.
        button.BindClass("active", new Binding("IsActive"), null);
        button.AddHandler(Button.ClickEvent, OnNavigationSubItemClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        return button;
    }

    private static TextBlock CreateNavigationSubItemLabel()
    {
        var label = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("nav-subitem-label");
        return label;
    }

    private void OnNavigationSubItemClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The sender is the button itself, so its DataContext is the sub-item that was clicked.
        if (sender is not Control { DataContext: NavigationSubItemViewModel subItem }) return;
        if (DataContext is MainWindowViewModel main)
        {
            main.NavigateToSubItemCommand.Execute(subItem);
            // Marked handled only after the command runs; if the window has another DataContext,
            // the click keeps bubbling.
            e.Handled = true;
        }
    }
}
