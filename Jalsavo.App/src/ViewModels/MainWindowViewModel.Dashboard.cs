/*
 * Fills the dashboard view model for the open company and the selected period. FillDashboard takes
 * the cached import, or an empty one, and builds a DashboardProjectionSource from four inputs:
 * imported invoices and bank transactions, the company's posted sales and purchase documents, any
 * QuickBooks Online accepted documents, and the report ledger. It hands that source to
 * DashboardProjectionQuery. The resulting projection drives the KPI cards and the attention,
 * continuity, business-health and system-health panels. The task queues and activity feed are
 * computed directly from the source and the import. Most dated records are cut off at the period
 * end, which serves as the as-at date.
 */
using System.Globalization;
using Jalsavo.Application.Accounting;
using Jalsavo.Application.SourceEvidence;
using Jalsavo.Domain.Integration;
using Jalsavo.Import.GardeVo;
using Jalsavo.Persistence.Sqlite;
using Jalsavo.Reporting;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// The dashboard's figures, projected from the open company's imported source (a QBO company's
/// accepted evidence) and the documents posted in the company file through DashboardProjectionQuery
/// and ActivityFeedQuery.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// Created on first access to Dashboard, with this view model passed in, and reused afterwards.
    /// </summary>
    private DashboardWorkspaceViewModel? _dashboard;

    public DashboardWorkspaceViewModel Dashboard => _dashboard ??= new DashboardWorkspaceViewModel(this);

    /// <summary>
    /// Asks where to save a dashboard export, given a suggested file name; null when cancelled.
    /// </summary>
    public Func<string, Task<string?>>? SaveDashboardExportPickerHandlerAsync { get; set; }

    public Func<string, bool>? OpenDashboardLogsFolderHandler { get; set; }

    /// <summary>
    /// The period end doubles as the as-at date, so balances and document filters run to the end of
    /// the selected period.
    /// </summary>
    internal void FillDashboard(DashboardWorkspaceViewModel dashboard)
    {
        // With nothing imported, the dashboard still builds from an empty result named after the
        // open company, giving zero figures.
        var result = RecordsImport() ?? EmptyImportResult(CompanyFileName);
        var asAt = dashboard.PeriodEnd;
        var source = BuildDashboardSource(result, asAt);
        // The request passes the as-at date, then the period start and end; here the as-at date
        // and the period end are the same value.
        var p = new DashboardProjectionQuery().Build(new DashboardProjectionRequest(asAt, dashboard.PeriodStart, asAt, source));
        dashboard.Projection = p;
        dashboard.Title = CompanyFileName;
        // The subtitle names the selected period and both its dates, each written as day, short
        // month and four-digit year.
        dashboard.Subtitle = $"{dashboard.SelectedPeriod}: {dashboard.PeriodStart:d MMM yyyy} to {asAt:d MMM yyyy}";

        var cashTone = p.Cash.Balance is null or < 0m ? "warning" : "success";
        // The last three Kpi arguments place each card on a grid as row, column and span. Cash and
        // profit span two columns on rows 0 and 2; the others take one column each on rows 1 and
        // 3. Cash shows a warning when there is no bank account or the balance is negative.
        dashboard.KpiCard1 = Kpi("Cash position", p.Cash.Balance is { } cash ? MoneyDisplay(cash) : "No bank account", $"{p.Cash.AccountCount} bank and cash accounts", $"Bank movement in period {MoneyDisplay(p.Cash.PeriodBankMovement)}", cashTone, "Banking", "Open banking", 0, 0, 2);
        dashboard.KpiCard2 = Kpi("Money owed to you", MoneyDisplay(p.Receivables.OpenAmount), $"{p.Receivables.OpenCount} open invoices", $"{p.Receivables.OverdueCount} overdue, {MoneyDisplay(p.Receivables.OverdueAmount)}", p.Receivables.OverdueCount > 0 ? "warning" : "success", "Sales", "Open invoices", 1, 0, 1);
        dashboard.KpiCard3 = Kpi("Money you owe", MoneyDisplay(p.Payables.OpenAmount), $"{p.Payables.OpenCount} open bills", $"{p.Payables.DueSoonCount} due within 30 days, {MoneyDisplay(p.Payables.DueSoonAmount)}", p.Payables.DueSoonCount > 0 ? "warning" : "success", "Purchases", "Open bills", 1, 1, 1);
        dashboard.KpiCard4 = Kpi("Profit for the period", MoneyDisplay(p.PeriodTrading.Profit), $"Revenue {MoneyDisplay(p.PeriodTrading.Revenue)}, expenses {MoneyDisplay(p.PeriodTrading.Expenses)}", $"{p.PeriodTrading.SalesInvoiceCount} invoices and {p.PeriodTrading.PurchaseBillCount} bills", p.PeriodTrading.Profit < 0m ? "danger" : "success", "Reports:Profit & Loss", "Open profit and loss", 2, 0, 2);
        dashboard.KpiCard5 = Kpi("Bank reconciliation", $"{p.Attention.UnreconciledBankTransactionCount} unreconciled", $"{p.Cash.BankTransactionCount} bank transactions", string.Empty, p.Attention.UnreconciledBankTransactionCount > 0 ? "warning" : "success", "Banking:Reconciliation", "Reconcile", 3, 0, 1);
        dashboard.KpiCard6 = Kpi("Ledger", p.SystemHealth.JournalsBalanced ? "Balanced" : "Review", $"{p.SystemHealth.JournalCount} journals", $"{p.SystemHealth.OpenTaskCount} open validation tasks", p.SystemHealth.JournalsBalanced ? "success" : "danger", "Ledger:Trial Balance", "Open trial balance", 3, 1, 1);

        // Each row turns its count into a tone. Any overdue invoice or open validation task is
        // danger, any bill due soon or unreconciled transaction is a warning, and zero is success.
        // Payroll and stock are always informational.
        dashboard.AttentionItems =
        [
            new(string.Empty, "Overdue invoices", p.Attention.OverdueReceivableCount.ToString(CultureInfo.InvariantCulture), MoneyDisplay(p.Attention.OverdueReceivableAmount), p.Attention.OverdueReceivableCount > 0 ? "danger" : "success", "Sales"),
            new(string.Empty, "Bills due within 30 days", p.Attention.DueSoonPayableCount.ToString(CultureInfo.InvariantCulture), MoneyDisplay(p.Attention.DueSoonPayableAmount), p.Attention.DueSoonPayableCount > 0 ? "warning" : "success", "Purchases"),
            new(string.Empty, "Unreconciled bank transactions", p.Attention.UnreconciledBankTransactionCount.ToString(CultureInfo.InvariantCulture), "Match them in the reconciliation queue", p.Attention.UnreconciledBankTransactionCount > 0 ? "warning" : "success", "Banking:Reconciliation"),
            new(string.Empty, "Open validation tasks", p.Attention.OpenTaskCount.ToString(CultureInfo.InvariantCulture), "Unbalanced journals to review", p.Attention.OpenTaskCount > 0 ? "danger" : "success", "Ledger:Journal Entries"),
            new(string.Empty, "Payroll", p.Attention.HasPayrollRunData ? "Pay runs imported" : "No pay runs", "Payroll evidence in the company file", "info", "Payroll:Pay Runs"),
            new(string.Empty, "Stock", p.Attention.HasStockQuantityData ? "Quantities tracked" : "No stock quantities", "Tracked items in the company file", "info", "Items:Inventory")
        ];
        // Activity values are formatted by their runtime type: decimals as money, integers with
        // thousands separators, null as "Unavailable", and anything else by ToString. Unknown
        // activity types route to the customer statement report.
        dashboard.RecentActivityItems = p.RecentActivity.Select(activity => new DashboardListItemViewModel(
            string.Empty,
            activity.Title,
            activity.Value switch { decimal amount => MoneyDisplay(amount), int count => count.ToString("N0", CultureInfo.InvariantCulture), null => "Unavailable", var other => other.ToString() ?? string.Empty },
            activity.Detail,
            activity.IsAvailable ? "success" : string.Empty,
            activity.Type switch
            {
                DashboardActivityType.InvoicePayment => "Sales:Payments Received",
                DashboardActivityType.BillCaptured => "Purchases",
                DashboardActivityType.BankFeedImported => "Banking",
                DashboardActivityType.ContactAdded => "Contacts",
                _ => "Reports:Customer Statement"
            })).ToArray();
        // Quick actions are fixed routes to sales, purchases, reconciliation, and profit and loss.
        dashboard.QuickActions =
        [
            new("Sales invoices", string.Empty, "Sales", string.Empty),
            new("Purchase bills", string.Empty, "Purchases", string.Empty),
            new("Reconcile bank", string.Empty, "Banking:Reconciliation", string.Empty),
            new("Profit and loss", string.Empty, "Reports:Profit & Loss", string.Empty)
        ];
        // Continuity rows show whether the file is open, how many source records it holds, how
        // many records lack a payload, and whether recovery is possible.
        dashboard.ContinuityItems =
        [
            new(string.Empty, "Company file", p.Continuity.IsCompanyOpen ? "Open" : "Closed", p.Continuity.CompanyFileLoadState, p.Continuity.IsCompanyOpen ? "success" : "warning", "Settings:Storage"),
            new(string.Empty, "Source evidence", $"{p.Continuity.SourceRecordCount:N0} records", p.Continuity.CompanyFileEvidenceState, "success", "Evidence:Snapshots"),
            new(string.Empty, "Missing evidence", p.Continuity.MissingEvidenceCount.ToString(CultureInfo.InvariantCulture), "Records without their source payload", p.Continuity.MissingEvidenceCount > 0 ? "warning" : "success", "Evidence"),
            new(string.Empty, "Recovery", p.Continuity.RecoveryReady ? "Ready" : "Not ready", "The preserved source can rebuild the company", p.Continuity.RecoveryReady ? "success" : "warning", "Sync")
        ];

        // These run after the projection is stored. The task queues use the same source and as-at
        // date; the activity feed uses the raw import.
        FillDashboardTaskQueues(dashboard, source, asAt);
        FillDashboardActivity(dashboard, result);
        FillDashboardBusinessHealth(dashboard, p);
        FillDashboardSystemHealth(dashboard, p);
    }

    private DashboardProjectionSource BuildDashboardSource(GardeVoImportResult result, DateTime asAt)
    {
        // Contact names are keyed by source contact id. Contacts without an id are left out, and
        // for a repeated id the first name wins.
        var contacts = result.Contacts.Where(contact => contact.XeroId is not null)
            .GroupBy(contact => contact.XeroId!.Value)
            .ToDictionary(group => group.Key, group => group.First().Name);
        // Ageing runs for sales first and then purchases. DistinctBy keeps the first document per
        // invoice id, so a sales entry wins over a purchase entry with the same id.
        var aged = new[] { true, false }.SelectMany(sales => AgeingDocuments(result, sales, asAt))
            .Where(document => document.InvoiceId is not null).DistinctBy(document => document.InvoiceId).ToDictionary(document => document.InvoiceId!.Value);
        // Only ACCREC (sales) and ACCPAY (purchase) invoices dated on or before the as-at date are
        // kept; an undated invoice counts as the earliest date and stays in. Amounts due and paid
        // prefer the ageing figures, then the invoice's own fields, then zero. Posted company
        // documents follow, with amount due as gross minus paid minus credited: 110 gross, 50 paid
        // and 10 credited leaves 50. QuickBooks Online documents come last.
        var documents = result.Invoices
            .Where(invoice => invoice.Type is "ACCREC" or "ACCPAY" && (invoice.Date ?? DateTime.MinValue).Date <= asAt)
            .Select(invoice => new DashboardSourceDocument(
                invoice.Type == "ACCREC" ? DashboardSourceDocumentKind.SalesInvoice : DashboardSourceDocumentKind.PurchaseBill,
                FirstNonEmpty(invoice.Number, invoice.Reference, invoice.SourceKey),
                invoice.ContactId is { } contactId ? contacts.GetValueOrDefault(contactId) : null,
                invoice.Status ?? string.Empty,
                invoice.Date,
                invoice.DueDate,
                invoice.Total ?? 0m,
                aged.GetValueOrDefault(invoice.XeroId ?? Guid.Empty)?.Open ?? invoice.AmountDue ?? 0m,
                aged.GetValueOrDefault(invoice.XeroId ?? Guid.Empty)?.Paid ?? invoice.AmountPaid ?? 0m))
            .Concat(new[] { true, false }.SelectMany(sales => PostedDocuments(sales, asAt).Select(posted => new DashboardSourceDocument(
                sales ? DashboardSourceDocumentKind.SalesInvoice : DashboardSourceDocumentKind.PurchaseBill, FirstNonEmpty(posted.Draft.DocumentNumber, posted.Draft.Reference),
                contacts.GetValueOrDefault(posted.Draft.ContactId!.Value), posted.Draft.Status, posted.Date, posted.Draft.DueDate?.ToDateTime(TimeOnly.MinValue),
                posted.Draft.GrossTotal, posted.Draft.GrossTotal - posted.Paid - posted.Credited, posted.Paid))))
            .Concat(QboDashboardDocuments(asAt))
            .ToArray();
        // Ledger lines up to the as-at date are grouped by account code; lines with no code share
        // one group under an empty code.
        var ledger = ReportLedgerLines(result);
        var accounts = ledger.Where(line => line.Date <= asAt)
            .GroupBy(line => line.AccountCode ?? string.Empty)
            .Select(ToDashboardLedgerAccount)
            .ToArray();
        // Journal validation includes undated journals. The journal count adds one for each
        // distinct local ledger source id dated up to the as-at date.
        var validation = new LedgerReportBuilder().ValidateJournals(result.Journals.Where(journal => (journal.JournalDate ?? DateTime.MinValue).Date <= asAt));
        // Missing evidence counts every imported invoice and bank transaction with blank raw XML,
        // regardless of date.
        var missingEvidence = result.Invoices.Count(invoice => string.IsNullOrWhiteSpace(invoice.RawXml))
                              + result.BankTransactions.Count(transaction => string.IsNullOrWhiteSpace(transaction.RawXml));
        // Sync shows as connected only while a company is open and _isSyncConnected is set. Pay
        // runs count as present when the PayrollPayRuns section has at least one record.
        var health = new DashboardSourceHealth(
            IsCompanyOpen,
            IsCompanyOpen ? $"{CompanyFileName} is open" : "No company file open",
            $"{result.SourceSnapshots.Count:N0} source snapshots preserved",
            result.ImportedReferenceRecordCount,
            validation.TotalJournals + ledger.Where(line => line.SourceLayer == LocalLedgerLayer && line.Date <= asAt).Select(line => line.SourceId).Distinct().Count(),
            validation.UnbalancedJournals,
            null,
            IsCompanyOpen && _isSyncConnected,
            "Unavailable",
            missingEvidence,
            !string.IsNullOrWhiteSpace(result.SourceFileName),
            result.Sections.TryGetValue("PayrollPayRuns", out var payRuns) && payRuns.RecordCount > 0,
            false);
        // Bank transactions are cut off at the as-at date like documents; contacts are passed
        // unfiltered.
        return new DashboardProjectionSource(
            documents,
            result.BankTransactions.Where(transaction => (transaction.Date ?? DateTime.MinValue).Date <= asAt).Select(ToDashboardBankTransaction).ToArray(),
            accounts,
            result.Contacts.Select(ToDashboardSourceContact).ToArray(),
            [],
            health);
    }

    /// <summary>
    /// Builds four queues from the same documents and bank transactions the projection used, plus
    /// the local drafts.
    /// </summary>
    private void FillDashboardTaskQueues(DashboardWorkspaceViewModel dashboard, DashboardProjectionSource source, DateTime asAt)
    {
        // A document is open when something is still due and its status does not contain "void" in
        // any letter case.
        var open = source.Documents.Where(document => document.AmountDue > 0 && !document.Status.Contains("void", StringComparison.OrdinalIgnoreCase)).ToArray();
        DashboardTaskQueueItemViewModel DocumentItem(DashboardSourceDocument document, string due, string tone) =>
            new(document.Kind == DashboardSourceDocumentKind.SalesInvoice ? "Invoice" : "Bill",
                document.Reference,
                SafeText(document.ContactName, "No contact"),
                MoneyDisplay(document.AmountDue),
                due,
                "Open",
                tone,
                string.Empty,
                document.Kind == DashboardSourceDocumentKind.SalesInvoice ? "Sales" : "Purchases");

        // Lists sales invoices due strictly before the as-at date, and purchase bills due on or
        // before 30 days after it, which includes bills already past due. Documents with no due
        // date appear in neither.
        var important = open
            .Where(document => document.Kind == DashboardSourceDocumentKind.SalesInvoice && document.DueDate?.Date < asAt)
            .Select(document => DocumentItem(document, $"{DaysOverdue(document, asAt)} days overdue", "danger"))
            .Concat(open
                .Where(document => document.Kind == DashboardSourceDocumentKind.PurchaseBill && document.DueDate?.Date <= asAt.AddDays(30))
                .Select(document => DocumentItem(document, $"Due {document.DueDate:d MMM yyyy}", "warning")))
            .ToArray();
        // A single journals row is added when any journal is unbalanced: the range yields one
        // element or none.
        var needsAttention = source.BankTransactions.Where(transaction => !transaction.IsReconciled)
            .Select(transaction => new DashboardTaskQueueItemViewModel("Bank transaction", transaction.Reference, "Not reconciled", MoneyDisplay(transaction.Total), $"{transaction.TransactionDate:d MMM yyyy}", "Reconcile", "warning", string.Empty, "Banking:Reconciliation"))
            .Concat(Enumerable.Range(0, source.Health.UnbalancedJournalCount > 0 ? 1 : 0)
                .Select(_ => new DashboardTaskQueueItemViewModel("Journals", $"{source.Health.UnbalancedJournalCount} unbalanced journals", "Debits and credits differ", string.Empty, string.Empty, "Review", "danger", string.Empty, "Ledger:Journal Entries")))
            .ToArray();
        // Every local draft is listed, showing its settlement's due amount when it has a
        // settlement and its gross total otherwise.
        var information = _draftsById.Values.Select(ToDraftSettlement)
            .Select(pair => new DashboardTaskQueueItemViewModel(pair.Draft.DocumentType, SafeText(pair.Draft.Reference, pair.Draft.DocumentNumber), pair.Draft.Status, MoneyDisplay(pair.Settlement?.DueAmount ?? pair.Draft.GrossTotal), pair.Settlement?.SettlementStatus ?? "Not settled", "Open", "info", string.Empty, "Sales", pair.Draft.DraftId))
            .ToArray();
        // Completed covers documents with nothing due and something paid, and shows the paid
        // amount in place of the due amount.
        var completed = source.Documents.Where(document => document.AmountDue == 0 && document.AmountPaid > 0)
            .Select(document => DocumentItem(document, "Paid", "success") with { Amount = MoneyDisplay(document.AmountPaid) })
            .ToArray();
        dashboard.TaskQueueGroups =
        [
            new("Important", "Overdue invoices and bills due within 30 days", "danger", important),
            new("Needs Attention", "Unreconciled bank transactions and unbalanced journals", "warning", needsAttention),
            new("Information", "Local drafts and their settlement", "info", information),
            new("Completed", "Invoices and bills paid in full", "success", completed)
        ];
        // The summaries mirror the four groups in the same order.
        dashboard.TaskQueueSummaries = dashboard.TaskQueueGroups.Select(group => new DashboardTaskQueueSummaryViewModel(group.Title, group.Count, group.Description, group.Tone)).ToArray();
    }

    /// <summary>
    /// Builds the activity records for the company, then filters them through ActivityFeedQuery for
    /// the selected period, category and filters.
    /// </summary>
    private void FillDashboardActivity(DashboardWorkspaceViewModel dashboard, GardeVoImportResult result)
    {
        // Same contact lookup as in the projection source, except that a missing name becomes an
        // empty string.
        var contacts = result.Contacts.Where(contact => contact.XeroId is not null)
            .GroupBy(contact => contact.XeroId!.Value)
            .ToDictionary(group => group.Key, group => group.First().Name ?? string.Empty);
        // Dated invoices, bank transactions and manual journals from the import, plus all local
        // drafts, become feed records. Any invoice type other than ACCREC is labelled a bill.
        // Evidence is present when the raw XML is not blank. Local drafts are stamped with their
        // last update time and never carry evidence.
        var records = result.Invoices.Where(invoice => invoice.Date is not null).Select(invoice =>
            {
                var sale = invoice.Type == "ACCREC";
                var reference = FirstNonEmpty(invoice.Number, invoice.Reference, invoice.SourceKey);
                return new ActivityFeedRecord(invoice.SourceKey ?? reference, invoice.Date!.Value, "Accounting", sale ? "Invoice" : "Bill",
                    $"{(sale ? "Invoice" : "Bill")} {reference}", $"{SafeText(invoice.ContactId is { } id ? contacts.GetValueOrDefault(id) : null, "No contact")}, {invoice.Status}",
                    sale ? "Invoice" : "Bill", invoice.XeroId?.ToString() ?? reference, reference, invoice.Total, invoice.CurrencyCode ?? string.Empty,
                    "GardeVo Import", string.Empty, !string.IsNullOrWhiteSpace(invoice.RawXml), invoice.SourceKey ?? string.Empty, sale ? "Sales" : "Purchases");
            })
            .Concat(result.BankTransactions.Where(transaction => transaction.Date is not null).Select(transaction =>
                new ActivityFeedRecord(transaction.SourceKey ?? string.Empty, transaction.Date!.Value, "Banking", "Bank transaction",
                    $"Bank {transaction.Type?.ToLowerInvariant()} {FirstNonEmpty(transaction.Reference, transaction.SourceKey)}",
                    transaction.IsReconciled ? "Reconciled" : "Not reconciled", "Bank transaction", transaction.XeroId?.ToString() ?? string.Empty,
                    transaction.Reference ?? string.Empty, transaction.Total, transaction.CurrencyCode ?? string.Empty, "GardeVo Import", string.Empty,
                    !string.IsNullOrWhiteSpace(transaction.RawXml), transaction.SourceKey ?? string.Empty, "Banking")))
            .Concat(result.ManualJournals.Where(journal => journal.Date is not null).Select(journal =>
                new ActivityFeedRecord(journal.SourceKey, journal.Date!.Value, "Accounting", "Manual journal", "Manual journal",
                    SafeText(journal.Narration, "No narration"), "Manual journal", journal.XeroId?.ToString() ?? string.Empty, journal.SourceKey,
                    null, string.Empty, "GardeVo Import", string.Empty, !string.IsNullOrWhiteSpace(journal.RawXml), journal.SourceKey, "Ledger:Manual Journals")))
            .Concat(_draftsById.Values.Select(draft =>
                new ActivityFeedRecord(draft.DraftId.ToString(), draft.UpdatedAtUtc, "Accounting", draft.DocumentType, $"Local {draft.DocumentType} {draft.Reference}",
                    draft.Status, draft.DocumentType, draft.DraftId.ToString(), draft.Reference, draft.GrossTotal, draft.CurrencyCode, "Jalsavo", string.Empty,
                    false, string.Empty, "Sales")))
            .ToArray();

        // Both queries share the period and the type, source, actor and entity filters; only the
        // category differs.
        ActivityFeedProjection Query(string category) => new ActivityFeedQuery().Build(new ActivityFeedQueryRequest(
            dashboard.PeriodStart, dashboard.PeriodEnd, category, DashboardActivityTypeFilter, DashboardActivitySource, DashboardActivityActor, DashboardActivityEntityType, records));
        // The "All Activity" query supplies the tab counts, and the selected category supplies the
        // records shown.
        var counts = Query("All Activity");
        var shown = Query(DashboardActivityCategory);
        dashboard.ActivityRecords = shown.Records;
        // Tabs list "All Activity" first, then each category.
        dashboard.ActivityTabs = new[] { "All Activity" }.Concat(ActivityFeedCategories.All)
            .Select(label => ToDashboardActivityTab(label, counts.Records.Count, counts))
            .ToArray();
        // Shown records are grouped by the calendar day of their UTC time, in the order the query
        // returns them.
        dashboard.ActivityTimelineGroups = shown.Records
            .GroupBy(record => record.OccurredAtUtc.Date)
            .Select(day => new DashboardActivityTimelineGroupViewModel(
                day.Key.ToString("dddd, d MMMM yyyy", CultureInfo.InvariantCulture),
                $"{day.Count()} activities",
                day.Select(record => new DashboardActivityTimelineItemViewModel(
                    record.Id, record.OccurredAtUtc, record.OccurredAtUtc.ToString("d MMM", CultureInfo.InvariantCulture), string.Empty,
                    record.Title, record.Description, record.EntityReference, record.Amount is { } amount ? MoneyDisplay(amount) : null,
                    record.Source, record.Actor, record.Category, record.Type, record.HasEvidence,
                    record.HasEvidence ? null : "No source payload", record.RouteTarget, record.EvidenceReference, "info")).ToArray()))
            .ToArray();
        // The total is every record built above, before the period and filters apply, so it can
        // exceed the number shown for the period.
        dashboard.ActivityFooterText = $"Showing {shown.Records.Count} of {records.Length} activities from {dashboard.PeriodStart:d MMM yyyy} to {dashboard.PeriodEnd:d MMM yyyy}.";
    }

    /// <summary>
    /// Turns the projection into four area scores, an overall score and a detail section per area.
    /// </summary>
    private static void FillDashboardBusinessHealth(DashboardWorkspaceViewModel dashboard, BusinessDashboardProjection p)
    {
        // Scores are clamped to 0 through 100 and rounded half away from zero. A score of 75 or
        // more is healthy, 50 to 74 is watch, and below 50 is at risk.
        static int Score(decimal value) => (int)Math.Round(Math.Clamp(value, 0m, 100m), MidpointRounding.AwayFromZero);
        static string Tone(int score) => score >= 75 ? "success" : score >= 50 ? "warning" : "danger";
        static string Status(int score) => score >= 75 ? "Healthy" : score >= 50 ? "Watch" : "At risk";
        DashboardBusinessHealthDimensionViewModel Dimension(string title, int score, string keyMetric, string reason) =>
            new(title, score, Status(score), keyMetric, reason, Tone(score), string.Empty);

        // Missing cash counts as zero. The margin is zero when there is no revenue, and the
        // unreconciled share is zero when there are no bank transactions.
        var cash = p.Cash.Balance ?? 0m;
        var margin = p.PeriodTrading.Revenue == 0m ? 0m : p.PeriodTrading.Profit / p.PeriodTrading.Revenue;
        var unreconciledShare = p.Cash.BankTransactionCount == 0 ? 0m : p.Attention.UnreconciledBankTransactionCount / (decimal)p.Cash.BankTransactionCount;
        // Cash compares cash to open bills: 3,000 against 4,000 scores 75, and with no open bills
        // it scores 100 unless cash is negative, then 0. Collections is the share not overdue:
        // 2,500 overdue of 10,000 owed scores 75, and nothing owed scores 100. Profitability is 50
        // plus the margin in points: a 20% margin scores 70, and -60% clamps to 0. Bookkeeping
        // subtracts the unreconciled share, plus 30 for unbalanced journals: 20 of 100
        // unreconciled with unbalanced journals scores 50.
        dashboard.BusinessHealthDimensions =
        [
            Dimension("Cash", p.Payables.OpenAmount == 0m ? (cash >= 0m ? 100 : 0) : Score(cash / p.Payables.OpenAmount * 100m),
                $"Cash {MoneyDisplay(cash)}", $"Covers {MoneyDisplay(p.Payables.OpenAmount)} of open bills"),
            Dimension("Collections", p.Receivables.OpenAmount == 0m ? 100 : Score((1m - p.Receivables.OverdueAmount / p.Receivables.OpenAmount) * 100m),
                $"Overdue {MoneyDisplay(p.Receivables.OverdueAmount)}", $"Of {MoneyDisplay(p.Receivables.OpenAmount)} owed to you"),
            Dimension("Profitability", Score(50m + margin * 100m), $"Profit {MoneyDisplay(p.PeriodTrading.Profit)}", $"On revenue of {MoneyDisplay(p.PeriodTrading.Revenue)}"),
            Dimension("Bookkeeping", Score((1m - unreconciledShare) * 100m - (p.SystemHealth.JournalsBalanced ? 0m : 30m)),
                $"{p.Attention.UnreconciledBankTransactionCount} unreconciled", p.SystemHealth.JournalsBalanced ? "Journals balance" : "Some journals do not balance")
        ];
        // The overall score is the rounded mean of the four: 75, 75, 70 and 50 average 67.5, which
        // gives 68 and Watch.
        var overall = (int)Math.Round(dashboard.BusinessHealthDimensions.Average(dimension => dimension.Score), MidpointRounding.AwayFromZero);
        dashboard.BusinessHealth = new(overall, Status(overall),
            $"{dashboard.BusinessHealthDimensions.Count(dimension => dimension.Score >= 75)} of {dashboard.BusinessHealthDimensions.Count} areas healthy for {dashboard.SelectedPeriod.ToLowerInvariant()}.", Tone(overall));

        // Each bucket's share of the total sets its percentage and a bar width out of 240: 300 of
        // 1,200 gives 25% and a width of 60. An all-zero total gives 0% and no width.
        IReadOnlyList<DashboardBusinessHealthBarViewModel> Bars(IReadOnlyList<DashboardAgedBucketProjection> buckets)
        {
            var total = buckets.Sum(bucket => bucket.Amount);
            return buckets.Select(bucket => new DashboardBusinessHealthBarViewModel(bucket.Label, MoneyDisplay(bucket.Amount),
                total == 0m ? "0%" : $"{bucket.Amount / total:P0}", $"{bucket.Count} open", total == 0m ? 0d : (double)(bucket.Amount / total) * 240d,
                "#5B8DEF", $"{bucket.Label}: {bucket.Count} documents, {MoneyDisplay(bucket.Amount)}")).ToArray();
        }

        // Each section takes its title, status, tone and reason from its dimension, with an empty
        // placeholder chart.
        DashboardBusinessHealthSectionViewModel Section(DashboardBusinessHealthDimensionViewModel dimension, string primaryLabel, string primaryValue,
            IReadOnlyList<DashboardBusinessHealthMetricViewModel> metrics, IReadOnlyList<DashboardBusinessHealthBarViewModel> bars) =>
            new(dimension.Title, dimension.Status, dimension.Tone, primaryLabel, primaryValue, dimension.Reason,
                DashboardChartViewModel.Empty("bars", dimension.Title, "No chart for this area.", 320, 140), metrics, bars, []);

        // Sections pick their dimensions by position, so the dimensions must stay in the order
        // Cash, Collections, Profitability, Bookkeeping.
        var d = dashboard.BusinessHealthDimensions;
        dashboard.BusinessHealthSections =
        [
            Section(d[0], "Cash position", MoneyDisplay(cash),
            [
                new("Bank movement in period", MoneyDisplay(p.Cash.PeriodBankMovement), $"{p.Cash.BankTransactionCount} bank transactions", "info", "Banking"),
                new("Open bills", MoneyDisplay(p.Payables.OpenAmount), $"{p.Payables.OpenCount} bills", "info", "Purchases")
            ], []),
            Section(d[1], "Owed to you", MoneyDisplay(p.Receivables.OpenAmount),
            [
                new("Overdue invoices", MoneyDisplay(p.Receivables.OverdueAmount), $"{p.Receivables.OverdueCount} of {p.Receivables.OpenCount} open invoices", p.Receivables.OverdueCount > 0 ? "warning" : "success", "Reports:Aged Receivables Summary")
            ], Bars(p.Charts.AgedReceivables)),
            Section(d[2], "Profit", MoneyDisplay(p.PeriodTrading.Profit),
            [
                new("Revenue", MoneyDisplay(p.PeriodTrading.Revenue), $"{p.PeriodTrading.SalesInvoiceCount} invoices", "info", "Sales"),
                new("Expenses", MoneyDisplay(p.PeriodTrading.Expenses), $"{p.PeriodTrading.PurchaseBillCount} bills", "info", "Purchases"),
                new("Profit and loss", MoneyDisplay(p.PeriodTrading.Profit), "For the period", p.PeriodTrading.Profit < 0m ? "danger" : "success", "Reports:Profit & Loss")
            ], []),
            Section(d[3], "Unreconciled", p.Attention.UnreconciledBankTransactionCount.ToString(CultureInfo.InvariantCulture),
            [
                new("Bills due within 30 days", MoneyDisplay(p.Payables.DueSoonAmount), $"{p.Payables.DueSoonCount} bills", p.Payables.DueSoonCount > 0 ? "warning" : "success", "Reports:Aged Payables Summary"),
                new("Journals", p.SystemHealth.JournalCount.ToString(CultureInfo.InvariantCulture), p.SystemHealth.JournalsBalanced ? "All balanced" : "Some unbalanced", p.SystemHealth.JournalsBalanced ? "success" : "danger", "Ledger:Journal Entries")
            ], Bars(p.Charts.AgedPayables))
        ];
    }

    /// <summary>
    /// Copies the projection's health into the status cards and detail sections. The diagnostics
    /// rows read the app version, the operating system platform and the company file on disk.
    /// </summary>
    private void FillDashboardSystemHealth(DashboardWorkspaceViewModel dashboard, BusinessDashboardProjection p)
    {
        var health = p.SystemHealth;
        dashboard.SystemHealthStatusCards =
        [
            new("Company file", p.Continuity.IsCompanyOpen ? "Open" : "Closed", p.Continuity.CompanyFileLoadState, "success", string.Empty, "Settings:Storage", string.Empty),
            new("Ledger", health.JournalsBalanced ? "Balanced" : "Review", $"{health.JournalCount} journals, {health.OpenTaskCount} open tasks", health.JournalsBalanced ? "success" : "danger", string.Empty, "Ledger:Trial Balance", string.Empty),
            new("Sync", health.XeroConnected ? "Connected" : "Not connected", "Xero through the GardeVo bridge", health.XeroConnected ? "success" : "info", string.Empty, "Sync:Connections", string.Empty),
            new("Backup", health.BackupStatus, "The local company file", "info", string.Empty, "Settings:Backups", string.Empty),
            new("Evidence", $"{health.SourceRecordCount:N0} records", p.Continuity.CompanyFileEvidenceState, p.Continuity.MissingEvidenceCount > 0 ? "warning" : "success", string.Empty, "Evidence:Snapshots", string.Empty)
        ];
        // With no company open the location is empty, so the file shows as not on disk. Otherwise
        // its size is in whole kilobytes: 5,000,000 bytes shows 4,882 KB.
        dashboard.SystemHealthSections =
        [
            new("Ledger Validation", "Journals checked for balance on open.",
            [
                new("Journals", health.JournalCount.ToString(CultureInfo.InvariantCulture), "Imported journals", "info", "Ledger:Journal Entries", string.Empty),
                new("Balanced", health.JournalsBalanced ? "Yes" : "No", $"{health.OpenTaskCount} open validation tasks", health.JournalsBalanced ? "success" : "danger", "Ledger:Trial Balance", string.Empty)
            ],
            [new("Open trial balance", "Ledger:Trial Balance", string.Empty, string.Empty)]),
            new("Sync & Continuity", "Source evidence and recovery.",
            [
                new("Source records", health.SourceRecordCount.ToString("N0", CultureInfo.InvariantCulture), p.Continuity.CompanyFileEvidenceState, "success", "Evidence:Snapshots", string.Empty),
                new("Missing evidence", p.Continuity.MissingEvidenceCount.ToString(CultureInfo.InvariantCulture), "Records without their source payload", p.Continuity.MissingEvidenceCount > 0 ? "warning" : "success", "Evidence", string.Empty),
                new("Recovery", p.Continuity.RecoveryReady ? "Ready" : "Not ready", "Rebuild from the preserved source", p.Continuity.RecoveryReady ? "success" : "warning", "Sync", string.Empty)
            ],
            [new("Open sync", "Sync", string.Empty, string.Empty)]),
            new("Diagnostics", "This program and the open file.",
            [
                new("Version", AppVersionText, Environment.OSVersion.Platform.ToString(), "info", string.Empty, string.Empty),
                new("Company file", Path.GetFileName(CompanyFileLocation), File.Exists(CompanyFileLocation) ? $"{new FileInfo(CompanyFileLocation).Length / 1024:N0} KB" : "Not on disk", "info", "Settings:Storage", string.Empty),
                new("Last health check", dashboard.LastHealthCheck?.ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture) ?? "Not run", "Run Health Check to refresh", dashboard.LastHealthCheck is null ? string.Empty : "success", string.Empty, string.Empty)
            ],
            [new("Open diagnostics settings", "Settings:Diagnostics", string.Empty, string.Empty)])
        ];
    }

    /// <summary>
    /// A QBO company's invoices and bills dated on or before the date, from the accepted evidence
    /// its workspaces list; none for any other company.
    /// </summary>
    private IEnumerable<DashboardSourceDocument> QboDashboardDocuments(DateTime asAt) =>
        _companyFileDatabase?.GetHeader().SourceDialect != JalsavoSourceDialect.QuickBooksOnline ? [] :
            new QboEvidencePersistenceImporter().LoadAcceptedProjection(_companyFileDatabase).Documents
                .Where(document => document.Kind is CanonicalSourceDocumentKind.SalesInvoice or CanonicalSourceDocumentKind.PurchaseBill
                    && (document.DocumentDate?.ToDateTime(TimeOnly.MinValue) ?? DateTime.MinValue) <= asAt)
                .Select(document => new DashboardSourceDocument(
                    document.Kind == CanonicalSourceDocumentKind.SalesInvoice ? DashboardSourceDocumentKind.SalesInvoice : DashboardSourceDocumentKind.PurchaseBill,
                    document.DocumentNumber ?? document.Provenance.SourceId, document.PartyName ?? document.PartySourceId, document.Status,
                    document.DocumentDate?.ToDateTime(TimeOnly.MinValue), document.DueDate?.ToDateTime(TimeOnly.MinValue),
                    document.GrossTotal, document.OpenBalance, document.GrossTotal - document.OpenBalance));

    /// <summary>
    /// Fills the card's fixed fields with a "bars" chart style and empty values; only the label,
    /// value, detail, trend, tone, route and grid position vary.
    /// </summary>
    private static DashboardKpiCardViewModel Kpi(string label, string value, string detail, string trend, string tone, string target, string link, int row, int column, int span) =>
        new(label, value, detail, trend, tone, string.Empty, target, link, "bars", string.Empty, [], string.Empty, string.Empty, string.Empty, row, column, span);
}
