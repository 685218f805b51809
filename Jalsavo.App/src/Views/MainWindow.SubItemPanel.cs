/*
 * Builds in code the controls for one navigation sub-item: a header button holding an optional
 * arrow and a name label, then an indented list of child buttons. All bindings are by property
 * name against the inherited data context, and each child button binds to its own entry in
 * SubItems. Header and child buttons share one style class, the active binding, the click handler
 * and the label factory.
 */
#pragma warning disable 1591
namespace Jalsavo.App.Views
{
    using global::Jalsavo.App.ViewModels;
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Templates;
    using global::Avalonia.Data;
    using global::Avalonia.Interactivity;
    using global::Avalonia.Layout;
    using global::Avalonia.Media;
    using global::Avalonia.Media.Immutable;

    public partial class MainWindow : 
        global::Avalonia.Controls.Window
    {
        private Control BuildNavigationSubItemPanel()
        {
            var panel = new StackPanel { Spacing = 2 };

            var headerButton = new Button();
            panel.Children.Add(headerButton);
            headerButton.Classes.Add("nav-subitem");
            headerButton.BindClass("active", new Binding("IsActive"), null);
            // Listening on the Direct and Bubble routes catches clicks raised on the button or
            // bubbling up from its content; clicks already marked handled are skipped.
            headerButton.AddHandler(Button.ClickEvent, OnNavigationSubItemClick, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            headerButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            headerButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;

            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 6
            };
            headerButton.Content = headerGrid;

            var arrow = new TextBlock();
            headerGrid.Children.Add(arrow);
            arrow.Text = "▾";
            arrow.FontSize = 10;
            arrow.Foreground = new ImmutableSolidColorBrush(0xFFB8CCE8u);
            arrow.VerticalAlignment = VerticalAlignment.Center;
            // The arrow shows only while HasItems is true and stays the same glyph whether
            // expanded or not.
            arrow.Bind(Visual.IsVisibleProperty, new Binding("HasItems"));

            var label = CreateNavigationSubItemLabel();
            headerGrid.Children.Add(label);
            Grid.SetColumn(label, 1);

            var childItems = new ItemsControl();
            panel.Children.Add(childItems);
            childItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("SubItems"));
            // The 16-unit left margin indents the children under the header.
            childItems.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
            childItems.Margin = new Thickness(16, 0, 0, 2);
            // The template ignores its arguments and builds a fresh button per item, so that item
            // becomes the button's data context.
            childItems.ItemTemplate = new FuncDataTemplate<NavigationSubItemViewModel>((_, _) => BuildNavigationSubItemButton());

            return panel;
        }

        private Control BuildNavigationSubItemButton()
        {
            var button = new Button();
            button.Classes.Add("nav-subitem");
            button.BindClass("active", new Binding("IsActive"), null);
            button.AddHandler(Button.ClickEvent, OnNavigationSubItemClick, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.Content = CreateNavigationSubItemLabel();
            return button;
        }

        private static TextBlock CreateNavigationSubItemLabel()
        {
            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Name"));
            label.Classes.Add("nav-subitem-label");
            label.FontSize = 12;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            return label;
        }
    }
}
#pragma warning restore 1591
