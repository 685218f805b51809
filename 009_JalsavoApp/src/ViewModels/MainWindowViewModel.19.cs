using CommunityToolkit.Mvvm.ComponentModel;
using Jalsavo.App.Services;
using System.Net.Http;
using Jalsavo.Application.Contracts.FirstRun;
using Jalsavo.Application.Contracts.Logs;
using Jalsavo.Application.Contracts.ImportedDocuments;
using Jalsavo.Application.Contracts.Dashboard;
using Jalsavo.Application.Contracts.Backups;
using Jalsavo.Application.Contracts.BookClosingLock;
using Jalsavo.Application.Contracts.Reconciliations;
using Jalsavo.Application.Contracts.TransactionLines;
using Jalsavo.Application.Contracts.CodingRules;
using Jalsavo.Application.Contracts.Exports;
using Jalsavo.Application.Contracts.RecyclingBin;
using Jalsavo.Application.Contracts.PlanCategories;
using Jalsavo.Application.Contracts.WorkflowTaskSlaPolicies;
using Jalsavo.Application.Contracts.WorkflowTasks;
using Jalsavo.Application.Contracts.WorkflowTaskTypes;
using Jalsavo.Application.Contracts.Integrations.Xero;
using Jalsavo.Application.Services.Integrations.Xero;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Holds one business-health section of the dashboard. Everything except Metrics is fixed at
/// construction, so a changed status or queue needs a new instance.
/// </summary>
public sealed class DashboardBusinessHealthSectionViewModel : ObservableObject
{
    public DashboardBusinessHealthSectionViewModel(
        string title,
        string statusLabel,
        string statusBrush,
        string statusDetail,
        string actionLabel,
        string targetNavigationKey,
        string targetItemKey,
        IReadOnlyList<DashboardBusinessMetricDrillTarget> metricTargets,
        IReadOnlyList<DashboardBusinessHealthMetricViewModel> metrics,
        IReadOnlyList<DashboardBusinessHealthNoteViewModel> attentionItems,
        IReadOnlyList<DashboardBusinessHealthQueueItemViewModel> queueItems,
        DashboardChartViewModel activityChart)
    {
        Title = title;
        StatusLabel = statusLabel;
        StatusBrush = statusBrush;
        StatusDetail = statusDetail;
        ActionLabel = actionLabel;
        TargetNavigationKey = targetNavigationKey;
        TargetItemKey = targetItemKey;
        MetricTargets = metricTargets;
        Metrics = metrics;
        AttentionItems = attentionItems;
        QueueItems = queueItems;
        ActivityChart = activityChart;
    }

    public string Title { get; }

    public string StatusLabel { get; }

    public string StatusBrush { get; }

    public string StatusDetail { get; }

    public string ActionLabel { get; }

    public string TargetNavigationKey { get; }

    public string TargetItemKey { get; }

    public IReadOnlyList<DashboardBusinessMetricDrillTarget> MetricTargets { get; }

    /// <summary>
    /// Settable but raises no change notification, since this class declares no observable
    /// properties; a replaced list reaches the view only if the binding is read again.
    /// </summary>
    public IReadOnlyList<DashboardBusinessHealthMetricViewModel> Metrics { get; set; }

    public IReadOnlyList<DashboardBusinessHealthNoteViewModel> AttentionItems { get; }

    public IReadOnlyList<DashboardBusinessHealthQueueItemViewModel> QueueItems { get; }

    public DashboardChartViewModel ActivityChart { get; }

    /// <summary>
    /// Shows the empty-state message only when the chart has no data and there is a non-blank
    /// message to show; a chart without data and with a blank message shows neither chart nor
    /// message.
    /// </summary>
    public bool HasChartEmptyState => !ActivityChart.HasData && !string.IsNullOrWhiteSpace(ActivityChart.EmptyState);
}

public sealed partial class DashboardBusinessHealthMetricViewModel : ObservableObject
{
    /// <summary>
    /// Assigning through the generated properties rather than the fields sets the values and raises
    /// change notifications before any binding exists.
    /// </summary>
    public DashboardBusinessHealthMetricViewModel(string title, string value, string toneBrush, string detail, string detailBrush)
    {
        Title = title;
        Value = value;
        ToneBrush = toneBrush;
        Detail = detail;
        DetailBrush = detailBrush;
    }

    /// <summary>
    /// The generated Detail property notifies the view on change, while DetailBrush is get-only, so
    /// updated text keeps the brush given at construction.
    /// </summary>
    [ObservableProperty]
    private string _detail;

    public string DetailBrush { get; }

    [ObservableProperty]
    private string _title;

    public string ToneBrush { get; }

    [ObservableProperty]
    private string _value;
}

public sealed partial class DashboardBusinessHealthNoteViewModel : ObservableObject
{
    /// <summary>
    /// Every field here is observable, so a note's tone brush can change after creation, unlike the
    /// metric and queue rows.
    /// </summary>
    public DashboardBusinessHealthNoteViewModel(string title, string detail, string marker, string toneBrush)
    {
        Title = title;
        Detail = detail;
        Marker = marker;
        ToneBrush = toneBrush;
    }

    [ObservableProperty]
    private string _detail;

    [ObservableProperty]
    private string _marker;

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private string _toneBrush;
}

public sealed partial class DashboardBusinessHealthQueueItemViewModel : ObservableObject
{
    public DashboardBusinessHealthQueueItemViewModel(
        string title,
        string countDisplay,
        string toneBrush,
        string amount,
        string actionLabel,
        string? targetNavigationKey,
        string? targetItemKey)
    {
        Title = title;
        CountDisplay = countDisplay;
        ToneBrush = toneBrush;
        Amount = amount;
        ActionLabel = actionLabel;
        TargetNavigationKey = targetNavigationKey;
        TargetItemKey = targetItemKey;
    }

    [ObservableProperty]
    private string _actionLabel;

    [ObservableProperty]
    private string _amount;

    /// <summary>
    /// Count arrives as display text, so any number formatting belongs to the caller.
    /// </summary>
    public string CountDisplay { get; }

    /// <summary>
    /// Both targets may be null, so a queue row can be shown without a navigation destination.
    /// </summary>
    public string? TargetItemKey { get; }

    public string? TargetNavigationKey { get; }

    [ObservableProperty]
    private string _title;

    public string ToneBrush { get; }
}
