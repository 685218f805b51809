/*
 * Builds, in code, the control tree for one row of an activity timeline and binds it to whatever
 * data context the row inherits. The row is a bordered five-column grid: a time label, a vertical
 * rail with an icon badge, the title, description, amount and source, the category and status, and
 * two action buttons. Theme brushes come from resource observables, so they follow resource
 * changes. Button commands are read from the enclosing DashboardWorkspaceView's data context, and
 * the row item itself is passed as the command parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class DashboardWorkspaceView : UserControl
{
    /// <summary>
    /// Stateless helper whose only entry point is the static BuildContentTree.
    /// </summary>
    private class DashboardViewBuilder
    {
        /// <summary>
        /// Each call creates new controls, so every row gets its own tree. Bindings built without a
        /// source resolve against the DataContext the returned root inherits.
        /// </summary>
        public static object BuildContentTree(IServiceProvider serviceProvider)
        {
            var root = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 12, 14, 12)
            };
            // Only the bottom edge has thickness, which draws a separator under each row. The
            // brush comes from the "BorderBrush" resource observable, so it updates when that
            // resource changes.
            root.Bind(Border.BorderBrushProperty, root.GetResourceObservable("BorderBrush"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("78,38,*,170,Auto"),
                ColumnSpacing = 12
            };
            root.Child = grid;

            var timeText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Top
            };
            timeText.Classes.Add("muted");
            timeText.Bind(TextBlock.TextProperty, new Binding("TimeText"));
            grid.Children.Add(timeText);

            var timeline = new Grid
            {
                RowDefinitions = new RowDefinitions("*,34,*")
            };
            Grid.SetColumn(timeline, 1);
            grid.Children.Add(timeline);

            var timelineLine = new Border
            {
                Width = 1,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Spanning all three rows draws the line through the full row height. It is added
            // before the badge, so the badge renders on top of it.
            Grid.SetRowSpan(timelineLine, 3);
            timelineLine.Bind(Border.BackgroundProperty, timelineLine.GetResourceObservable("BorderBrush"));
            timeline.Children.Add(timelineLine);

            var iconBorder = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1)
            };
            Grid.SetRow(iconBorder, 1);
            iconBorder.Bind(Border.BackgroundProperty, new Binding("IconBackground"));
            iconBorder.Bind(Border.BorderBrushProperty, iconBorder.GetResourceObservable("BorderBrush"));
            timeline.Children.Add(iconBorder);

            var icon = new Image
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.Bind(Image.SourceProperty, new Binding("IconAsset")
            {
                Converter = Avalonia.Application.Current?.FindResource("AssetImageConverter") as IValueConverter
            });
            iconBorder.Child = icon;

            var details = new StackPanel { Spacing = 4 };
            Grid.SetColumn(details, 2);
            grid.Children.Add(details);

            var titleText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            details.Children.Add(titleText);

            // A WrapPanel lets the amount move to a new line when the description leaves no room
            // beside it.
            var summary = new WrapPanel { Orientation = Orientation.Horizontal };
            details.Children.Add(summary);

            var descriptionText = new TextBlock
            {
                Margin = new Thickness(0, 0, 8, 0),
                TextWrapping = TextWrapping.Wrap
            };
            descriptionText.Classes.Add("muted");
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
            summary.Children.Add(descriptionText);

            var amountText = new TextBlock { FontWeight = FontWeight.SemiBold };
            amountText.Bind(TextBlock.TextProperty, new Binding("AmountText"));
            amountText.Bind(TextBlock.ForegroundProperty, amountText.GetResourceObservable("PrimaryTextBrush"));
            // The amount is shown only while HasAmount is true. The source line below follows
            // HasSource in the same way.
            amountText.Bind(Visual.IsVisibleProperty, new Binding("HasAmount"));
            summary.Children.Add(amountText);

            var sourceText = new TextBlock();
            sourceText.Classes.Add("section-kicker");
            sourceText.Bind(TextBlock.TextProperty, new Binding("SourceText"));
            sourceText.Bind(Visual.IsVisibleProperty, new Binding("HasSource"));
            details.Children.Add(sourceText);

            var status = new StackPanel { Spacing = 3 };
            Grid.SetColumn(status, 3);
            grid.Children.Add(status);

            var categoryText = new TextBlock();
            categoryText.Classes.Add("section-kicker");
            categoryText.Bind(TextBlock.TextProperty, new Binding("CategoryLabel"));
            status.Children.Add(categoryText);

            var statusDetailText = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };
            statusDetailText.Classes.Add("muted");
            statusDetailText.Bind(TextBlock.TextProperty, new Binding("StatusDetail"));
            status.Children.Add(statusDetailText);

            var statusText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 11
            };
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
            status.Children.Add(statusText);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(actions, 4);
            grid.Children.Add(actions);

            var viewActivityButton = new Button { Content = "View activity" };
            viewActivityButton.Classes.Add("secondary");
            viewActivityButton.Bind(Button.CommandProperty, CreateViewCommandBinding("OpenActivityCommand"));
            // An empty Binding passes the row's own DataContext, the activity item, as the command
            // parameter.
            viewActivityButton.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(viewActivityButton);

            var viewEvidenceButton = new Button { Content = "View evidence" };
            viewEvidenceButton.Classes.Add("secondary");
            viewEvidenceButton.Bind(Button.CommandProperty, CreateViewCommandBinding("OpenEvidenceCommand"));
            viewEvidenceButton.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(viewEvidenceButton);

            return root;
        }

        /// <summary>
        /// The row's DataContext is the item, not the view model, so this binding walks up to the
        /// nearest DashboardWorkspaceView ancestor and reads the named command from that view's
        /// DataContext. Without such an ancestor, the Command property stays unset.
        /// </summary>
        private static Binding CreateViewCommandBinding(string commandName)
        {
            return new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(DashboardWorkspaceView)
                }
            };
        }
    }
}
