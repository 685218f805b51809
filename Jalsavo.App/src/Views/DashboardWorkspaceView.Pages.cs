/*
 * Builds the dashboard workspace's whole visual tree in code, with no markup. It creates five
 * pages: overview, attention, activity, business health and system health. Each page is a
 * ScrollViewer whose visibility is bound to its own view-model flag, and all five sit overlapping
 * in one root Grid. The page builders share small factory helpers that bind by string path against
 * the inherited DataContext, so every path here must match a view-model property name. Lists get
 * their item layouts from Build* factories passed to CreateItemsList, and styled resources are
 * looked up on the view first and then on the application.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Jalsavo.App.ViewModels;

namespace Jalsavo.App.Views {
    public partial class DashboardWorkspaceView : UserControl {
        /// <summary>
        /// Builds the content inside a BeginInit/EndInit pair so that initialization is finished
        /// only once, after the whole tree and name scope exist.
        /// </summary>
        private static void PopulatePages(DashboardWorkspaceView view) {
            view.BeginInit();
            view.Name = "Root";
            // Registers the view under "Root" in a fresh scope, so name-based lookups for "Root"
            // from inside the tree resolve to the view itself.
            var nameScope = new NameScope();
            nameScope.Register("Root", view);

            var layoutRoot = new Grid();
            view.Content = layoutRoot;
            // All pages go into the same Grid cell, so which ones show depends only on their
            // IsVisible bindings; later children draw above earlier ones if two are visible at
            // once.
            layoutRoot.Children.Add(CreateOverviewPage(view));
            layoutRoot.Children.Add(CreateAttentionPage(view));
            layoutRoot.Children.Add(CreateActivityPage(view));
            layoutRoot.Children.Add(CreateBusinessHealthPage(view));
            layoutRoot.Children.Add(CreateSystemHealthPage(view));

            // The scope is attached and sealed with Complete only after all children are added, so
            // no more names can be registered afterwards.
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
            view.EndInit();
        }

        private static ScrollViewer CreateOverviewPage(DashboardWorkspaceView view) {
            // Margin 24 and spacing 16 are the common page values; the business health page uses
            // 18 for spacing, and the system health page uses 20 for margin.
            var page = CreatePage("IsOverviewVisible", 24, 16, out var body);

            // The heading takes the star column and stretches; the period selector and the as-at
            // picker keep their natural widths in the two Auto columns.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 12 };
            body.Children.Add(header);

            var headings = new StackPanel { Spacing = 5 };
            header.Children.Add(headings);
            var title = CreatePageTitle(view);
            // This page's title and subtitle come from the view model, while the other pages pass
            // fixed heading text to CreatePageHeading.
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            headings.Children.Add(title);
            var subtitle = new TextBlock();
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitle.Classes.Add("muted");
            headings.Children.Add(subtitle);

            var period = CreatePeriodSelector();
            Grid.SetColumn(period, 1);
            period.VerticalAlignment = VerticalAlignment.Top;
            header.Children.Add(period);

            var asAt = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(asAt, 2);
            var asAtLabel = new TextBlock { Text = "As at" };
            asAtLabel.Classes.Add("section-kicker");
            asAt.Children.Add(asAtLabel);
            asAt.Children.Add(CreateAsAtPicker());
            header.Children.Add(asAt);

            // KPI layout over two columns: card 1 fills row 0, cards 2 and 3 share row 1, card 4
            // fills row 2, and cards 5 and 6 share row 3.
            var kpis = CreateFourRowGrid();
            // Arguments are the content path, row, column and column span; for example,
            // ("KpiCard2", 1, 0, 1) places card 2 in the left half of row 1.
            kpis.Children.Add(CreateKpiCard(view, "KpiCard1", 0, 0, 2));
            kpis.Children.Add(CreateKpiCard(view, "KpiCard2", 1, 0, 1));
            kpis.Children.Add(CreateKpiCard(view, "KpiCard3", 1, 1, 1));
            kpis.Children.Add(CreateKpiCard(view, "KpiCard4", 2, 0, 2));
            kpis.Children.Add(CreateKpiCard(view, "KpiCard5", 3, 0, 1));
            kpis.Children.Add(CreateKpiCard(view, "KpiCard6", 3, 1, 1));
            body.Children.Add(kpis);

            // Panels reuse the four-row grid: attention spans row 0, activity spans row 1, and
            // quick actions and continuity split row 2, leaving row 3 empty at zero height.
            var panels = CreateFourRowGrid();
            body.Children.Add(panels);

            var attention = new StackPanel { Spacing = 10 };
            attention.Children.Add(CreateCardTitle("Attention Required"));
            attention.Children.Add(CreateItemsList<DashboardListItemViewModel>("AttentionItems", BuildAttentionItem));
            var viewTasks = CreateSecondaryButton("View all tasks & alerts", "NavigateCommand");
            // Both "view all" buttons share NavigateCommand, and the bound CommandParameter tells
            // the command which workspace target to open.
            viewTasks.Bind(Button.CommandParameterProperty, new Binding("Navigation.Targets.Workspace.TasksAndAlerts"));
            attention.Children.Add(viewTasks);
            var attentionCard = CreateDataCard(attention);
            Grid.SetColumnSpan(attentionCard, 2);
            panels.Children.Add(attentionCard);

            var activity = new StackPanel { Spacing = 10 };
            activity.Children.Add(CreateCardTitle("Recent Activity"));
            activity.Children.Add(CreateItemsList<DashboardListItemViewModel>("RecentActivityItems", BuildRecentActivityItem));
            var viewActivity = CreateSecondaryButton("View all activity", "NavigateCommand");
            viewActivity.Bind(Button.CommandParameterProperty, new Binding("Navigation.Targets.Workspace.Activity"));
            activity.Children.Add(viewActivity);
            var activityCard = CreateDataCard(activity);
            Grid.SetRow(activityCard, 1);
            Grid.SetColumnSpan(activityCard, 2);
            panels.Children.Add(activityCard);

            var quickActions = new StackPanel { Spacing = 10 };
            quickActions.Children.Add(CreateCardTitle("Quick Actions"));
            quickActions.Children.Add(CreateItemsList<DashboardActionViewModel>("QuickActions", BuildQuickActionItem));
            var quickActionsCard = CreateDataCard(quickActions);
            Grid.SetRow(quickActionsCard, 2);
            panels.Children.Add(quickActionsCard);

            var continuity = new StackPanel { Spacing = 10 };
            continuity.Children.Add(CreateCardTitle("Business Continuity"));
            continuity.Children.Add(CreateItemsList<DashboardListItemViewModel>("ContinuityItems", BuildContinuityItem));
            var continuityCard = CreateDataCard(continuity);
            Grid.SetRow(continuityCard, 2);
            Grid.SetColumn(continuityCard, 1);
            panels.Children.Add(continuityCard);

            return page;
        }

        private static ScrollViewer CreateAttentionPage(DashboardWorkspaceView view) {
            // Each page passes its own visibility flag path, so the view model decides which page
            // is shown by setting these flags.
            var page = CreatePage("IsAttentionVisible", 24, 16, out var body);

            var header = new Grid();
            header.Children.Add(CreatePageHeading(view, "Attention", "What needs your attention today.", false));
            body.Children.Add(header);

            var summaries = CreateItemsList<DashboardTaskQueueSummaryViewModel>("TaskQueueSummaries", BuildTaskQueueSummaryItem);
            // Replaces the default vertical item panel with the one from
            // BuildTaskQueueSummaryPanel; FuncTemplate calls the factory each time a panel is
            // needed.
            summaries.ItemsPanel = new FuncTemplate<Panel?>(() => BuildTaskQueueSummaryPanel());
            body.Children.Add(summaries);

            body.Children.Add(CreateItemsList<DashboardTaskQueueGroupViewModel>("TaskQueueGroups", BuildTaskQueueGroupItem));

            return page;
        }

        private static ScrollViewer CreateActivityPage(DashboardWorkspaceView view) {
            var page = CreatePage("IsActivityVisible", 24, 16, out var body);

            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
            header.Children.Add(CreatePageHeading(view, "Recent Activity", "A timeline of what's happened across your business.", false));
            var actions = CreateHeaderActions();
            // A null command path leaves Command unbound, so this button only carries the tooltip
            // that points users to the filter controls.
            var filters = CreateSecondaryButton("Filters", null);
            ToolTip.SetTip(filters, "Use the filter controls below to change the visible timeline.");
            actions.Children.Add(filters);
            actions.Children.Add(CreateSecondaryButton("Export", "ExportActivityCommand"));
            actions.Children.Add(CreateSecondaryButton("View full audit log", "OpenAuditLogCommand"));
            header.Children.Add(actions);
            body.Children.Add(header);

            var tabs = CreateItemsList<DashboardActivityTabViewModel>("ActivityTabs", BuildActivityTabItem);
            // Activity tabs are ordinary list items laid out by the panel from
            // BuildActivityTabPanel, and what each tab does is left to BuildActivityTabItem.
            tabs.ItemsPanel = new FuncTemplate<Panel?>(() => BuildActivityTabPanel());
            body.Children.Add(tabs);

            body.Children.Add(CreateItemsList<DashboardActivityTimelineGroupViewModel>("ActivityTimelineGroups", BuildActivityTimelineGroupItem));

            var footer = new TextBlock { TextWrapping = TextWrapping.Wrap };
            footer.Bind(TextBlock.TextProperty, new Binding("ActivityFooterText"));
            footer.Classes.Add("muted");
            body.Children.Add(footer);

            return page;
        }

        private static ScrollViewer CreateBusinessHealthPage(DashboardWorkspaceView view) {
            var page = CreatePage("IsBusinessHealthVisible", 24, 18, out var body);

            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
            header.Children.Add(CreatePageHeading(view, "Business Health", "How your business is performing across key areas.", false));
            var actions = CreateHeaderActions();
            // These are new selector instances, but they bind to the same SelectedPeriod and
            // AsAtDate paths as the overview header, so both pages edit the same view-model
            // values.
            actions.Children.Add(CreatePeriodSelector());
            actions.Children.Add(CreateAsAtPicker());
            actions.Children.Add(CreateSecondaryButton("Export Summary", "ExportBusinessHealthSummaryCommand"));
            header.Children.Add(actions);
            body.Children.Add(header);

            // Row 0 holds the overall score block; row 1 holds the dimension list, placed by
            // Grid.SetRow below.
            var overallLayout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto"), RowSpacing = 18 };

            var overallRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*"), ColumnSpacing = 18 };
            var overall = new StackPanel { Spacing = 8 };
            overall.Children.Add(new TextBlock { Text = "Overall Business Health", FontWeight = FontWeight.SemiBold });
            var score = new TextBlock { FontSize = 30, FontWeight = FontWeight.SemiBold };
            score.Bind(TextBlock.TextProperty, new Binding("BusinessHealth.ScoreDisplay"));
            // The score text and its colour are both bound, so BusinessHealth.ToneBrush decides
            // the score's colour.
            score.Bind(TextBlock.ForegroundProperty, new Binding("BusinessHealth.ToneBrush"));
            overall.Children.Add(score);
            var summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
            summary.Bind(TextBlock.TextProperty, new Binding("BusinessHealth.Explanation"));
            summary.Classes.Add("muted");
            overall.Children.Add(summary);
            var recommended = CreateSecondaryButton("View recommended actions", "ViewRecommendedActionsCommand");
            recommended.HorizontalAlignment = HorizontalAlignment.Left;
            overall.Children.Add(recommended);
            overallRow.Children.Add(overall);
            overallLayout.Children.Add(overallRow);

            // The dimensions get their own item panel and are placed inside the same data card as
            // the overall score, not as a separate body section.
            var dimensions = CreateItemsList<DashboardBusinessHealthDimensionViewModel>("BusinessHealthDimensions", BuildHealthDimensionItem);
            Grid.SetRow(dimensions, 1);
            dimensions.ItemsPanel = new FuncTemplate<Panel?>(() => BuildHealthDimensionPanel());
            overallLayout.Children.Add(dimensions);

            body.Children.Add(CreateDataCard(overallLayout));

            body.Children.Add(CreateItemsList<DashboardBusinessHealthSectionViewModel>("BusinessHealthSections", BuildHealthSectionItem));

            return page;
        }

        private static ScrollViewer CreateSystemHealthPage(DashboardWorkspaceView view) {
            var page = CreatePage("IsSystemHealthVisible", 20, 16, out var body);

            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
            // Only this subtitle wraps, since it is the longest heading line.
            header.Children.Add(CreatePageHeading(view, "System Health", "Technical readiness, sync, ledger validation, backup, and diagnostics.", true));
            var actions = CreateHeaderActions();
            actions.Children.Add(CreateSecondaryButton("Run Health Check", "RunHealthCheckCommand"));
            actions.Children.Add(CreateSecondaryButton("Export Diagnostics", "ExportDiagnosticsCommand"));
            actions.Children.Add(CreateSecondaryButton("Open Logs", "OpenLogsCommand"));
            actions.Children.Add(CreateSecondaryButton("Open Sync & Continuity", "OpenSyncAndContinuityCommand"));
            header.Children.Add(actions);
            body.Children.Add(header);

            var statusCards = CreateItemsList<DashboardSystemHealthStatusCardViewModel>("SystemHealthStatusCards", BuildSystemHealthStatusCardItem);
            // Status cards use a custom item panel from BuildSystemHealthStatusPanel, while the
            // sections below keep the default vertical stacking.
            statusCards.ItemsPanel = new FuncTemplate<Panel?>(() => BuildSystemHealthStatusPanel());
            body.Children.Add(statusCards);

            body.Children.Add(CreateItemsList<DashboardSystemHealthSectionViewModel>("SystemHealthSections", BuildSystemHealthSectionItem));

            var note = new TextBlock {
                Text = "System Health is calculated from local Jalsavo state. Diagnostics exports must be redacted before support use.",
                TextWrapping = TextWrapping.Wrap
            };
            note.Classes.Add("muted");
            body.Children.Add(note);

            return page;
        }

        /// <summary>
        /// Returns the scrolling page and hands back, through body, the StackPanel that callers
        /// fill with sections in top-to-bottom order.
        /// </summary>
        private static ScrollViewer CreatePage(string visibilityPath, double margin, double spacing, out StackPanel body) {
            var page = new ScrollViewer();
            // Every page is set to row 1, and the visibility binding resolves visibilityPath
            // against the DataContext inherited from the view.
            Grid.SetRow(page, 1);
            page.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            // A single star column makes the body stretch to the page width inside the margin.
            var pageGrid = new Grid { Margin = new Thickness(margin), ColumnDefinitions = new ColumnDefinitions("*") };
            page.Content = pageGrid;
            body = new StackPanel { Spacing = spacing };
            pageGrid.Children.Add(body);
            return page;
        }

        private static TextBlock CreatePageTitle(DashboardWorkspaceView view) {
            // The brush is resolved once when the control is built; if the key is missing or is
            // not an IBrush, the cast gives null and Foreground is set to null.
            return new TextBlock {
                FontSize = 24,
                FontWeight = FontWeight.SemiBold,
                Foreground = FindStaticResource(view, "PrimaryTextBrush") as IBrush
            };
        }

        /// <summary>
        /// wrapSubtitle exists so short subtitles stay on one line and only long ones wrap.
        /// </summary>
        private static StackPanel CreatePageHeading(DashboardWorkspaceView view, string title, string subtitle, bool wrapSubtitle) {
            var heading = new StackPanel { Spacing = 5 };
            var titleBlock = CreatePageTitle(view);
            titleBlock.Text = title;
            heading.Children.Add(titleBlock);
            var subtitleBlock = new TextBlock { Text = subtitle };
            subtitleBlock.Classes.Add("muted");
            if (wrapSubtitle) {
                subtitleBlock.TextWrapping = TextWrapping.Wrap;
            }
            heading.Children.Add(subtitleBlock);
            return heading;
        }

        private static StackPanel CreateHeaderActions() {
            var actions = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Top
            };
            // Column 1 places the actions in the Auto column of the "*,Auto" header grids used by
            // the pages that call this helper.
            Grid.SetColumn(actions, 1);
            return actions;
        }

        private static ComboBox CreatePeriodSelector() {
            var selector = new ComboBox { MinWidth = 140 };
            selector.Bind(ItemsControl.ItemsSourceProperty, new Binding("PeriodOptions"));
            selector.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedPeriod"));
            return selector;
        }

        private static DatePicker CreateAsAtPicker() {
            var picker = new DatePicker { MinWidth = 150 };
            // TwoWay is set explicitly so a date the user picks is written back to AsAtDate.
            picker.Bind(DatePicker.SelectedDateProperty, new Binding("AsAtDate") { Mode = BindingMode.TwoWay });
            return picker;
        }

        private static Grid CreateFourRowGrid() {
            // Two equal star columns with 14 units of spacing in both directions; rows size to
            // their content.
            return new Grid {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowSpacing = 14,
                ColumnSpacing = 14
            };
        }

        /// <summary>
        /// The card's Content is the view-model object at contentPath, and DashboardKpiCardTemplate
        /// renders it; if that resource is not found, the template is null.
        /// </summary>
        private static ContentControl CreateKpiCard(DashboardWorkspaceView view, string contentPath, int row, int column, int columnSpan) {
            var card = new ContentControl();
            Grid.SetRow(card, row);
            Grid.SetColumn(card, column);
            Grid.SetColumnSpan(card, columnSpan);
            card.Bind(ContentControl.ContentProperty, new Binding(contentPath));
            card.ContentTemplate = FindStaticResource(view, "DashboardKpiCardTemplate") as IDataTemplate;
            return card;
        }

        private static Border CreateDataCard(Control child) {
            var card = new Border { Child = child };
            // The data-card class is the styling hook, since the Border gets no visual properties
            // here.
            card.Classes.Add("data-card");
            return card;
        }

        private static TextBlock CreateCardTitle(string text) {
            return new TextBlock { Text = text, FontSize = 16, FontWeight = FontWeight.SemiBold };
        }

        /// <summary>
        /// Content is plain text; the secondary class gives the styling, and Command is bound only
        /// when a path is given.
        /// </summary>
        private static Button CreateSecondaryButton(string content, string? commandPath) {
            var button = new Button { Content = content };
            button.Classes.Add("secondary");
            if (commandPath is not null) {
                button.Bind(Button.CommandProperty, new Binding(commandPath));
            }
            return button;
        }

        /// <summary>
        /// Binds ItemsSource to itemsPath and builds each item through buildItem. The
        /// FuncDataTemplate ignores both the item and the name scope it receives and returns a
        /// fresh control on each call, so the built control must get its values from bindings
        /// against the item, which the item container supplies as DataContext. The template is
        /// typed to TItem, so it matches only items of that type.
        /// </summary>
        private static ItemsControl CreateItemsList<TItem>(string itemsPath, Func<Control> buildItem) {
            var list = new ItemsControl();
            list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            list.ItemTemplate = new FuncDataTemplate<TItem>((_, _) => buildItem());
            return list;
        }

        /// <summary>
        /// Looks on the view first, then on Application.Current. During PopulatePages the view may
        /// not yet be attached to a tree that reaches the application, so the second lookup still
        /// finds app-level resources. Returns null when neither has the key.
        /// </summary>
        private static object? FindStaticResource(DashboardWorkspaceView view, string key) {
            if (view.TryFindResource(key, out var value)) {
                return value;
            }
            if (Avalonia.Application.Current is not null && Avalonia.Application.Current.TryFindResource(key, out value)) {
                return value;
            }
            return null;
        }
    }
}
