/*
 * Compares the shell's locally calculated report with a saved source report of the same kind. The
 * constructor applies the shell's period and loads account codes, base currency, the matching
 * stored reports and evidence freshness from the database. It then picks a report and runs the
 * comparison. RefreshComparison sends the shell's drillable rows, period and filter state to
 * SourceReportComparison and replaces ComparisonRows with the result. Selecting another report
 * hides the original view and reruns the comparison.
 */
using Jalsavo.Application.Reporting;
using Jalsavo.Persistence.Sqlite;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace Jalsavo.App.ViewModels;

public partial class FinancialReportsWorkspaceViewModel : ObservableObject
{
    private readonly IReadOnlyDictionary<string, string> _accountCodes;
    private readonly string _currency;
    public MainWindowViewModel Shell { get; }
    public IReadOnlyList<StoredSourceReport> Reports { get; }
    public string Freshness { get; }
    public string CurrencyDisplay => _currency ?? "Currency not recorded";
    public bool HasReports => Reports.Count > 0;
    public string Kind => StoredSourceReportReader.NormalizeKind(Shell.SimpleReportTitle, "");
    [ObservableProperty] private StoredSourceReport? _selectedReport;
    [ObservableProperty] private bool _showComparison;
    [ObservableProperty] private bool _showOriginal;
    [ObservableProperty] private string _comparisonStatus = "No saved source report";
    [ObservableProperty] private string _comparisonExplanation = "";
    public ObservableCollection<ReportComparisonRow> ComparisonRows { get; } = [];

    public FinancialReportsWorkspaceViewModel(MainWindowViewModel shell, LocalCompanyFileDatabase database)
    {
        Shell = shell;
        ReportPeriodSelection.Apply(shell, shell.SimpleReportPeriod);
        // Defaults are set before the try block so a database failure still leaves an empty,
        // usable workspace, with _currency null and CurrencyDisplay showing its fallback text.
        _accountCodes = new Dictionary<string, string>();
        Reports = [];
        Freshness = "Calculated from the local ledger";
        try
        {
            _accountCodes = database.LoadSourceReportAccountCodes();
            _currency = database.GetHeader().BaseCurrency;
            // Only stored reports whose Kind equals this workspace's Kind are kept.
            Reports = database.LoadStoredSourceReports().Where(x => x.Kind == Kind).ToArray();
            var frontier = database.LoadReportEvidenceFrontier();
            Freshness = frontier.AcceptedAtUtc is { } at ? $"Local ledger + accepted source evidence · source last accepted {at:dd MMM yyyy HH:mm} UTC" : "Calculated from the local ledger · no source evidence accepted";
        }
        catch (Exception ex) { Freshness = "Local report shown. Saved source evidence could not be read: " + ex.Message; }
        // Prefers the report for the shell's current period. For ProfitAndLoss both From and To
        // must match the range, while other kinds match To against the as-at date. Otherwise it
        // takes the first report, or null if none exist.
        SelectedReport = Reports.FirstOrDefault(x => x.To == (Kind == "ProfitAndLoss" ? shell.SimpleReportRangeEnd : shell.SimpleReportAsAtDate) && (Kind != "ProfitAndLoss" || x.From == shell.SimpleReportRangeStart)) ?? Reports.FirstOrDefault();
        RefreshComparison();
    }
    public void RefreshComparison()
    {
        ComparisonRows.Clear();
        if (SelectedReport is null) { ComparisonStatus = "No saved source report"; ComparisonExplanation = "Local reports are available now. Saved Xero reports appear after importing an export that contains them."; return; }
        // Counts as compatible only with no search text and every filter blank or starting with
        // "All ".
        var compatible = string.IsNullOrWhiteSpace(Shell.SimpleReportSearchText) && IsAll(Shell.SimpleReportTrackingFilter) && IsAll(Shell.SimpleReportAccountFilter) && IsAll(Shell.SimpleReportAccountTypeFilter);
        // Only rows with a drill-down target become local accounts.
        var local = Shell.SimpleReportRows.Where(x => !string.IsNullOrEmpty(x.PrimaryDrilldown)).Select(x => new LocalReportAccount(x.Reference, x.Title, x.NetAmount)).ToArray();
        // A start date is passed only for ProfitAndLoss; other kinds compare at the as-at date
        // alone.
        var result = SourceReportComparison.Compare(SelectedReport, Kind, Kind == "ProfitAndLoss" ? Shell.SimpleReportRangeStart : null, Kind == "ProfitAndLoss" ? Shell.SimpleReportRangeEnd : Shell.SimpleReportAsAtDate, Shell.SimpleReportAccountingBasis, _currency, compatible, local, _accountCodes);
        ComparisonStatus = result.Status; ComparisonExplanation = result.Explanation;
        foreach (var row in result.Rows) ComparisonRows.Add(row);
    }
    private static bool IsAll(string? filter) => string.IsNullOrWhiteSpace(filter) || filter!.StartsWith("All ", StringComparison.Ordinal);
    [RelayCommand] private void OpenArchive() => Shell.SetCurrentSection("Evidence:Source reports");
    [RelayCommand] private void ToggleOriginal() => ShowOriginal = !ShowOriginal;
    [RelayCommand] private void ReviewTransactions(ReportComparisonRow? row)
    {
        if (row is null) return;
        // Finds the drillable local row whose Reference equals the row's Code, and does nothing if
        // there is none.
        var local = Shell.SimpleReportRows.FirstOrDefault(x => x.Reference == row.Code && !string.IsNullOrEmpty(x.PrimaryDrilldown));
        if (local is not null) Shell.OpenSimpleReportPrimaryDrilldownCommand.Execute(local);
    }
    /// <summary>
    /// Resets the original view so a newly selected report opens on the comparison.
    /// </summary>
    partial void OnSelectedReportChanged(StoredSourceReport? value) { ShowOriginal = false; RefreshComparison(); }
}
