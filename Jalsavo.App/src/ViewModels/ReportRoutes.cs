/*
 * Keeps a report screen's period selector and its two date pickers in step, and resolves report
 * ids and navigation routes to report definitions. ReportPeriodSelection copies the shell's
 * computed range start and end into the pickers when one of four named periods is chosen. It
 * switches the period to "Custom" when a picker is edited by hand, and a per-shell flag stops its
 * own copy from counting as a hand edit. ReportRouteRegistry holds a fixed table of entries and
 * lookup dictionaries built from that table. Callers turn an id or a route string into a
 * definition, or build an unsupported placeholder with Missing.
 */
using System.Runtime.CompilerServices;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Handles report period picker synchronization.
/// </summary>
public static class ReportPeriodSelection
{
    /// <summary>
    /// Holds one flag per shell instance without keeping the shell alive; an entry goes away once
    /// its shell is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<MainWindowViewModel, State> States = new();

    public static void Apply(MainWindowViewModel shell, string period)
    {
        // Only these four exact, case-sensitive names copy the range into the pickers; "Custom" or
        // any other value returns here, so a range the user set by hand is left as it is.
        if (period != "This month" && period != "Last month" &&
            period != "This quarter" && period != "This financial year")
            return;

        var state = States.GetOrCreateValue(shell);
        // If writing a picker date leads back into Apply for the same shell, the nested call
        // returns here instead of writing again.
        if (state.Applying) return;

        // The flag must be set before the picker writes so that DateEdited, reached through those
        // writes, treats them as programmatic and leaves the period unchanged.
        state.Applying = true;
        try
        {
            // The DateTimeOffset constructor takes its offset from the DateTime's Kind: a UTC
            // value gets a zero offset, and a local or unspecified value gets the local offset.
            shell.SimpleReportFromDatePickerDate = new DateTimeOffset(shell.SimpleReportRangeStart);
            shell.SimpleReportToDatePickerDate = new DateTimeOffset(shell.SimpleReportRangeEnd);
        }
        finally
        {
            // Clearing the flag in finally means a throwing setter cannot leave it stuck true,
            // which would make DateEdited ignore every later user edit.
            state.Applying = false;
        }
    }

    public static void DateEdited(MainWindowViewModel shell, DateTimeOffset? value)
    {
        // A null value, such as a cleared picker, keeps the current period. For a shell that never
        // ran Apply, GetOrCreateValue creates a state whose flag is false, so any non-null date
        // counts as a user edit.
        if (value != null && !States.GetOrCreateValue(shell).Applying)
            shell.SimpleReportPeriod = "Custom";
    }

    private sealed class State { public bool Applying; }
}

public static class ReportRouteRegistry
{
    /// <summary>
    /// Each route is "Reports:" followed by the display name; RouteToReportId maps these strings
    /// back to report ids.
    /// </summary>
    public const string AgedReceivablesSummaryRoute = "Reports:Aged Receivables Summary";
    public const string AgedPayablesSummaryRoute = "Reports:Aged Payables Summary";
    public const string CustomerStatementRoute = "Reports:Customer Statement";
    public const string SupplierStatementRoute = "Reports:Supplier Statement";
    public const string SalesByCustomerRoute = "Reports:Sales by Customer";
    public const string SalesByItemRoute = "Reports:Sales by Item";
    public const string InvoiceStatusSummaryRoute = "Reports:Invoice Status Summary";
    public const string SalesTaxSummaryRoute = "Reports:Sales Tax Summary";
    public const string PurchasesBySupplierRoute = "Reports:Purchases by Supplier";
    public const string PurchasesByItemRoute = "Reports:Purchases by Item";
    public const string BillStatusSummaryRoute = "Reports:Bill Status Summary";
    public const string PurchaseTaxSummaryRoute = "Reports:Purchase Tax Summary";
    public const string TaxReportsRoute = "Reports:Tax Reports";
    public const string CashFlowRoute = "Reports:Cash Flow";
    public const string ProfitAndLossRoute = "Reports:Profit & Loss";
    public const string BalanceSheetRoute = "Reports:Balance Sheet";
    public const string TrialBalanceRoute = "Reports:Trial Balance";
    public const string GeneralLedgerRoute = "Reports:General Ledger";
    public const string AccountTransactionsRoute = "Reports:Account Transactions";

    /// <summary>
    /// Ids must be unique ignoring case, or building ByReportId throws during type initialization.
    /// The RPT-STAX and RPT-PTAX entries carry TaxReportsRoute as their harness route, while their
    /// own route constants still map back to their ids in RouteToReportId.
    /// </summary>
    private static readonly ReportRouteDefinition[] Entries =
    {
        Available("RPT-AR", "Aged Receivables Summary", "Receivables", "AGEING", AgedReceivablesSummaryRoute),
        Available("RPT-AP", "Aged Payables Summary", "Payables", "AGEING", AgedPayablesSummaryRoute),
        Available("RPT-CSTMT", "Customer Statement", "Sales", "ENTITY_STATEMENT", CustomerStatementRoute),
        Available("RPT-SSTMT", "Supplier Statement", "Purchases", "ENTITY_STATEMENT", SupplierStatementRoute),
        Available("RPT-SCUST", "Sales by Customer", "Sales", "RANKING", SalesByCustomerRoute),
        Available("RPT-SITEM", "Sales by Item", "Sales", "RANKING", SalesByItemRoute),
        Available("RPT-ISTATUS", "Invoice Status Summary", "Sales", "DASHBOARD", InvoiceStatusSummaryRoute),
        Available("RPT-STAX", "Sales Tax Summary", "Sales", "RECONCILIATION", TaxReportsRoute),
        Available("RPT-PSUP", "Purchases by Supplier", "Purchases", "RANKING", PurchasesBySupplierRoute),
        Available("RPT-PITEM", "Purchases by Item", "Purchases", "RANKING", PurchasesByItemRoute),
        Available("RPT-BSTATUS", "Bill Status Summary", "Purchases", "DASHBOARD", BillStatusSummaryRoute),
        Available("RPT-PTAX", "Purchase Tax Summary", "Purchases", "RECONCILIATION", TaxReportsRoute),
        Available("RPT-PL", "Profit & Loss", "Accounting", "FINANCIAL_STATEMENT", ProfitAndLossRoute),
        Available("RPT-BS", "Balance Sheet", "Accounting", "FINANCIAL_STATEMENT", BalanceSheetRoute),
        Available("RPT-TB", "Trial Balance", "Accounting", "FINANCIAL_STATEMENT", TrialBalanceRoute),
        Available("RPT-GL", "General Ledger", "Accounting", "ACTIVITY", GeneralLedgerRoute),
        Available("RPT-AT", "Account Transactions", "Accounting", "ACTIVITY", AccountTransactionsRoute),
        Available("RPT-TAX", "Tax Reports", "Tax", "RECONCILIATION", TaxReportsRoute),
        Available("RPT-CF", "Cash Flow", "Financial", "FINANCIAL_STATEMENT", CashFlowRoute),

        Pending("RPT-PROJ-PNL", "Project Profitability", "Projects", "RANKING"),
        Pending("RPT-PROJ-TIME", "Time by Project", "Projects", "RANKING"),
        Pending("RPT-PROJ-TASK", "Time by Task", "Projects", "RANKING"),
        Pending("RPT-PROJ-UNBILLED", "Unbilled Time", "Projects", "ACTIVITY"),
        Pending("RPT-PROJ-BILLING", "Project Billing Summary", "Projects", "DASHBOARD"),
        Pending("RPT-PROJ-ACTIVITY", "Project Activity Evidence", "Projects", "EVIDENCE"),
        Pending("RPT-PROJ-SNAP", "Project Snapshot History", "Projects", "TEMPORAL"),
        Pending("RPT-FA-REG", "Asset Register Summary", "Assets", "REGISTER"),
        Pending("RPT-FA-DEP", "Depreciation Schedule", "Assets", "ACTIVITY"),
        Pending("RPT-FA-DISP", "Disposals and Gain/Loss", "Assets", "ACTIVITY"),
        Pending("RPT-FA-TAX", "Tax Depreciation", "Assets", "RECONCILIATION"),
        Pending("RPT-FA-REC", "Asset Reconciliation", "Assets", "RECONCILIATION"),
        Pending("PAYR-SUMMARY", "Payroll Summary", "Payroll", "DASHBOARD"),
        Pending("PAYR-EARNINGS", "Employee Earnings", "Payroll", "ENTITY_STATEMENT"),
        Pending("PAYR-LEAVE", "Leave Liability", "Payroll", "ACTIVITY"),
        Pending("PAYR-SUPER", "Superannuation Summary", "Payroll", "ACTIVITY"),
        Pending("PAYR-RUNS", "Pay Run History", "Payroll", "ACTIVITY"),
        Pending("PAYR-SLIPS", "Payslip Evidence", "Payroll", "EVIDENCE"),
        Pending("PAYR-SNAPSHOT", "Employee Snapshot History", "Payroll", "TEMPORAL"),
        Pending("PAYR-AUDIT", "Payroll Audit Trail", "Payroll", "EVIDENCE")
    };

    /// <summary>
    /// Static initializers run in textual order, so this must stay below Entries, which it reads.
    /// </summary>
    private static readonly Dictionary<string, ReportRouteDefinition> ByReportId =
        Entries.ToDictionary(entry => entry.ReportId, comparer: StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Aliases resolve one level and only in TryFindByReportId; for example, "rpt-ar-sum" becomes
    /// "RPT-AR" and returns the Aged Receivables entry.
    /// </summary>
    private static readonly Dictionary<string, string> ReportAliases =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["RPT-AR-SUM"] = "RPT-AR",
            ["RPT-AP-SUM"] = "RPT-AP"
        };

    /// <summary>
    /// Index initializers use the indexer setter, so a repeated key would silently overwrite the
    /// earlier one rather than throw. Short and plural route names share ids with their full
    /// routes, except "Reports:Customer Statements", whose id has no entry in Entries.
    /// </summary>
    private static readonly Dictionary<string, string> RouteToReportId =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [AgedReceivablesSummaryRoute] = "RPT-AR",
            ["Reports:Aged Receivables"] = "RPT-AR",
            [AgedPayablesSummaryRoute] = "RPT-AP",
            ["Reports:Aged Payables"] = "RPT-AP",
            [CustomerStatementRoute] = "RPT-CSTMT",
            ["Reports:Customer Statements"] = "RPT-CSTMT-RUN",
            [SupplierStatementRoute] = "RPT-SSTMT",
            ["Reports:Supplier Statements"] = "RPT-SSTMT",
            [SalesByCustomerRoute] = "RPT-SCUST",
            [SalesByItemRoute] = "RPT-SITEM",
            [InvoiceStatusSummaryRoute] = "RPT-ISTATUS",
            [SalesTaxSummaryRoute] = "RPT-STAX",
            [PurchasesBySupplierRoute] = "RPT-PSUP",
            [PurchasesByItemRoute] = "RPT-PITEM",
            [BillStatusSummaryRoute] = "RPT-BSTATUS",
            [PurchaseTaxSummaryRoute] = "RPT-PTAX",
            [ProfitAndLossRoute] = "RPT-PL",
            [BalanceSheetRoute] = "RPT-BS",
            [TrialBalanceRoute] = "RPT-TB",
            [GeneralLedgerRoute] = "RPT-GL",
            [AccountTransactionsRoute] = "RPT-AT",
            [TaxReportsRoute] = "RPT-TAX",
            [CashFlowRoute] = "RPT-CF"
        };

    /// <summary>
    /// Returns entries in declared order, with entries that have a route first and pending ones
    /// after them.
    /// </summary>
    public static IReadOnlyList<ReportRouteDefinition> All => Entries;

    public static bool TryFindByReportId(string reportId, out ReportRouteDefinition? definition)
    {
        if (!string.IsNullOrWhiteSpace(reportId))
        {
            // GetValueOrDefault falls back to the given id when no alias matches, so plain ids
            // pass through unchanged.
            var resolvedId = ReportAliases.GetValueOrDefault(reportId, reportId);
            if (ByReportId.TryGetValue(resolvedId, out definition))
                return true;
        }

        // Reached for a null, empty or whitespace id, or for an id with no entry after alias
        // resolution.
        definition = null;
        return false;
    }

    public static bool TryFindByRoute(string? route, out ReportRouteDefinition? definition)
    {
        if (!string.IsNullOrWhiteSpace(route)
            && RouteToReportId.TryGetValue(route, out var reportId))
        {
            // This id has no registry entry, so a new pending definition is built on each call,
            // and TryFindByReportId("RPT-CSTMT-RUN") still returns false.
            if (string.Equals(reportId, "RPT-CSTMT-RUN", StringComparison.OrdinalIgnoreCase))
            {
                definition = Pending("RPT-CSTMT-RUN", "Customer Statements", "Sales", "ENTITY_STATEMENT");
                return true;
            }

            // Other ids go through TryFindByReportId, so route lookups also pass through alias
            // resolution.
            return TryFindByReportId(reportId, out definition);
        }

        definition = null;
        return false;
    }

    /// <summary>
    /// Blank inputs fall back to "UNKNOWN" and "Requested report". The category is always
    /// "Reports", the status Unsupported and the route null, and the message is built from the
    /// resolved name. For example, Missing("", "") describes "Requested report".
    /// </summary>
    public static ReportRouteDefinition Missing(string reportId, string displayName, string intendedHarness = "ACTIVITY")
    {
        var name = string.IsNullOrWhiteSpace(displayName) ? "Requested report" : displayName;
        return new ReportRouteDefinition(
            string.IsNullOrWhiteSpace(reportId) ? "UNKNOWN" : reportId,
            name,
            "Reports",
            intendedHarness,
            ReportImplementationStatus.Unsupported,
            null,
            $"{name} is not available because no report route registry entry exists for this report.");
    }

    /// <summary>
    /// Available entries carry their harness route and no message.
    /// </summary>
    private static ReportRouteDefinition Available(string reportId, string displayName, string category, string harness, string? harnessRoute)
        => new(reportId, displayName, category, harness, ReportImplementationStatus.Available, harnessRoute, null);

    /// <summary>
    /// Pending entries get the HarnessPending status with a null route and no message, so they can
    /// be listed but not opened.
    /// </summary>
    private static ReportRouteDefinition Pending(string reportId, string displayName, string category, string harness)
        => new(reportId, displayName, category, harness, ReportImplementationStatus.HarnessPending, null, null);
}
