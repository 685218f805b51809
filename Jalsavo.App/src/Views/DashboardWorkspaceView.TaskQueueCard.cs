/*
 * Builds, in code, the dashboard's task-queue card: a bordered "data-card" whose header shows a
 * title, a detail line and an action label coloured by tone, followed by a summary panel and a
 * list of queue items. All texts, the action brush and the visibility of both lower sections come
 * from bindings resolved by name against the card's DataContext. Theme brushes are bound as
 * resource observables, so they follow later resource changes. Each queue item is rendered by a
 * template that delegates to Build_8 with the same service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Jalsavo.App.ViewModels;

namespace Jalsavo.App.Views;

public partial class DashboardWorkspaceView : UserControl
{
    private partial class XamlClosure_7
    {
        public static object Build_7(IServiceProvider e)
        {
            var card = new Border
            {
                Margin = new Thickness(0, 0, 0, 14)
            };
            card.Classes.Add("data-card");

            var content = new StackPanel
            {
                Spacing = 12
            };
            card.Child = content;

            // The Auto column takes the action label's natural width, and the Star column gives
            // the title stack whatever width remains.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                }
            };
            content.Children.Add(header);

            var headerText = new StackPanel
            {
                Spacing = 3
            };
            header.Children.Add(headerText);

            var title = new TextBlock();
            headerText.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontSize = 18;
            title.FontWeight = FontWeight.SemiBold;
            // The brush is bound as an observable rather than read once, so a changed
            // PrimaryTextBrush resource reaches the title.
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("PrimaryTextBrush"));

            var detail = new TextBlock();
            headerText.Children.Add(detail);
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detail.Classes.Add("muted");

            var action = new TextBlock();
            header.Children.Add(action);
            // Without this the label would stay in column 0 and overlap the title stack.
            Grid.SetColumn(action, 1);
            action.Bind(TextBlock.TextProperty, new Binding("Action"));
            action.Bind(TextBlock.ForegroundProperty, new Binding("ToneBrush"));
            action.FontWeight = FontWeight.SemiBold;
            action.VerticalAlignment = VerticalAlignment.Center;

            var actionsPanel = new Border();
            content.Children.Add(actionsPanel);
            actionsPanel.Bind(Border.BackgroundProperty, actionsPanel.GetResourceObservable("MutedPanelBrush"));
            actionsPanel.CornerRadius = new CornerRadius(6, 6, 6, 6);
            actionsPanel.Padding = new Thickness(14, 14, 14, 14);
            // When HasActions is false the whole panel is hidden, including its padding and
            // background.
            actionsPanel.Bind(Visual.IsVisibleProperty, new Binding("HasActions"));

            var actionsSummary = new TextBlock();
            actionsPanel.Child = actionsSummary;
            actionsSummary.Bind(TextBlock.TextProperty, new Binding("ActionsSummary"));
            actionsSummary.Classes.Add("muted");
            actionsSummary.TextWrapping = TextWrapping.Wrap;

            var taskQueue = new ItemsControl();
            content.Children.Add(taskQueue);
            taskQueue.Bind(ItemsControl.ItemsSourceProperty, new Binding("TaskQueue"));
            taskQueue.Bind(Visual.IsVisibleProperty, new Binding("HasTaskQueueItems"));
            // The template matches only DashboardTaskQueueItemViewModel items and ignores both
            // lambda arguments, so every matched item gets a fresh control from Build_8.
            taskQueue.ItemTemplate = new FuncDataTemplate<DashboardTaskQueueItemViewModel>((_, _) => (Control)Build_8(e));

            return card;
        }
    }
}
