/*
 * Defines the fixed set of report layout templates ("harnesses") and a record that ties each
 * report to one of them by name. ReportHarnessCatalog holds eleven specs keyed by uppercase string
 * constants. IsAllowed and Find both do exact, case-sensitive lookups over that one array, so a
 * route's IntendedHarness string can be checked against the catalog.
 */
namespace Jalsavo.App.ViewModels;

public sealed record ReportRouteDefinition(
    string ReportId,
    string DisplayName,
    string Category,
    string IntendedHarness,
    ReportImplementationStatus ImplementationStatus,
    string? HarnessRoute = null,
    string? UnavailableReason = null)
{
    /// <summary>
    /// HarnessPending is shown to users as "Planned". Unsupported and any enum value outside the
    /// named cases, such as a cast integer, both fall to "Unavailable".
    /// </summary>
    public string StatusDisplay => ImplementationStatus switch
    {
        ReportImplementationStatus.Available => "Available",
        ReportImplementationStatus.HarnessPending => "Planned",
        ReportImplementationStatus.Unsupported => "Unavailable",
        _ => "Unavailable",
    };
}

/// <summary>
/// Every field except Key is a short label saying what that region of the harness shows: filters,
/// summary, body and actions.
/// </summary>
public sealed record ReportHarnessSpec(
    string Key,
    string DisplayName,
    string Filters,
    string Summary,
    string Body,
    string Actions);

public static class ReportHarnessCatalog
{
    public const string FinancialStatement = "FINANCIAL_STATEMENT";
    public const string Ageing = "AGEING";
    public const string EntityStatement = "ENTITY_STATEMENT";
    public const string WorkQueue = "WORK_QUEUE";
    public const string Ranking = "RANKING";
    public const string Register = "REGISTER";
    public const string Activity = "ACTIVITY";
    public const string Reconciliation = "RECONCILIATION";
    public const string Temporal = "TEMPORAL";
    public const string Evidence = "EVIDENCE";
    public const string Dashboard = "DASHBOARD";

    /// <summary>
    /// The keys in this list are unique, so Find returns the single match. The order here is the
    /// order callers see through All.
    /// </summary>
    private static readonly ReportHarnessSpec[] Specs =
    [
        new(FinancialStatement, "Financial statement", "Period selector", "KPI summary", "Statement body", "Export, print, PDF"),
        new(Ageing, "Ageing", "As-at date", "KPI cards", "Ageing buckets and entity table", "Export, print, PDF"),
        new(EntityStatement, "Entity statement", "Entity selector", "Statement summary", "Transactions", "Export, print, email, PDF"),
        new(WorkQueue, "Work queue", "Queue filters", "Run status", "Selected item preview", "Selected item actions"),
        new(Ranking, "Ranking", "Date range", "KPI cards", "Ranking table", "Drilldown and export"),
        new(Register, "Register", "Filters", "Summary cards", "Register table", "Drilldown"),
        new(Activity, "Activity", "Date range and filters", "Totals", "Activity table", "Export"),
        new(Reconciliation, "Reconciliation", "Reconciliation scope", "Expected, actual, variance", "Exception table", "Export"),
        new(Temporal, "Temporal", "Date A and Date B", "Comparison summary", "Changes", "Drilldown and evidence links"),
        new(Evidence, "Evidence", "Entity selection", "Summary and timeline", "Snapshots, attachments, audit trail", "Export pack"),
        new(Dashboard, "Dashboard", "Dashboard scope", "KPI cards and trends", "Exceptions and top lists", "Drilldowns"),
    ];

    /// <summary>
    /// Specs are returned in the order they are declared above.
    /// </summary>
    public static IReadOnlyList<ReportHarnessSpec> All => Specs;

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "ageing" returns false while "AGEING"
    /// returns true. A null argument matches no key and yields false.
    /// </summary>
    public static bool IsAllowed(string harness) =>
        Specs.Any(spec => string.Equals(spec.Key, harness, StringComparison.Ordinal));

    /// <summary>
    /// Returns null when no key matches exactly, for example for "Ageing" instead of "AGEING".
    /// </summary>
    public static ReportHarnessSpec? Find(string harness) =>
        Specs.FirstOrDefault(spec => string.Equals(spec.Key, harness, StringComparison.Ordinal));
}
