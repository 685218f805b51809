/*
 * Builds a clickable list row in code: a transparent, full-width button with only a bottom border,
 * whose command comes from the element named "Root" and whose parameter is the row's own data
 * item. Inside, a three-column grid holds an icon, a title stacked over a wrapping subtitle, and a
 * blue ">" marker. Brushes and the converter are looked up as static resources through the service
 * provider passed to Build_3. That provider also supplies the name scope used to find "Root".
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Jalsavo.App.Views;

public partial class DashboardWorkspaceView : UserControl
{
    private partial class XamlClosure_7
    {
        /// <summary>
        /// Each call returns a new control tree whose DataContext, the row's item, feeds the
        /// IconAsset, Title and Subtitle bindings.
        /// </summary>
        public static object Build_3(IServiceProvider serviceProvider)
        {
            var button = new Button
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderBrush = ProvideStaticResource(serviceProvider, "BorderBrush") as IBrush,
                BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0),
                CornerRadius = new CornerRadius(0.0, 0.0, 0.0, 0.0),
                Padding = new Thickness(0.0, 8.0, 0.0, 8.0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // The command comes from Root's DataContext, not the row's item, so every row shares
            // one command; the name scope is held weakly.
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenItemCommand")
            {
                ElementName = "Root",
                NameScope = new WeakReference<INameScope?>(serviceProvider.GetService(typeof(INameScope)) as INameScope)
            });
            // An empty path binds the whole row item, so the shared command receives the item that
            // was clicked.
            button.Bind(Button.CommandParameterProperty, new Binding());

            // A 28-pixel icon column holds the 20-pixel image, the star column takes the remaining
            // width, and the auto column fits the chevron.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(28.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 10.0
            };
            button.Content = grid;

            var image = new Image
            {
                Width = 20.0,
                Height = 20.0
            };
            // Casting with `as` means a resource that is not a converter leaves Converter null.
            image.Bind(Image.SourceProperty, new Binding("IconAsset")
            {
                Converter = ProvideStaticResource(serviceProvider, "AssetImageConverter") as IValueConverter
            });
            // No column is set on the image, so it sits in column 0.
            grid.Children.Add(image);

            var stackPanel = new StackPanel
            {
                Spacing = 2.0
            };
            Grid.SetColumn(stackPanel, 1);
            grid.Children.Add(stackPanel);

            var titleText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            stackPanel.Children.Add(titleText);

            var subtitleText = new TextBlock
            {
                FontSize = 11.0,
                TextWrapping = TextWrapping.Wrap
            };
            subtitleText.Classes.Add("muted");
            subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            stackPanel.Children.Add(subtitleText);

            var chevronText = new TextBlock
            {
                Text = ">",
                Foreground = ProvideStaticResource(serviceProvider, "AccentBlueBrush") as IBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(chevronText, 2);
            grid.Children.Add(chevronText);

            return button;
        }

        /// <summary>
        /// Resolves the key each time it is called; callers cast the result with `as`, so a value
        /// of the wrong type becomes null.
        /// </summary>
        private static object? ProvideStaticResource(IServiceProvider serviceProvider, string key)
        {
            return new StaticResourceExtension(key).ProvideValue(serviceProvider);
        }
    }
}
