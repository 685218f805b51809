/*
 * Builds two item templates in code: a tab button bound to a tab item, and a two-column table row
 * bound to a row item. Each call creates a new control tree whose bindings resolve against the
 * item set as its DataContext, and the service provider argument is not read. The tab button
 * reaches outside its item: its command comes from the enclosing ContactWorkspaceView's
 * DataContext, and the item itself is passed as the parameter.
 */
using System;
using Jalsavo.App.Services;
using Jalsavo.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jalsavo.App.Views;

public partial class ContactWorkspaceView : UserControl
{
    private partial class XamlClosure_5
    {
        public static object Build_3(IServiceProvider serviceProvider)
        {
            // The brush has alpha 0, so it is fully transparent and the button shows no fill. Only
            // the 2-pixel bottom border is drawn, colored by IndicatorBrush, so it works as an
            // underline for the selected tab.
            var button = new Button
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0, 0, 0, 2),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 18, 0)
            };
            button.Bind(TemplatedControl.BorderBrushProperty, new Binding("IndicatorBrush"));
            // SelectTabCommand lives on the view's DataContext, not on the tab item, so the
            // binding walks up to the nearest ContactWorkspaceView. Without the RelativeSource,
            // the path would be looked up on the item and find nothing.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectTabCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ContactWorkspaceView)
                }
            });
            // A path-less binding supplies the current DataContext, the tab item itself, so the
            // command knows which tab was clicked.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var label = new TextBlock();
            button.Content = label;
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.Bind(TextBlock.ForegroundProperty, new Binding("LabelBrush"));
            label.Bind(TextBlock.FontWeightProperty, new Binding("LabelFontWeight"));

            return button;
        }

        public static object Build_4(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                Padding = new Thickness(8, 8, 8, 8),
                Margin = new Thickness(0, 0, 0, 6)
            };
            // The "table-row" class lets styles elsewhere give each row its look.
            border.Classes.Add("table-row");

            // The first column takes all the remaining width and the second sizes to the summary's
            // content. For example, in a 400-pixel row with a 60-pixel summary, the details get
            // 330 pixels after the 10-pixel spacing.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 10
            };
            border.Child = grid;

            var details = new StackPanel { Spacing = 2 };
            grid.Children.Add(details);

            var title = new TextBlock();
            details.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontWeight = FontWeight.SemiBold;

            var subtitle = new TextBlock();
            details.Children.Add(subtitle);
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitle.Classes.Add("muted");
            // Wrapping keeps a long subtitle inside the star column instead of pushing the
            // right-hand summary out of view.
            subtitle.TextWrapping = TextWrapping.Wrap;

            var summary = new StackPanel();
            grid.Children.Add(summary);
            // Without this, the summary would stay in column 0 and overlap the title and subtitle.
            Grid.SetColumn(summary, 1);
            summary.HorizontalAlignment = HorizontalAlignment.Right;

            var value = new TextBlock();
            summary.Children.Add(value);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            value.FontWeight = FontWeight.SemiBold;

            var caption = new TextBlock();
            summary.Children.Add(caption);
            caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
            caption.Classes.Add("muted");

            return border;
        }
    }
}
