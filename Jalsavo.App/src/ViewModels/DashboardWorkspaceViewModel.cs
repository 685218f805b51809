/*
 * View model behind the dashboard pages. It holds no period, date or filter of its own: it reads
 * and writes them on the shell and listens to the shell's PropertyChanged. When the section, the
 * company or any dashboard filter changes, it rebuilds through the shell's FillDashboard and then
 * raises change for every property. The page shown is taken from the shell's current section key,
 * and the shell sets the content properties through their internal setters. Commands navigate
 * through the shell, stamp a health check time, hand the logs folder to a shell handler, and
 * export CSV or text through a shell save picker.
 */
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.Application.Accounting;

namespace Jalsavo.App.ViewModels;

public sealed record DashboardWorkspaceTargets(string TasksAndAlerts, string Activity);

public sealed record DashboardNavigationTargets(DashboardWorkspaceTargets Workspace);

public sealed record DashboardNavigation(DashboardNavigationTargets Targets);

/// <summary>
/// The five dashboard pages. The shell fills them from the open company whenever a dashboard page
/// opens or the period, as-at date or activity filters change; drill-downs open the section they
/// name and exports write to the file the user picks.
/// </summary>
public sealed partial class DashboardWorkspaceViewModel : ObservableObject
{
    private readonly MainWindowViewModel _shell;

    public DashboardWorkspaceViewModel(MainWindowViewModel shell)
    {
        _shell = shell;
        _shell.PropertyChanged += OnShellChanged;
    }

    public IReadOnlyList<string> PeriodOptions { get; } = ["This month", "Last 3 months", "Last 12 months", "This year"];

    /// <summary>
    /// The shell's period; until one is chosen the dashboard covers the last 12 months.
    /// </summary>
    public string SelectedPeriod
    {
        get => _shell.DashboardPeriod ?? "Last 12 months";
        // The setter does not refresh by itself; the rebuild comes through OnShellChanged when the
        // shell reports a DashboardPeriod change.
        set => _shell.DashboardPeriod = value;
    }

    /// <summary>
    /// The shell's as-at date; until one is picked the dashboard stands at today.
    /// </summary>
    public DateTimeOffset? AsAtDate
    {
        // The DateTime fallback converts to a DateTimeOffset with the local offset.
        get => _shell.DashboardAsAtDatePickerDate ?? DateTime.Today;
        set => _shell.DashboardAsAtDatePickerDate = value;
    }

    public DateTime PeriodEnd => (AsAtDate ?? DateTime.Today).Date;

    /// <summary>
    /// Each range ends on PeriodEnd inclusive. With PeriodEnd on 15 March, Last 3 months starts 16
    /// December and Last 12 months starts 16 March a year earlier. AddMonths clamps to the month's
    /// last day, so PeriodEnd on 31 May gives 28 or 29 February plus one day, that is 1 March, for
    /// Last 3 months. Any unknown period text falls to the 12-month case.
    /// </summary>
    public DateTime PeriodStart => SelectedPeriod switch
    {
        "This month" => new DateTime(PeriodEnd.Year, PeriodEnd.Month, 1),
        "Last 3 months" => PeriodEnd.AddMonths(-3).AddDays(1),
        "This year" => new DateTime(PeriodEnd.Year, 1, 1),
        _ => PeriodEnd.AddMonths(-12).AddDays(1)
    };

    /// <summary>
    /// Section keys of the Tasks &amp; Alerts and Recent Activity pages; ViewRecommendedActions
    /// navigates to the first.
    /// </summary>
    public DashboardNavigation Navigation { get; } = new(new(new("Dashboard:Tasks & Alerts", "Dashboard:Recent Activity")));

    public bool IsVisible => _shell.IsCompanyOpen && Page is not null;

    /// <summary>
    /// The bare "Dashboard" key also shows the Overview page.
    /// </summary>
    public bool IsOverviewVisible => Page is "Dashboard" or "Dashboard:Overview";

    public bool IsAttentionVisible => Page == "Dashboard:Tasks & Alerts";

    public bool IsActivityVisible => Page == "Dashboard:Recent Activity";

    public bool IsBusinessHealthVisible => Page == "Dashboard:Business Health";

    public bool IsSystemHealthVisible => Page == "Dashboard:System Health";

    public string Title { get; internal set; } = string.Empty;
    public string Subtitle { get; internal set; } = string.Empty;
    public BusinessDashboardProjection? Projection { get; internal set; }
    public DashboardKpiCardViewModel? KpiCard1 { get; internal set; }
    public DashboardKpiCardViewModel? KpiCard2 { get; internal set; }
    public DashboardKpiCardViewModel? KpiCard3 { get; internal set; }
    public DashboardKpiCardViewModel? KpiCard4 { get; internal set; }
    public DashboardKpiCardViewModel? KpiCard5 { get; internal set; }
    public DashboardKpiCardViewModel? KpiCard6 { get; internal set; }
    public IReadOnlyList<DashboardListItemViewModel> AttentionItems { get; internal set; } = [];
    public IReadOnlyList<DashboardListItemViewModel> RecentActivityItems { get; internal set; } = [];
    public IReadOnlyList<DashboardActionViewModel> QuickActions { get; internal set; } = [];
    public IReadOnlyList<DashboardListItemViewModel> ContinuityItems { get; internal set; } = [];
    public IReadOnlyList<DashboardTaskQueueSummaryViewModel> TaskQueueSummaries { get; internal set; } = [];
    public IReadOnlyList<DashboardTaskQueueGroupViewModel> TaskQueueGroups { get; internal set; } = [];
    public IReadOnlyList<DashboardActivityTabViewModel> ActivityTabs { get; internal set; } = [];
    public IReadOnlyList<ActivityFeedRecord> ActivityRecords { get; internal set; } = [];
    public IReadOnlyList<DashboardActivityTimelineGroupViewModel> ActivityTimelineGroups { get; internal set; } = [];
    public string ActivityFooterText { get; internal set; } = string.Empty;
    public DashboardBusinessHealthOverallViewModel? BusinessHealth { get; internal set; }
    public IReadOnlyList<DashboardBusinessHealthDimensionViewModel> BusinessHealthDimensions { get; internal set; } = [];
    public IReadOnlyList<DashboardBusinessHealthSectionViewModel> BusinessHealthSections { get; internal set; } = [];
    public IReadOnlyList<DashboardSystemHealthStatusCardViewModel> SystemHealthStatusCards { get; internal set; } = [];
    public IReadOnlyList<DashboardSystemHealthSectionViewModel> SystemHealthSections { get; internal set; } = [];
    public DateTime? LastHealthCheck { get; private set; }

    /// <summary>
    /// Any key whose first colon-separated segment is "Dashboard" is returned whole. For example,
    /// "Dashboard:System Health" is returned as is, and "Sync" gives null, which hides every page.
    /// </summary>
    private string? Page => _shell.CurrentSectionKey.Split(':')[0] == "Dashboard" ? _shell.CurrentSectionKey : null;

    /// <summary>
    /// Rebuilds every page from the open company while a dashboard page shows.
    /// </summary>
    public void Refresh()
    {
        // The shell fills the pages only while a dashboard page is visible with a company open.
        if (IsVisible)
        {
            _shell.FillDashboard(this);
        }

        // The empty property name tells bindings that every property changed. This runs even when
        // nothing was filled, so the visibility flags also update when the user leaves the
        // dashboard.
        OnPropertyChanged(string.Empty);
    }

    [RelayCommand]
    private void Navigate(string? sectionKey)
    {
        // A blank key is ignored rather than passed to the shell.
        if (!string.IsNullOrWhiteSpace(sectionKey))
        {
            _shell.SetCurrentSection(sectionKey);
        }
    }

    [RelayCommand]
    private void SelectActivityCategory(string? category) => _shell.DashboardActivityCategory = category ?? "All Activity";

    [RelayCommand]
    private void OpenAuditLog() => Navigate("Evidence:Audit Trail");

    [RelayCommand]
    private void ViewRecommendedActions() => Navigate(Navigation.Targets.Workspace.TasksAndAlerts);

    [RelayCommand]
    private void OpenSyncAndContinuity() => Navigate("Sync");

    [RelayCommand]
    private void RunHealthCheck()
    {
        // The time is local; Refresh then rebuilds the pages so the shell's fill sees the new
        // LastHealthCheck.
        LastHealthCheck = DateTime.Now;
        Refresh();
    }

    [RelayCommand]
    private void OpenLogs()
    {
        // This is the same Jalsavo folder that Program.WriteCrashLog writes crash.log into. It is
        // created first so the handler gets a folder that exists; without a handler nothing opens.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalsavo");
        Directory.CreateDirectory(folder);
        _shell.OpenDashboardLogsFolderHandler?.Invoke(folder);
    }

    [RelayCommand]
    private Task ExportActivity() => ExportAsync("activity.csv", Csv(
        ["Date", "Category", "Type", "Title", "Description", "Reference", "Amount", "Currency", "Source", "Actor"],
        ActivityRecords.Select(record => new[]
        {
            record.OccurredAtUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), record.Category, record.Type, record.Title,
            record.Description, record.EntityReference, record.Amount?.ToString("0.00", CultureInfo.InvariantCulture) ?? string.Empty,
            record.Currency, record.Source, record.Actor
        })));

    [RelayCommand]
    private Task ExportBusinessHealthSummary() => ExportAsync("business-health-summary.csv", Csv(
        ["Area", "Measure", "Value", "Status", "Detail"],
        new[] { new[] { "Overall", "Score", BusinessHealth?.ScoreDisplay ?? string.Empty, BusinessHealth?.Status ?? string.Empty, BusinessHealth?.Explanation ?? string.Empty } }
            .Concat(BusinessHealthDimensions.Select(dimension => new[] { dimension.Title, "Score", dimension.ScoreDisplay, dimension.Status, dimension.KeyMetric + ". " + dimension.Reason }))
            .Concat(BusinessHealthSections.SelectMany(section => section.Metrics.Select(metric => new[] { section.Title, metric.Title, metric.Value, section.Status, metric.Detail })))));

    /// <summary>
    /// The diagnostics name the company file but not the folder it sits in, so the export can go
    /// to support without the user's paths.
    /// </summary>
    [RelayCommand]
    private Task ExportDiagnostics() => ExportAsync("diagnostics.txt", string.Join(Environment.NewLine,
        new[]
        {
            $"Jalsavo diagnostics, {DateTime.Now:yyyy-MM-dd HH:mm}",
            _shell.AppVersionText,
            $"Runtime: {Environment.Version}, {Environment.OSVersion.Platform}",
            $"Company file: {Path.GetFileName(_shell.CompanyFileLocation)}"
        }
        .Concat(SystemHealthStatusCards.Select(card => $"{card.Title}: {card.Status} ({card.Detail})"))
        .Concat(SystemHealthSections.SelectMany(section => section.Metrics.Select(metric => $"{section.Title} / {metric.Title}: {metric.Value} ({metric.StatusLabel})")))) + Environment.NewLine);

    /// <summary>
    /// The header row comes first and each row's cells are joined by commas. Rows are separated by
    /// Environment.NewLine, and the text ends with one more newline.
    /// </summary>
    private static string Csv(IEnumerable<string> header, IEnumerable<string[]> rows) =>
        string.Join(Environment.NewLine, new[] { header.ToArray() }.Concat(rows).Select(cells => string.Join(",", cells.Select(CsvCell)))) + Environment.NewLine;

    /// <summary>
    /// A value containing a comma, quote, CR or LF is quoted, with inner quotes doubled; for
    /// example, a,"b" becomes "a,""b""". Null becomes an empty cell, and any other value passes
    /// through as is.
    /// </summary>
    private static string CsvCell(string? value) =>
        value is not null && value.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value ?? string.Empty;

    private async Task ExportAsync(string suggestedFileName, string content)
    {
        // A missing picker handler is treated like a cancelled picker: nothing is written.
        var path = _shell.SaveDashboardExportPickerHandlerAsync is null ? null : await _shell.SaveDashboardExportPickerHandlerAsync(suggestedFileName);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // An existing file at the chosen path is overwritten.
        await File.WriteAllTextAsync(path, content);
    }

    private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these shell properties trigger a rebuild; other shell changes leave the dashboard
        // as it is.
        if (e.PropertyName is nameof(MainWindowViewModel.CurrentSectionKey) or nameof(MainWindowViewModel.IsCompanyOpen)
            or nameof(MainWindowViewModel.CompanyFileLocation) or nameof(MainWindowViewModel.DashboardPeriod)
            or nameof(MainWindowViewModel.DashboardAsAtDatePickerDate) or nameof(MainWindowViewModel.DashboardActivityCategory)
            or nameof(MainWindowViewModel.DashboardActivityTypeFilter) or nameof(MainWindowViewModel.DashboardActivitySource)
            or nameof(MainWindowViewModel.DashboardActivityActor) or nameof(MainWindowViewModel.DashboardActivityEntityType))
        {
            Refresh();
        }
    }
}
