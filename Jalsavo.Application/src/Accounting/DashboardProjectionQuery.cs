/*
 * Turns imported sales invoices, purchase bills, bank transactions, ledger accounts, contacts and
 * health figures into one dashboard projection. Build removes voided documents once, then works
 * out period, open, overdue and due-soon subsets and hands them to the chart, recent-activity and
 * summary builders. The charts split the requested period into at most eight back-to-back day
 * buckets that every series shares, so the per-bucket arrays line up by index. No state is kept
 * between calls, and every helper is static and works only on the arrays Build creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalsavo.Application.Accounting;

public sealed class DashboardProjectionQuery
{
    /// <summary>
    /// Receivables and payables use every non-voided document, whatever its date, while revenue,
    /// expenses and the period bank total use only in-period rows. A null request throws
    /// ArgumentNullException before any source collection is read.
    /// </summary>
    public BusinessDashboardProjection Build(DashboardProjectionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A document whose status contains "void" anywhere, in any case, is left out of every
        // later figure, including open balances, ageing and charts.
        var moneyIn = request.Source.Documents
            .Where(document => document.Kind == DashboardSourceDocumentKind.SalesInvoice && !IsVoided(document.Status))
            .ToArray();
        var purchaseBills = request.Source.Documents
            .Where(document => document.Kind == DashboardSourceDocumentKind.PurchaseBill && !IsVoided(document.Status))
            .ToArray();
        var bankTransactions = request.Source.BankTransactions.ToArray();
        // Only the date part is compared and both ends are inclusive, so a row with a null date
        // never counts toward any period figure.
        var periodMoneyIn = moneyIn.Where(document => IsInPeriod(document.DocumentDate, request.PeriodStart, request.PeriodEnd)).ToArray();
        var periodPurchases = purchaseBills.Where(document => IsInPeriod(document.DocumentDate, request.PeriodStart, request.PeriodEnd)).ToArray();
        var periodBankTransactions = bankTransactions.Where(transaction => IsInPeriod(transaction.TransactionDate, request.PeriodStart, request.PeriodEnd)).ToArray();
        var cashAccounts = request.Source.LedgerAccounts.Where(IsCashAccount).ToArray();
        // Open means AmountDue above zero, with no period test, so an unpaid invoice dated before
        // PeriodStart still counts.
        var openReceivables = moneyIn.Where(document => document.AmountDue > 0).ToArray();
        // Overdue needs a due date strictly before AsAtDate, so a document due on AsAtDate itself,
        // or with no due date, is not overdue.
        var overdueReceivables = openReceivables.Where(document => IsOverdue(document.DueDate, request.AsAtDate)).ToArray();
        var openPayables = purchaseBills.Where(document => document.AmountDue > 0).ToArray();
        // Only an upper limit is checked, so a bill already past due also counts as due soon. For
        // example, with AsAtDate 1 March, bills due 15 February and 31 March both count, but one
        // due 1 April does not.
        var dueSoonPayables = openPayables.Where(document => IsDueSoon(document.DueDate, request.AsAtDate)).ToArray();
        var unreconciledTransactions = bankTransactions.Where(transaction => !transaction.IsReconciled).ToArray();
        // A negative count from the source is clamped to zero, so the balanced flag below is true
        // for it.
        var unbalancedJournalCount = Math.Max(0, request.Source.Health.UnbalancedJournalCount);
        // When the source gives no validation task count, the unbalanced journal count stands in
        // for it.
        var openTaskCount = request.Source.Health.OpenValidationTaskCount ?? unbalancedJournalCount;

        var revenue = periodMoneyIn.Sum(document => document.Total);
        var expenses = periodPurchases.Sum(document => document.Total);
        var periodBankTotal = periodBankTransactions.Sum(transaction => transaction.Total);
        var charts = BuildCharts(request, moneyIn, purchaseBills, bankTransactions, cashAccounts, openReceivables, openPayables);

        // The cash balance is null, not zero, when no ledger account qualifies as cash, so "no
        // cash accounts" stays separate from an empty balance.
        return new BusinessDashboardProjection(
            new DashboardCashProjection(cashAccounts.Length == 0 ? null : cashAccounts.Sum(account => account.Balance), cashAccounts.Length, periodBankTotal, bankTransactions.Length),
            new DashboardReceivablesProjection(
                openReceivables.Sum(document => document.AmountDue),
                overdueReceivables.Sum(document => document.AmountDue),
                openReceivables.Length,
                overdueReceivables.Length),
            new DashboardPayablesProjection(
                openPayables.Sum(document => document.AmountDue),
                dueSoonPayables.Sum(document => document.AmountDue),
                openPayables.Length,
                dueSoonPayables.Length),
            new DashboardPeriodTradingProjection(revenue, expenses, revenue - expenses, periodMoneyIn.Length, periodPurchases.Length),
            new DashboardAttentionProjection(
                overdueReceivables.Length,
                overdueReceivables.Sum(document => document.AmountDue),
                dueSoonPayables.Length,
                dueSoonPayables.Sum(document => document.AmountDue),
                unreconciledTransactions.Length,
                openTaskCount,
                request.Source.Health.HasPayrollRunData,
                request.Source.Health.HasStockQuantityData),
            BuildRecentActivity(moneyIn, purchaseBills, bankTransactions, request.Source.Contacts),
            new DashboardBusinessSnapshotProjection(periodBankTotal, openReceivables.Sum(document => document.AmountDue), openReceivables.Length, openPayables.Sum(document => document.AmountDue), openPayables.Length),
            new DashboardContinuityProjection(
                request.Source.Health.IsCompanyOpen,
                request.Source.Health.CompanyFileLoadState,
                request.Source.Health.CompanyFileEvidenceState,
                request.Source.Health.SourceRecordCount,
                request.Source.Health.MissingEvidenceCount,
                request.Source.Health.RecoveryReady),
            new DashboardSystemHealthProjection(
                request.Source.Health.XeroConnected,
                request.Source.Health.SourceRecordCount,
                request.Source.Health.JournalCount,
                unbalancedJournalCount == 0,
                openTaskCount,
                request.Source.Health.BackupStatus),
            charts);
    }

    /// <summary>
    /// Every per-bucket series is built from the same periodBuckets list, so index i refers to the
    /// same date range in CashFlow, the trend arrays, CashBalance and TradingTrend.
    /// </summary>
    private static DashboardChartsProjection BuildCharts(
        DashboardProjectionRequest request,
        IReadOnlyList<DashboardSourceDocument> salesInvoices,
        IReadOnlyList<DashboardSourceDocument> purchaseBills,
        IReadOnlyList<DashboardSourceBankTransaction> bankTransactions,
        IReadOnlyList<DashboardSourceLedgerAccount> cashAccounts,
        IReadOnlyList<DashboardSourceDocument> openReceivables,
        IReadOnlyList<DashboardSourceDocument> openPayables)
    {
        // Eight is an upper limit. Short periods can give fewer buckets, as BuildTimeBuckets
        // shows.
        var periodBuckets = BuildTimeBuckets(request.PeriodStart, request.PeriodEnd, 8);
        var cashBuckets = periodBuckets.Select(bucket =>
        {
            // Transactions outside the period or with no date fall in no bucket, so the bucket
            // counts can add up to less than the total number of transactions.
            var bucketTransactions = bankTransactions.Where(transaction => IsInPeriod(transaction.TransactionDate, bucket.Start, bucket.End)).ToArray();
            // Positive totals are inflow and negative totals become a positive outflow. For
            // example, rows of +100, -40 and 0 give inflow 100, outflow 40, net 60 and count 3,
            // because the zero row counts but moves nothing.
            var inflow = bucketTransactions.Where(transaction => transaction.Total > 0).Sum(transaction => transaction.Total);
            var outflow = Math.Abs(bucketTransactions.Where(transaction => transaction.Total < 0).Sum(transaction => transaction.Total));
            return new
            {
                bucket.Start,
                bucket.End,
                bucket.Label,
                Inflow = inflow,
                Outflow = outflow,
                Net = inflow - outflow,
                Count = bucketTransactions.Length,
            };
        }).ToArray();
        var cashFlowSeries = cashBuckets.Select(bucket => new DashboardCashFlowPoint(bucket.Label, bucket.Inflow, bucket.Outflow, bucket.Net)).ToArray();
        var incomeBuckets = periodBuckets.Select(bucket => salesInvoices.Where(document => IsInPeriod(document.DocumentDate, bucket.Start, bucket.End)).Sum(document => document.Total)).ToArray();
        var expenseBuckets = periodBuckets.Select(bucket => purchaseBills.Where(document => IsInPeriod(document.DocumentDate, bucket.Start, bucket.End)).Sum(document => document.Total)).ToArray();
        // Zip pairs buckets by index, which works because both arrays come from periodBuckets and
        // have the same length.
        var revenueBucketsNet = incomeBuckets.Zip(expenseBuckets, (revenue, expense) => revenue - expense).ToArray();
        var cashBalanceSeries = BuildCashBalancePoints(cashAccounts, cashBuckets.Select(bucket => new DashboardCashMovementBucket(bucket.Start, bucket.End, bucket.Label, bucket.Net, bucket.Count)).ToArray());
        var tradingTrendSeries = periodBuckets.Select(bucket =>
        {
            var bucketSales = salesInvoices.Where(document => IsInPeriod(document.DocumentDate, bucket.Start, bucket.End)).ToArray();
            var bucketPurchases = purchaseBills.Where(document => IsInPeriod(document.DocumentDate, bucket.Start, bucket.End)).ToArray();
            var revenue = bucketSales.Sum(document => document.Total);
            var expenses = bucketPurchases.Sum(document => document.Total);
            return new DashboardTradingTrendPoint(bucket.Label, bucket.Start, bucket.End, revenue, expenses, revenue - expenses, bucketSales.Length, bucketPurchases.Length);
        }).ToArray();

        return new DashboardChartsProjection(
            CashFlow: cashFlowSeries,
            AgedReceivables: BuildAgedBuckets(openReceivables, request.AsAtDate),
            AgedPayables: BuildAgedBuckets(openPayables, request.AsAtDate),
            CashTrend: cashBuckets.Select(bucket => bucket.Net).ToArray(),
            RevenueTrend: incomeBuckets,
            ExpenseTrend: expenseBuckets,
            ProfitTrend: revenueBucketsNet,
            CashBalance: cashBalanceSeries,
            TradingTrend: tradingTrendSeries);
    }

    /// <summary>
    /// The current cash account balances are taken as the closing balance, and the balances are
    /// rebuilt backward from it. For example, balances totalling 1000 with bucket movements +200
    /// and -50 give an opening of 850, then points of 1050 and 1000. The last point always equals
    /// the closing balance.
    /// </summary>
    private static IReadOnlyList<DashboardCashBalancePoint> BuildCashBalancePoints(
        IReadOnlyList<DashboardSourceLedgerAccount> cashAccounts,
        IReadOnlyList<DashboardCashMovementBucket> buckets)
    {
        // With no accounts there is no balance to start from, so no points are returned.
        if (cashAccounts.Count == 0 || buckets.Count == 0)
        {
            return Array.Empty<DashboardCashBalancePoint>();
        }

        var periodMovement = buckets.Sum(bucket => bucket.Movement);
        var closingBalance = cashAccounts.Sum(account => account.Balance);
        var runningBalance = closingBalance - periodMovement;
        // The lambda changes runningBalance, so ToArray runs it once in bucket order. Enumerating
        // the Select query again would keep adding movements.
        return buckets.Select(bucket =>
        {
            runningBalance += bucket.Movement;
            return new DashboardCashBalancePoint(bucket.Label, bucket.Start, bucket.End, runningBalance, bucket.Movement, bucket.TransactionCount);
        }).ToArray();
    }

    /// <summary>
    /// Splits an inclusive day range into equal buckets, and the last bucket takes the remainder.
    /// For 1 to 31 January, 31 days over 8 buckets gives 4 days each, so the buckets are 1-4, 5-8
    /// and so on to 25-28, and the eighth is 29-31. For a 10-day range, 2 days per bucket gives
    /// only 5 buckets, because the cursor passes the end first.
    /// </summary>
    private static IReadOnlyList<DashboardDateBucket> BuildTimeBuckets(DateTime start, DateTime end, int bucketCount)
    {
        // A reversed range gives a single one-day bucket at the start date instead of an empty
        // list, so the charts always have at least one point.
        if (end.Date < start.Date)
        {
            // Labels use the current culture's month names.
            return new[] { new DashboardDateBucket(start.Date, start.Date, start.ToString("d MMM")) };
        }

        // One is added so the end day is included: 1 to 1 January is one day.
        var totalDays = Math.Max(1, (end.Date - start.Date).Days + 1);
        var safeBucketCount = Math.Min(bucketCount, totalDays);
        var daysPerBucket = Math.Max(1, (int)Math.Ceiling(totalDays / (decimal)safeBucketCount));
        var result = new List<DashboardDateBucket>();
        var cursor = start.Date;
        while (cursor <= end.Date && result.Count < safeBucketCount)
        {
            var bucketEnd = cursor.AddDays(daysPerBucket - 1);
            // The last allowed bucket is stretched to the end date so no days past the final
            // bucket are dropped. Any earlier bucket is cut short if it would run past the end.
            if (bucketEnd > end.Date || result.Count == safeBucketCount - 1)
            {
                bucketEnd = end.Date;
            }

            result.Add(new DashboardDateBucket(cursor, bucketEnd, cursor.ToString("d MMM")));
            cursor = bucketEnd.AddDays(1);
        }

        return result;
    }

    /// <summary>
    /// Sorts documents by whole days past due into four buckets that do not overlap. Documents not
    /// yet due, or with no due date, have age 0 and land in Current, so each document appears in
    /// exactly one bucket.
    /// </summary>
    private static IReadOnlyList<DashboardAgedBucketProjection> BuildAgedBuckets(IReadOnlyList<DashboardSourceDocument> documents, DateTime asAt)
    {
        DashboardAgedBucketProjection BuildBucket(string label, IEnumerable<DashboardSourceDocument> bucketDocuments)
        {
            var itemsArray = bucketDocuments.ToArray();
            return new DashboardAgedBucketProjection(label, itemsArray.Sum(document => document.AmountDue), itemsArray.Length);
        }

        return new[]
        {
            BuildBucket("Current (0-30 days)", documents.Where(document => AgeDays(document.DueDate, asAt) <= 30)),
            BuildBucket("31-60 days", documents.Where(document => AgeDays(document.DueDate, asAt) is > 30 and <= 60)),
            BuildBucket("61-90 days", documents.Where(document => AgeDays(document.DueDate, asAt) is > 60 and <= 90)),
            BuildBucket("90+ days", documents.Where(document => AgeDays(document.DueDate, asAt) > 90)),
        };
    }

    /// <summary>
    /// Returns zero for a missing due date or a future one, because negative ages are clamped.
    /// </summary>
    private static int AgeDays(DateTime? dueDate, DateTime asAt)
    {
        return dueDate is null ? 0 : Math.Max(0, (asAt.Date - dueDate.Value.Date).Days);
    }

    /// <summary>
    /// Always returns five entries in a fixed order, and a placeholder marked unavailable fills any
    /// slot that has no source row. Rows are sorted newest first with null dates treated as oldest.
    /// OrderByDescending is stable, so among equal dates the first row in the input wins.
    /// </summary>
    private static IReadOnlyList<DashboardActivityProjection> BuildRecentActivity(
        IReadOnlyList<DashboardSourceDocument> salesInvoices,
        IReadOnlyList<DashboardSourceDocument> purchaseBills,
        IReadOnlyList<DashboardSourceBankTransaction> bankTransactions,
        IReadOnlyList<DashboardSourceContact> contacts)
    {
        // Any payment above zero qualifies, so a part-paid invoice can be shown as paid for its
        // AmountPaid, not its Total.
        var paidInvoice = salesInvoices.Where(document => document.AmountPaid > 0).OrderByDescending(document => document.DocumentDate ?? DateTime.MinValue).FirstOrDefault();
        var bill = purchaseBills.OrderByDescending(document => document.DocumentDate ?? DateTime.MinValue).FirstOrDefault();
        // The bank entry reports how many transactions there are in all, not the amount of the
        // latest one. That row only decides whether the entry is available.
        var bankTransaction = bankTransactions.OrderByDescending(transaction => transaction.TransactionDate ?? DateTime.MinValue).FirstOrDefault();
        // The contact shown is the first one in the list, not the newest, since contacts are not
        // sorted.
        var contact = contacts.FirstOrDefault();
        return new[]
        {
            paidInvoice is null
                ? DashboardActivityProjection.Unavailable(DashboardActivityType.InvoicePayment, "Invoice payment unavailable", "No paid invoice in source")
                : new DashboardActivityProjection(DashboardActivityType.InvoicePayment, $"Invoice {paidInvoice.Reference} paid by {paidInvoice.ContactName}", paidInvoice.AmountPaid, "Imported source activity", true),
            bill is null
                ? DashboardActivityProjection.Unavailable(DashboardActivityType.BillCaptured, "Bill approval unavailable", "No bill in source")
                : new DashboardActivityProjection(DashboardActivityType.BillCaptured, $"Bill {bill.Reference} captured for {bill.ContactName}", bill.Total, "Imported source activity", true),
            bankTransaction is null
                ? DashboardActivityProjection.Unavailable(DashboardActivityType.BankFeedImported, "Bank feed unavailable", "No bank rows")
                : new DashboardActivityProjection(DashboardActivityType.BankFeedImported, "Bank feed imported", bankTransactions.Count, "Current import snapshot", true),
            contact is null
                ? DashboardActivityProjection.Unavailable(DashboardActivityType.ContactAdded, "Contact activity unavailable", "No contact rows")
                : new DashboardActivityProjection(DashboardActivityType.ContactAdded, $"Contact added: {contact.Name}", contact.Status, "Current source projection", true),
            new DashboardActivityProjection(DashboardActivityType.StatementGenerated, "Statement generation", "Available through report harness", "Customer and supplier statements", true),
        };
    }

    private static bool IsInPeriod(DateTime? date, DateTime start, DateTime end) => date is { } value && value.Date >= start.Date && value.Date <= end.Date;

    private static bool IsOverdue(DateTime? dueDate, DateTime asAt) => dueDate is { } value && value.Date < asAt.Date;

    private static bool IsDueSoon(DateTime? dueDate, DateTime asAt) => dueDate is { } value && value.Date <= asAt.Date.AddDays(30);

    /// <summary>
    /// A blank status is never voided. The test looks for a substring, so "Voided" and "VOID" both
    /// match.
    /// </summary>
    private static bool IsVoided(string status) => !string.IsNullOrWhiteSpace(status) && status.Contains("void", StringComparison.OrdinalIgnoreCase);

    private static bool IsCashAccount(DashboardSourceLedgerAccount account)
    {
        // Cash accounts are picked by type; only an account without a type is picked by a
        // case-insensitive name match, so an expense such as "Bank Fees" stays out.
        return string.IsNullOrWhiteSpace(account.AccountType)
            ? Contains(account.AccountName, "Bank") || Contains(account.AccountName, "Cash") || Contains(account.AccountName, "Cheque")
            : Contains(account.AccountType, "Bank");
    }

    /// <summary>
    /// Returns false for a null or whitespace value instead of throwing, so accounts with missing
    /// names or types are simply not picked.
    /// </summary>
    private static bool Contains(string value, string text) => !string.IsNullOrWhiteSpace(value) && value.Contains(text, StringComparison.OrdinalIgnoreCase);
}
