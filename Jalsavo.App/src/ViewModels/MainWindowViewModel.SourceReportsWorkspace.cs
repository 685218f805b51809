/*
 * Supports three pieces of the UI: a settings tab record whose colours and underline switch on
 * selection, a read-only reports workspace that filters an in-memory list by description, and a
 * static helper that rewrites sync routes and adds missing sync sections. The reports workspace
 * runs Filter from its constructor and on every search change, keeping the current report selected
 * when it still matches. Routes produced by ResolveRoute point at sections that EnsureSections
 * creates.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Jalsavo.Application;
using Jalsavo.Application.Operations;
using Jalsavo.Application.Reporting;
using Jalsavo.Persistence.Sqlite;
using Jalsavo.Integration.GardeVo;
using Jalsavo.Import.GardeVo;
using Jalsavo.Integration.Xero;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Duende.IdentityModel.OidcClient;

namespace Jalsavo.App.ViewModels;

public sealed record SettingsWorkspaceSubsectionViewModel(string Name, string Detail, bool IsSelected)
{
    // Settings is presented at surface emphasis rather than as a status table, so
    // the back-compat status fields are intentionally inert.
    public string Status => string.Empty;
    /// <summary>
    /// A selected tab maps to "success" and any other tab to "neutral", which ToneBrush renders
    /// through its default arm.
    /// </summary>
    public string Tone => IsSelected ? "success" : "neutral";

    // Mockup tab colors: muted mono label, Tideline label + underline when active.
    public string ToneBrush => Tone switch
    {
        "success" => "#3BA37A",
        "warning" => "#DFA84A",
        "danger" => "#B91C1C",
        "info" => "#5B8DEF",
        _ => "#0F2147",
    };

    public string TabLabelBrush => IsSelected ? "#147A55" : "#0F2147";
    public string TabUnderlineBrush => IsSelected ? "#147A55" : "Transparent";
    /// <summary>
    /// A zero height paired with the Transparent brush hides the underline entirely on unselected
    /// tabs.
    /// </summary>
    public double TabUnderlineHeight => IsSelected ? 2 : 0;
}

/// <summary>
/// Typed read model for the reports tab on Jobs & Reports. Sibling of stored
/// reports, exceptions and scheduled runs in the tab. Immutable source evidence;
/// this workspace reads, searches and previews — nothing it shows is regenerated.
/// </summary>
public partial class SourceReportsWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// The full unfiltered list, fixed at construction; Reports holds the filtered view and Summary
    /// compares the two counts.
    /// </summary>
    private readonly IReadOnlyList<StoredSourceReport> _reports;
    private readonly Action<string> _navigate;
    private readonly string? _loadError;

    public SourceReportsWorkspaceViewModel(
        IReadOnlyList<StoredSourceReport> reports,
        Action<string> navigate,
        string? loadError = null)
    {
        _reports = reports;
        _navigate = navigate;
        _loadError = loadError;
        // Filtering here fills Reports and selects the first report before the view binds.
        Filter();
    }

    public ObservableCollection<StoredSourceReport> Reports { get; } = new();

    [ObservableProperty]
    private string _search = "";

    [ObservableProperty]
    private StoredSourceReport? _selectedReport;

    [ObservableProperty]
    private bool _showOriginal;

    public bool HasReports => Reports.Count > 0;
    public bool HasSelection => SelectedReport != null;
    /// <summary>
    /// A load error replaces both messages; otherwise with 10 stored reports and 3 matching the
    /// search this reads "3 of 10 saved reports".
    /// </summary>
    public string Summary => _loadError ?? (_reports.Count == 0
        ? "No saved source reports in this company file. Import a GardeVo export containing stored reports, or receive them through Sync."
        : $"{Reports.Count} of {_reports.Count} saved reports · immutable source evidence");

    private void Filter()
    {
        // The id is captured before clearing so the same report can be reselected if it still
        // matches; an empty search matches every description.
        string? previous = SelectedReport?.Id;
        Reports.Clear();
        foreach (StoredSourceReport report in _reports.Where(x => x.Description.Contains(Search, StringComparison.OrdinalIgnoreCase)))
            Reports.Add(report);
        // Falls back to the first match, or null when nothing matches; the generated setter only
        // raises the change hook when the value actually changes.
        SelectedReport = Reports.FirstOrDefault(x => x.Id == previous) ?? Reports.FirstOrDefault();
        OnPropertyChanged(nameof(HasReports));
        OnPropertyChanged(nameof(Summary));
    }

    partial void OnSearchChanged(string value) => Filter();

    partial void OnSelectedReportChanged(StoredSourceReport? value)
    {
        // Each newly selected report opens with the original view switched off.
        ShowOriginal = false;
        OnPropertyChanged(nameof(HasSelection));
    }

    [RelayCommand]
    private void ToggleOriginal() => ShowOriginal = !ShowOriginal;

    [RelayCommand]
    private void OpenSync() => _navigate("Sync:Connections");
}

public static class SyncWorkspaceFactory
{
    /// <summary>
    /// Settings and detailed sync routes are redirected to the sync section that now hosts them;
    /// any other route passes through unchanged.
    /// </summary>
    public static string ResolveRoute(string route) => route switch
    {
        "Settings:GardeVo Connection" => "Sync:Connections",
        "Sync:Xero Mapping" or "Sync:QuickBooks Evidence" or "Sync:Outbox" or "Sync:Conflicts" => "Sync:Diagnostics",
        _ => route,
    };

    public static void EnsureSections(IDictionary<string, WorkspaceSectionViewModel> sections)
    {
        // Existing entries are left untouched and only missing routes are added, so calling this
        // repeatedly adds nothing new.
        foreach (string section in new[] { "Overview", "Connections", "Sync History", "Diagnostics" })
        {
            string route = $"Sync:{section}";
            if (!sections.ContainsKey(route))
                sections[route] = new WorkspaceSectionViewModel(section, section, "Connections and updates for this company file.", string.Empty,
                    new(), new(), new(), new(), "Sync", route, WorkspaceHarnessKind.Unspecified, OperationsRailHarnessKind.Unspecified,
                    ListHarnessKind.Unspecified, RowOpenBehaviorKind.Unspecified, "", BulkActionModelKind.Unspecified);
        }
    }
}
