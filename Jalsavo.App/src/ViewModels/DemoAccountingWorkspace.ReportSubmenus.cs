/*
 * Builds the read-only report submenu pages of the demo accounting workspace from one import
 * result and two prepared reports. AddReportSubmenuSections writes one section per report into the
 * caller's dictionary, keyed by a "Reports:..." workspace key. Each section goes through
 * BuildReportSection, which uses that key to pick a harness code through ReportHarnessForSection.
 * It then stamps the harness onto rows that lack one (ClassifyReportRows) and picks the detail
 * metric layout for that harness (ReportSectionMetrics). The card values are counts or totals
 * taken directly from the import result, so they describe the imported evidence rather than
 * posted-ledger figures.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Jalsavo.Import.GardeVo;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// Assigns through the indexer, so an existing entry with the same key is replaced rather than
    /// causing an error. Every section receives the same cards collection instance, so a change to
    /// it is visible in all report sections. Each row's summary value is computed here, once per
    /// call.
    /// </summary>
    private static void AddReportSubmenuSections(
        IDictionary<string, WorkspaceSectionViewModel> sections,
        GardeVoImportResult result,
        ObservableCollection<StatusCardViewModel> cards,
        Jalsavo.Reporting.TrialBalanceReport trialBalance,
        Jalsavo.Reporting.GeneralLedgerReport generalLedger)
    {
        // The Profit & Loss card value is the sum of NetAmount over every journal line whose
        // AccountType is exactly REVENUE, OTHERINCOME, DIRECTCOSTS or EXPENSE. A null amount
        // counts as zero, so lines of 100, null and 40 give 140. Signs are summed as stored, and
        // the currency is always AUD.
        sections["Reports:Profit & Loss"] = BuildReportSection(
            "Reports:Profit & Loss",
            "Profit & Loss",
            "Income, expenses, and net profit/loss for a selected period using the FINANCIAL_STATEMENT harness.",
            BuildReportCardRows(
                ("RPT-PL", "Profit & Loss", "Financial report", Money(result.Journals.SelectMany(journal => journal.Lines).Where(line => line.AccountType is "REVENUE" or "OTHERINCOME" or "DIRECTCOSTS" or "EXPENSE").Sum(line => line.NetAmount ?? 0m), "AUD"), "Available", "FINANCIAL_STATEMENT")),
            cards);

        // The Balance Sheet card shows how many rows the trial balance has, not a monetary total.
        // N0 formats the count with the current culture's grouping, for example 1234 becomes
        // "1,234" in an English culture.
        sections["Reports:Balance Sheet"] = BuildReportSection(
            "Reports:Balance Sheet",
            "Balance Sheet",
            "Assets, liabilities, equity, net assets, and balance warning using the FINANCIAL_STATEMENT harness.",
            BuildReportCardRows(
                ("RPT-BS", "Balance Sheet", "Financial report", $"{trialBalance.Rows.Count:N0} account balances", "Available", "FINANCIAL_STATEMENT")),
            cards);

        // The Trial Balance and General Ledger sections build their rows from the prepared reports
        // through separate row builders instead of a single summary card.
        sections["Reports:Trial Balance"] = BuildReportSection(
            "Reports:Trial Balance",
            "Trial Balance",
            "Debit and credit balances for all ledger accounts at a chosen date using the FINANCIAL_STATEMENT harness.",
            BuildTrialBalanceRows(trialBalance),
            cards);

        sections["Reports:General Ledger"] = BuildReportSection(
            "Reports:General Ledger",
            "General Ledger",
            "Ledger activity grouped by account for a selected period using the ACTIVITY harness.",
            BuildGeneralLedgerRows(generalLedger),
            cards);

        // Account Transactions reuses the general ledger rows, so these two sections list the same
        // entries under different headings and descriptions.
        sections["Reports:Account Transactions"] = BuildReportSection(
            "Reports:Account Transactions",
            "Account Transactions",
            "Flexible account transaction activity, filters, balances, and document/evidence drilldown using the ACTIVITY harness.",
            BuildGeneralLedgerRows(generalLedger),
            cards);

        // Receivable invoices are those whose Type equals "ACCREC" ignoring case. The Aged
        // Receivables and Aged Receivables Summary cards therefore show the same count.
        sections["Reports:Aged Receivables"] = BuildReportSection(
            "Reports:Aged Receivables",
            "Aged Receivables",
            "Receivables report availability from imported sales invoice evidence.",
            BuildReportCardRows(
                ("RPT-AR", "Aged Receivables Summary", "Receivables report", $"{result.Invoices.Count(invoice => string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase)):N0} invoices", "Available", "AGEING")),
            cards);

        sections["Reports:Aged Receivables Summary"] = BuildReportSection(
            "Reports:Aged Receivables Summary",
            "Aged Receivables Summary",
            "Current-projection receivables ageing by customer, with report options and drilldown.",
            BuildReportCardRows(
                ("RPT-AR-SUM", "Aged Receivables Summary", "Receivables summary", $"{result.Invoices.Count(invoice => string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase)):N0} invoices", "Available", "AGEING")),
            cards);

        // Payable bills are matched on Type "ACCPAY" ignoring case. Both Aged Payables cards show
        // the same number.
        sections["Reports:Aged Payables"] = BuildReportSection(
            "Reports:Aged Payables",
            "Aged Payables",
            "Payables report availability from imported supplier bill evidence.",
            BuildReportCardRows(
                ("RPT-AP", "Aged Payables Summary", "Payables report", $"{result.Invoices.Count(invoice => string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase)):N0} bills", "Available", "AGEING")),
            cards);

        sections["Reports:Aged Payables Summary"] = BuildReportSection(
            "Reports:Aged Payables Summary",
            "Aged Payables Summary",
            "Outstanding supplier balances grouped by ageing bucket as at a selected date.",
            BuildReportCardRows(
                ("RPT-AP-SUM", "Aged Payables Summary", "Payables summary", $"{result.Invoices.Count(invoice => string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase)):N0} bills", "Available", "AGEING")),
            cards);

        // This card's status is "Harness pending". The value is only the number of imported tax
        // rates, not a tax amount.
        sections["Reports:Tax Reports"] = BuildReportSection(
            "Reports:Tax Reports",
            "Tax Reports",
            "Tax report availability from imported tax rates and transaction tax totals. Lodgement-ready tax reporting is planned.",
            BuildReportCardRows(
                ("RPT-TAX", "GST/tax summary", "Tax report", $"{result.TaxRates.Count:N0} tax rates", "Harness pending", "RECONCILIATION")),
            cards);

        // Cash Flow counts imported bank transactions and is also marked "Harness pending". Its
        // harness still resolves to FINANCIAL_STATEMENT from the key.
        sections["Reports:Cash Flow"] = BuildReportSection(
            "Reports:Cash Flow",
            "Cash Flow",
            "Cash-flow report availability from imported bank transaction evidence. Forecasting and export remain planned.",
            BuildReportCardRows(
                ("RPT-CF", "Cash Flow", "Cash report", $"{result.BankTransactions.Count:N0} bank transactions", "Harness pending", "FINANCIAL_STATEMENT")),
            cards);

        // The customer and supplier counts come from CustomerContactIds and SupplierContactIds,
        // and only their Count is used here.
        sections["Reports:Customer Statement"] = BuildReportSection(
            "Reports:Customer Statement",
            "Customer Statement",
            "Customer-facing receivables statement generated for a selected customer as at a selected date.",
            BuildReportCardRows(
                ("RPT-CSTMT", "Customer Statement", "Customer report", $"{CustomerContactIds(result).Count:N0} customers", "Available", "ENTITY_STATEMENT")),
            cards);

        // Sales by Customer sums Total over ACCREC invoices, with a null total counting as zero.
        // For example, totals of 250, null and 50 give 300 AUD.
        sections["Reports:Sales by Customer"] = BuildReportSection(
            "Reports:Sales by Customer",
            "Sales by Customer",
            "Rank customers by sales activity for a selected period, including payments, credits, and open receivables.",
            BuildReportCardRows(
                ("RPT-SCUST", "Sales by Customer", "Sales report", Money(result.Invoices.Where(invoice => string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase)).Sum(invoice => invoice.Total ?? 0m), "AUD"), "Available", "RANKING")),
            cards);

        // This section and the "Reports:Supplier Statement" section further down produce rows with
        // the same id, title and value. They differ only in workspace key, heading and
        // description.
        sections["Reports:Supplier Statements"] = BuildReportSection(
            "Reports:Supplier Statements",
            "Supplier Statements",
            "Supplier statement report availability from imported supplier and bill evidence.",
            BuildReportCardRows(
                ("RPT-SSTMT", "Supplier Statement", "Supplier report", $"{SupplierContactIds(result).Count:N0} suppliers", "Available", "ENTITY_STATEMENT")),
            cards);

        sections["Reports:Sales by Item"] = BuildReportSection(
            "Reports:Sales by Item",
            "Sales by Item",
            "Rank items by receivable invoice line activity for a selected period.",
            BuildReportCardRows(
                ("RPT-SITEM", "Sales by Item", "Item report", $"{result.Items.Count:N0} items", "Available", "RANKING")),
            cards);

        sections["Reports:Invoice Status Summary"] = BuildReportSection(
            "Reports:Invoice Status Summary",
            "Invoice Status Summary",
            "Summarise receivable invoice counts and values by status.",
            BuildReportCardRows(
                ("RPT-ISTATUS", "Invoice Status Summary", "Invoice report", $"{result.Invoices.Count(invoice => string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase)):N0} invoices", "Available", "DASHBOARD")),
            cards);

        // The sales tax and purchase tax cards both show the total number of imported tax rates,
        // not a figure filtered to sales or purchases.
        sections["Reports:Sales Tax Summary"] = BuildReportSection(
            "Reports:Sales Tax Summary",
            "Sales Tax Summary",
            "Summarise sales tax collected by tax rate from receivable invoice lines.",
            BuildReportCardRows(
                ("RPT-STAX", "Sales Tax Summary", "Tax report", $"{result.TaxRates.Count:N0} tax rates", "Available", "RECONCILIATION")),
            cards);

        sections["Reports:Supplier Statement"] = BuildReportSection(
            "Reports:Supplier Statement",
            "Supplier Statement",
            "Supplier-facing payables statement generated for a selected supplier as at a selected date.",
            BuildReportCardRows(
                ("RPT-SSTMT", "Supplier Statement", "Supplier report", $"{SupplierContactIds(result).Count:N0} suppliers", "Available", "ENTITY_STATEMENT")),
            cards);

        // Purchases by Supplier sums Total over ACCPAY bills, with a null total counting as zero,
        // and always formats the result as AUD.
        sections["Reports:Purchases by Supplier"] = BuildReportSection(
            "Reports:Purchases by Supplier",
            "Purchases by Supplier",
            "Rank suppliers by payable bill activity for a selected period.",
            BuildReportCardRows(
                ("RPT-PSUP", "Purchases by Supplier", "Purchase report", Money(result.Invoices.Where(invoice => string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase)).Sum(invoice => invoice.Total ?? 0m), "AUD"), "Available", "RANKING")),
            cards);

        sections["Reports:Purchases by Item"] = BuildReportSection(
            "Reports:Purchases by Item",
            "Purchases by Item",
            "Rank items by payable bill line activity for a selected period.",
            BuildReportCardRows(
                ("RPT-PITEM", "Purchases by Item", "Item report", $"{result.Items.Count:N0} items", "Available", "RANKING")),
            cards);

        sections["Reports:Bill Status Summary"] = BuildReportSection(
            "Reports:Bill Status Summary",
            "Bill Status Summary",
            "Summarise payable bill counts and values by status.",
            BuildReportCardRows(
                ("RPT-BSTATUS", "Bill Status Summary", "Bill report", $"{result.Invoices.Count(invoice => string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase)):N0} bills", "Available", "DASHBOARD")),
            cards);

        sections["Reports:Purchase Tax Summary"] = BuildReportSection(
            "Reports:Purchase Tax Summary",
            "Purchase Tax Summary",
            "Summarise purchase tax by tax rate from payable bill lines.",
            BuildReportCardRows(
                ("RPT-PTAX", "Purchase Tax Summary", "Tax report", $"{result.TaxRates.Count:N0} tax rates", "Available", "RECONCILIATION")),
            cards);
    }

    /// <summary>
    /// Assembles one report page. The harness is derived from workspaceKey alone, so the harness
    /// text inside a row tuple does not change the section's harness, metrics or inspector events.
    /// The three inspector events are the same for every report apart from the heading and harness
    /// code in the first one.
    /// </summary>
    private static WorkspaceSectionViewModel BuildReportSection(
        string workspaceKey,
        string heading,
        string description,
        ObservableCollection<WorkItemRowViewModel> rows,
        ObservableCollection<StatusCardViewModel> cards)
    {
        var harness = ReportHarnessForSection(workspaceKey);
        // If the catalog has no entry, or its entry has no display name, the raw code is shown
        // instead. For example, the subtitle would read "ACTIVITY harness".
        var display = ReportHarnessCatalog.Find(harness)?.DisplayName ?? harness;
        return new WorkspaceSectionViewModel(
            "Reports",
            heading,
            description,
            $"{display} harness",
            cards,
            ClassifyReportRows(rows, harness),
            ReportSectionMetrics(heading, harness),
            new ObservableCollection<InspectorEventViewModel>
            {
                new("Harness", $"{heading} derives from {harness}.", "Accepted"),
                new("Report basis", "Projection source is disclosed until posted-ledger report contracts are complete.", "Projection"),
                new("Capability", "Report export, date filters, and rich statements remain planned unless the harness-specific surface implements them.", "Mapped")
            },
            "Reports",
            workspaceKey);
    }

    /// <summary>
    /// Returns a new collection and does not change the input rows. A row whose ReportHarness is
    /// null, empty or whitespace gets a copy made with `with`, carrying the section harness. A row
    /// that already names a harness keeps it, even if it differs from the section's harness.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> ClassifyReportRows(
        IEnumerable<WorkItemRowViewModel> rows,
        string harness)
        => new(rows.Select(row => string.IsNullOrWhiteSpace(row.ReportHarness)
            ? row with { ReportHarness = harness }
            : row));

    /// <summary>
    /// Maps each known workspace key to a harness code by exact, case-sensitive string match. Any
    /// key not listed, including a misspelt one, falls back to ACTIVITY. So a new report key
    /// silently gets the activity layout unless it is added here.
    /// </summary>
    private static string ReportHarnessForSection(string workspaceKey)
        => workspaceKey switch
        {
            "Reports:Profit & Loss" or "Reports:Balance Sheet" or "Reports:Trial Balance" or "Reports:Cash Flow" => "FINANCIAL_STATEMENT",
            "Reports:Aged Payables" or "Reports:Aged Receivables" or "Reports:Aged Receivables Summary" or "Reports:Aged Payables Summary" => "AGEING",
            "Reports:Customer Statement" or "Reports:Supplier Statement" or "Reports:Customer Statements" or "Reports:Supplier Statements" => "ENTITY_STATEMENT",
            "Reports:Sales by Item" or "Reports:Purchases by Supplier" or "Reports:Sales by Customer" or "Reports:Purchases by Item" => "RANKING",
            "Reports:Bill Status Summary" or "Reports:Invoice Status Summary" => "DASHBOARD",
            "Reports:General Ledger" or "Reports:Account Transactions" => "ACTIVITY",
            "Reports:Sales Tax Summary" or "Reports:Purchase Tax Summary" or "Reports:Tax Reports" => "RECONCILIATION",
            _ => "ACTIVITY"
        };

    /// <summary>
    /// Chooses a fixed list of label and description pairs according to the harness code. Only the
    /// first pair, "Harness", is common to every layout. The heading appears as "Header" for the
    /// FINANCIAL_STATEMENT and AGEING layouts, as "Statement" for ENTITY_STATEMENT, and as "Report
    /// surface" in the fallback. The other layouts do not show the heading at all.
    /// </summary>
    private static ObservableCollection<DetailMetricViewModel> ReportSectionMetrics(string heading, string harness)
    {
        // Comparisons are ordinal and case-sensitive, so "financial_statement" would not match
        // here and would get the fallback layout.
        if (string.Equals(harness, "FINANCIAL_STATEMENT", StringComparison.Ordinal))
        {
            return new ObservableCollection<DetailMetricViewModel>
            {
                new("Harness", harness), new("Header", heading), new("Period selector", "Current period with comparison planned"),
                new("KPI summary", "Statement totals and variance"), new("Statement body", "Ledger/account rows"),
                new("Comparisons", "Previous period planned"), new("Export", "Export, print, and PDF planned")
            };
        }

        if (string.Equals(harness, "AGEING", StringComparison.Ordinal))
        {
            return new ObservableCollection<DetailMetricViewModel>
            {
                new("Harness", harness), new("Header", heading), new("As at date", "Current report date"),
                new("KPI cards", "Outstanding, overdue, current, 30/60/90+"), new("Ageing buckets", "Entity balances by bucket"),
                new("Entity table", "Customer/supplier rows"), new("Export", "Export, print, and PDF planned")
            };
        }

        if (string.Equals(harness, "ENTITY_STATEMENT", StringComparison.Ordinal))
        {
            // The entity statement layout lists export, print, email and PDF under both "Actions"
            // and "Export".
            return new ObservableCollection<DetailMetricViewModel>
            {
                new("Harness", harness), new("Entity selector", "Required before statement exists"), new("Statement", heading),
                new("Transactions", "Entity-scoped transaction rows"), new("Summary", "Balance and ageing/payment summary"),
                new("Actions", "Export, print, email, and PDF"), new("Export", "Export, print, email, and PDF")
            };
        }

        if (string.Equals(harness, "RANKING", StringComparison.Ordinal))
        {
            return new ObservableCollection<DetailMetricViewModel>
            {
                new("Harness", harness), new("Date range", "Current period"), new("KPI cards", "Totals, count, top-ranked entity"),
                new("Ranking table", "Sorted entity rows"), new("Drilldown", "Entity or source transaction drilldown planned"), new("Export", "Planned")
            };
        }

        // REGISTER, TEMPORAL and EVIDENCE have layouts here even though ReportHarnessForSection
        // returns none of these codes. They take effect only when the method is given one of those
        // codes.
        if (string.Equals(harness, "REGISTER", StringComparison.Ordinal))
        {
            return new ObservableCollection<DetailMetricViewModel>
            {
                new("Harness", harness), new("Filters", "Status, class/type, owner, date"), new("Summary cards", "Count, cost, book value, exception totals"),
                new("Register table", "One row per entity"), new("Drilldown", "Entity workspace/detail"), new("Export", "Planned")
            };
        }

        if (string.Equals(harness, "ACTIVITY", StringComparison.Ordinal))
        {
            return new ObservableCollection<DetailMetricViewModel>
            {
                new("Harness", harness), new("Date range", "Current period"), new("Activity table", "Date-ordered transaction/event rows"),
                new("Filters", "Source, status, account/entity, type"), new("Totals", "Debit/credit or amount totals"), new("Export", "Planned")
            };
        }

        if (string.Equals(harness, "RECONCILIATION", StringComparison.Ordinal))
        {
            return new ObservableCollection<DetailMetricViewModel>
            {
                new("Harness", harness), new("Summary", "Reconciliation status and scope"), new("Expected", "Ledger/source expected value"),
                new("Actual", "Observed/report actual value"), new("Variance", "Difference and status"), new("Exception table", "Rows needing review"), new("Export", "Planned")
            };
        }

        if (string.Equals(harness, "TEMPORAL", StringComparison.Ordinal))
        {
            return new ObservableCollection<DetailMetricViewModel>
            {
                new("Harness", harness), new("Date A", "Baseline snapshot date"), new("Date B", "Comparison snapshot date"),
                new("Comparison summary", "Totals and changed entities"), new("Changes", "Field/value/source changes"), new("Evidence links", "Source snapshots and rendered evidence")
            };
        }

        if (string.Equals(harness, "EVIDENCE", StringComparison.Ordinal))
        {
            return new ObservableCollection<DetailMetricViewModel>
            {
                new("Harness", harness), new("Entity selection", "Required where pack is entity-scoped"), new("Summary", "Evidence pack summary"),
                new("Timeline", "Source, local, audit, and workflow events"), new("Snapshots", "Source snapshots and rendered evidence"),
                new("Attachments", "Files and evidence assets"), new("Audit trail", "Source/local audit events"), new("Export pack", "Planned")
            };
        }

        if (string.Equals(harness, "DASHBOARD", StringComparison.Ordinal))
        {
            return new ObservableCollection<DetailMetricViewModel>
            {
                new("Harness", harness), new("KPI cards", "Primary metrics"), new("Trends", "Period trends"),
                new("Exceptions", "Items needing attention"), new("Top lists", "Ranked summary lists"), new("Drilldowns", "Links to supporting reports/workspaces")
            };
        }

        // Used for any harness code not matched above, including an empty string. It describes a
        // read-only drilldown with export still planned.
        return new ObservableCollection<DetailMetricViewModel>
        {
            new("Harness", harness), new("Report surface", heading), new("Basis", "Imported source evidence and ledger projections"),
            new("Drilldown", "Read-only modal detail"), new("Export", "Planned")
        };
    }
}
