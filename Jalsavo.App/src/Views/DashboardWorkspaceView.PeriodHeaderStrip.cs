/*
 * Builds, in code, a header strip that shows an icon tile, a stack of header texts and a period
 * selector, with a divider line underneath. Every displayed value comes from bindings against the
 * strip's inherited DataContext. Static resources are resolved once through the service provider
 * passed in. The period button runs a command taken from the DataContext of the element named
 * "Root", and it passes the strip's own DataContext as the parameter.
 */
#nullable disable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class DashboardWorkspaceView : UserControl
{
    private partial class XamlClosure_7
    {
        /// <summary>
        /// e must be able to resolve the "BorderBrush" and "AssetImageConverter" resources. The
        /// returned Border is the whole strip.
        /// </summary>
        public static object Build_8(global::System.IServiceProvider e)
        {
            // A thickness of 1 on the bottom edge only draws a divider line under the strip. The
            // padding and margin of 12 keep the content clear of that line.
            var root = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 0, 0, 12),
                Margin = new Thickness(0, 0, 0, 12)
            };
            // A static resource is looked up once here, so the brush does not follow later changes
            // to the resource.
            root.SetValue(Border.BorderBrushProperty, new StaticResourceExtension("BorderBrush").ProvideValue(e));

            // As an example, a strip 600 wide with a 130-wide period panel leaves the text column
            // 600 - 42 - 130 - 24 spacing = 404.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("42,*,Auto"),
                ColumnSpacing = 12
            };
            root.Child = grid;

            var iconBorder = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(7),
                VerticalAlignment = VerticalAlignment.Top
            };
            iconBorder.Bind(Border.BackgroundProperty, new Binding("MenuForegroundBrush"));

            var icon = new Image
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // AssetIconUri is passed through the converter resource to produce the image source.
            icon.Bind(Image.SourceProperty, new Binding("AssetIconUri")
            {
                Converter = (IValueConverter)new StaticResourceExtension("AssetImageConverter").ProvideValue(e)
            });
            iconBorder.Child = icon;
            // The tile has no column set, so it stays in column 0.
            grid.Children.Add(iconBorder);

            var headerPanel = new StackPanel { Spacing = 4 };
            Grid.SetColumn(headerPanel, 1);

            var kicker = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 12
            };
            kicker.Bind(TextBlock.TextProperty, new Binding("AccentForegroundBrush"));
            kicker.Bind(TextBlock.ForegroundProperty, new Binding("MenuForegroundBrush"));
            headerPanel.Children.Add(kicker);

            var subtitle = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            subtitle.Bind(TextBlock.TextProperty, new Binding("HeaderSubtitle"));
            headerPanel.Children.Add(subtitle);

            var context = new TextBlock { TextWrapping = TextWrapping.Wrap };
            context.Classes.Add("muted");
            context.Bind(TextBlock.TextProperty, new Binding("HeaderContext"));
            headerPanel.Children.Add(context);

            var title = new TextBlock { FontWeight = FontWeight.SemiBold };
            title.Bind(TextBlock.TextProperty, new Binding("HeaderTitle"));
            title.Bind(TextBlock.ForegroundProperty, new Binding("MenuForegroundBrush"));
            // The title is collapsed whenever ShowHeaderMeta is false.
            title.Bind(Visual.IsVisibleProperty, new Binding("ShowHeaderMeta"));
            headerPanel.Children.Add(title);

            grid.Children.Add(headerPanel);

            var periodPanel = new StackPanel
            {
                Spacing = 8,
                MinWidth = 130
            };
            Grid.SetColumn(periodPanel, 2);

            var periodLabel = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
            periodLabel.Classes.Add("section-kicker");
            periodLabel.Bind(TextBlock.TextProperty, new Binding("PeriodLabel"));
            periodPanel.Children.Add(periodLabel);

            var periodButton = new Button();
            periodButton.Classes.Add("secondary");
            periodButton.Bind(ContentControl.ContentProperty, new Binding("PeriodButtonText"));
            // The command comes from the outer "Root" element's DataContext, not from the strip's
            // own context.
            periodButton.Bind(Button.CommandProperty, new Binding("DataContext.ShowPeriodButtonCommand") { ElementName = "Root" });
            // An empty binding passes the strip's current DataContext, so the command knows which
            // item was clicked.
            periodButton.Bind(Button.CommandParameterProperty, new Binding());
            periodPanel.Children.Add(periodButton);

            grid.Children.Add(periodPanel);

            return root;
        }
    }
}
