/*
 * Turns an imported GardeVo result and the ledger reports built from it into rows for the
 * workspace's ledger, audit, report and sync grids, plus inspector events. Each builder maps
 * records or counts into WorkItemRowViewModel instances using a fixed 19-argument positional
 * layout. Money is formatted as AUD and dates as dd/MM/yyyy with the invariant culture. The manual
 * journal, general ledger and ledger-line builders fall back to a placeholder from EmptyRows when
 * they produce nothing. The builders are independent static methods with no shared state, so they
 * can be called in any order.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Jalsavo.Import.GardeVo;
using Jalsavo.Reporting;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// Produces one row per imported manual journal, newest first; journals with no date sort as
    /// DateTime.MinValue and so land last.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildManualJournalRows(GardeVoImportResult result)
    {
        var rows = result.ManualJournals
            .OrderByDescending(journal => journal.Date ?? DateTime.MinValue)
            .Select(journal =>
            {
                // Positive line amounts add to debit and negative ones to credit, with null
                // amounts counted as zero. For example, lines of 100, -40, -60 and null give debit
                // 100, credit 100 and a net of 0.
                var debit = journal.Lines.Where(line => (line.LineAmount ?? 0m) > 0).Sum(line => line.LineAmount ?? 0m);
                // Negative amounts are summed before Math.Abs, so credit is always a non-negative
                // total.
                var credit = Math.Abs(journal.Lines.Where(line => (line.LineAmount ?? 0m) < 0).Sum(line => line.LineAmount ?? 0m));
                // Counts distinct non-blank account codes, ignoring case, so "abc" and "ABC" count
                // as one account. Lines with blank codes still count toward the line total built
                // below.
                var differentAccountCount = journal.Lines
                    .Select(line => line.AccountCode)
                    .Where(code => !string.IsNullOrWhiteSpace(code))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();
                // One distinct code is shown as that code itself, and no codes show "No account".
                // Any higher count shows a number, so three codes give "3 accounts".
                var accountLabel = differentAccountCount switch
                {
                    1 => SafeText(journal.Lines.FirstOrDefault(line => !string.IsNullOrWhiteSpace(line.AccountCode))?.AccountCode, "1 account"),
                    0 => "No account",
                    _ => $"{differentAccountCount:N0} accounts",
                };
                // The key uses the "MJ" prefix with the journal's GardeVo id and no second part.
                var key = DocumentReference("MJ", null, journal.GardeVoId);
                var description = SafeText(journal.Narration, "Manual journal");
                var accountName = "Manual journal evidence";
                // This counts every line, including lines with blank account codes that the
                // account count above skipped.
                var quantity = $"{journal.Lines.Count:N0} line(s)";
                var sentState = DisplayStatus(journal.Status);
                var status = StatusTone(journal.Status);
                var kind = "Imported";
                var attention = "None";
                var assetSource = journal.Date?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "No date";
                // The arguments are positional, so their order must match the WorkItemRowViewModel
                // constructor. The three Money values are debit, credit and their difference. The
                // mapping label depends only on whether XeroId is null.
                return new WorkItemRowViewModel(
                    key,
                    description,
                    accountName,
                    quantity,
                    sentState,
                    status,
                    kind,
                    attention,
                    assetSource,
                    accountLabel,
                    Money(debit, "AUD"),
                    Money(credit, "AUD"),
                    Money(debit - credit, "AUD"),
                    journal.XeroId is null ? "NotMapped" : "Mapped source ID",
                    "Read-only + Overlay via Ledger",
                    0,
                    "",
                    "",
                    "");
            })
            .ToArray();

        // An empty result becomes an EmptyRows placeholder rather than an empty collection. Its
        // message points the user to the Ledger action for local drafts.
        return rows is { Length: > 0 }
            ? new ObservableCollection<WorkItemRowViewModel>(rows)
            : EmptyRows("MANUAL-JOURNALS", "No imported manual journals were present in this source snapshot. Use the main Ledger action for local manual journal drafts.", "Overlay");
    }

    /// <summary>
    /// Orders rows newest journal date first. Rows with equal dates are ordered by journal number,
    /// highest first, and missing dates or numbers sort as MinValue or 0.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildGeneralLedgerRows(GeneralLedgerReport generalLedger)
    {
        var rows = generalLedger.Rows
            .OrderByDescending(row => row.JournalDate ?? DateTime.MinValue)
            .ThenByDescending(row => row.JournalNumber ?? 0)
            .Select(row =>
            {
                // NetAmount feeds both the displayed amount and the status. Zero gives "Balanced"
                // with "success"; any other value gives "Posted evidence" with "sync".
                var moneyText = Money(row.NetAmount, "AUD");
                // The reference takes the form "GL-42", or "GL-NOREF" when the number is missing.
                // Several lines of one journal share a reference.
                return new WorkItemRowViewModel(
                    $"GL-{row.JournalNumber?.ToString(CultureInfo.InvariantCulture) ?? "NOREF"}",
                    SafeText(row.Description, "Journal line"),
                    SafeText(row.SourceType, "General ledger line"),
                    moneyText,
                    row.NetAmount == 0m ? "Balanced" : "Posted evidence",
                    row.NetAmount == 0m ? "success" : "sync",
                    "Journal evidence",
                    "None",
                    row.JournalDate?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "No date",
                    row.AccountCode,
                    Money(row.Debit, "AUD"),
                    Money(row.Credit, "AUD"),
                    row.AccountName,
                    row.SourceId is null ? "NotMapped" : "Mapped source ID",
                    "Projection",
                    0,
                    "",
                    "",
                    "");
            })
            .ToArray();

        return rows is { Length: > 0 }
            ? new ObservableCollection<WorkItemRowViewModel>(rows)
            : EmptyRows("GENERAL-LEDGER", "No general ledger rows are available for the selected account projection.", "Projection");
    }

    /// <summary>
    /// Flattens the lines of every journal into rows and splits each net amount into one side. A
    /// net of 250 shows debit 250 and credit 0, while -250 shows debit 0 and credit 250. Rows are
    /// sorted by parsing SentState as dd/MM/yyyy; any row that fails to parse sorts as MinValue, so
    /// it comes last. Ties are broken by Reference as a case-insensitive string, so "GL-10-1" sorts
    /// before "GL-9-1".
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildAllLedgerLineRows(IEnumerable<GardeVoJournalRecord> journals)
    {
        // Lines with a blank account code are dropped before indexing, so the numeric suffix
        // counts only the kept lines of each journal. A journal without a journal number falls
        // back to its GardeVo id, then to "NOREF", so two such journals can produce the same
        // reference.
        var rows = journals
            .SelectMany(journal => journal.Lines
                .Where(line => !string.IsNullOrWhiteSpace(line.AccountCode))
                .Select((line, index) => new WorkItemRowViewModel(
                    $"GL-{journal.JournalNumber?.ToString(CultureInfo.InvariantCulture) ?? journal.GardeVoId?.ToString(CultureInfo.InvariantCulture) ?? "NOREF"}-{index + 1}",
                    SafeText(line.Description, "Journal line"),
                    SafeText(journal.SourceType, "Journal line"),
                    Money(line.NetAmount ?? 0m, "AUD"),
                    (line.NetAmount ?? 0m) == 0m ? "Balanced" : "Posted evidence",
                    (line.NetAmount ?? 0m) == 0m ? "success" : "sync",
                    "Journal evidence",
                    "None",
                    journal.JournalDate?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "No date",
                    line.AccountCode,
                    Money((line.NetAmount ?? 0m) > 0m ? line.NetAmount ?? 0m : 0m, "AUD"),
                    Money((line.NetAmount ?? 0m) < 0m ? Math.Abs(line.NetAmount ?? 0m) : 0m, "AUD"),
                    SafeText(line.AccountName, "Unmapped account"),
                    journal.SourceId is null ? "NotMapped" : "Mapped source ID",
                    "Projection",
                    0,
                    line.AccountCode,
                    "",
                    ""))
            )
            .OrderByDescending(row => DateTime.TryParseExact(row.SentState, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : DateTime.MinValue)
            .ThenBy(row => row.Reference, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The placeholder also appears when journals exist but every line has a blank account
        // code.
        return rows is { Length: > 0 }
            ? new ObservableCollection<WorkItemRowViewModel>(rows)
            : EmptyRows("ACCOUNT-LINES", "No imported journal lines were available for account drilldown.", "Projection");
    }

    /// <summary>
    /// Orders accounts by code, ignoring case. A zero net amount shows "Balanced"/"success";
    /// anything else shows "Has balance"/"sync" with "Review". A blank code displays as "UNMAPPED".
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildTrialBalanceRows(TrialBalanceReport trialBalance)
    {
        var rows = trialBalance.Rows
            .OrderBy(row => row.AccountCode, StringComparer.OrdinalIgnoreCase)
            .Select(row => new WorkItemRowViewModel(
                SafeText(row.AccountCode, "UNMAPPED"),
                row.AccountName,
                SafeText(row.AccountType, "Account"),
                Money(row.NetAmount, "AUD"),
                row.NetAmount == 0 ? "Balanced" : "Has balance",
                row.NetAmount == 0 ? "success" : "sync",
                "Projection",
                "None",
                "Trial balance",
                row.AccountType,
                Money(row.Debit, "AUD"),
                Money(row.Credit, "AUD"),
                row.NetAmount == 0 ? "Balanced" : "Review",
                "NotMapped",
                "Projection",
                0,
                SafeText(row.AccountCode, "UNMAPPED"),
                "",
                ""))
            .ToArray();

        // Unlike the other list builders, an empty trial balance returns an empty collection with
        // no placeholder row.
        return new ObservableCollection<WorkItemRowViewModel>(rows);
    }

    /// <summary>
    /// Always returns four fixed audit rows. The journal row turns from "Balanced"/"success" to
    /// "Review"/"warning" as soon as UnbalancedJournals is non-zero. The timestamp reads "No
    /// timestamp" when either the metadata or its completion time is null. The mapping count
    /// includes only snapshots with a non-null XeroId.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildLedgerAuditRows(GardeVoImportResult result, JournalBalanceValidationReport validation) =>
    [
        new WorkItemRowViewModel("AUD-IMPORT", "GardeVo backup imported", "Import audit", $"{result.SourceSnapshots.Count:N0} source rows", "Preserved", "success", "Source evidence", "None", result.Metadata?.BackupCompletedUtc?.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) ?? "No timestamp", "Audit", "-", "-", "Ready", "NotMapped", "Projection", 0, "", "", ""),
        new WorkItemRowViewModel("AUD-JOURNAL", "Journal balance validation", "Validation", $"{validation.TotalJournals:N0} journal(s)", validation.UnbalancedJournals == 0 ? "Balanced" : "Review", validation.UnbalancedJournals == 0 ? "success" : "warning", "Projection", "None", "Validation", $"{validation.BalancedJournals:N0} balanced", "-", "-", validation.UnbalancedJournals == 0 ? "OK" : $"{validation.UnbalancedJournals:N0} review", "NotMapped", "Projection", 0, "", "", ""),
        new WorkItemRowViewModel("AUD-MAPPING", "Remote identity mapping preserved", "Sync mapping", $"{result.SourceSnapshots.Count(snapshot => snapshot.XeroId is not null):N0} mapped ID(s)", "Sidecar", "sync", "Source evidence", "None", "Xero IDs", "Read-only", "-", "-", "Boundary", "Mapped source ID", "Requires sync", 0, "", "", ""),
        new WorkItemRowViewModel("AUD-POSTING", "Local posting audit trail", "Local workflow", "Planned", "Planned", "warning", "Local overlay", "Planned", "Future local entries", "Unavailable", "-", "-", "Planned", "NotMapped", "Planned", 0, "", "", "")
    ];

    /// <summary>
    /// Always returns eight report rows, with only the counts, variance and balance status drawn
    /// from the inputs. Receivables and payables count invoices whose Type matches ACCREC or
    /// ACCPAY, ignoring case, so any other type is counted in neither. A null account code or name
    /// is joined into the GL title as empty text.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildReportRows(GardeVoImportResult result, TrialBalanceReport trialBalance, GeneralLedgerReport generalLedger) =>
    [
        new WorkItemRowViewModel("RPT-TB", "Trial balance", "Ledger report", Money(trialBalance.Variance, "AUD"), trialBalance.IsBalanced ? "Balanced" : "Review", trialBalance.IsBalanced ? "success" : "warning", "Source", "None", "Unknown", "Unknown", "-", "-", "-", "NotMapped", "Projection", 0, "", "FINANCIAL_STATEMENT", ""),
        new WorkItemRowViewModel("RPT-PL", "Profit & Loss", "Financial report", $"{result.Journals.Count:N0} journal(s)", "Available", "success", "Source", "None", "Unknown", "Unknown", "-", "-", "-", "NotMapped", "Projection", 0, "", "FINANCIAL_STATEMENT", ""),
        new WorkItemRowViewModel("RPT-BS", "Balance Sheet", "Financial report", $"{trialBalance.Rows.Count:N0} account balances", "Available", "success", "Source", "None", "Unknown", "Unknown", "-", "-", "-", "NotMapped", "Projection", 0, "", "FINANCIAL_STATEMENT", ""),
        new WorkItemRowViewModel("RPT-GL", "General ledger - " + generalLedger.AccountCode + " " + generalLedger.AccountName, "Ledger report", $"{generalLedger.Rows.Count:N0} rows", "Ready", "success", "Source", "None", "Unknown", "Unknown", "-", "-", "-", "NotMapped", "Projection", 0, "", "ACTIVITY", ""),
        new WorkItemRowViewModel("RPT-AT", "Account Transactions", "Activity report", $"{result.ImportedJournalLineCount:N0} journal lines", "Available", "success", "Source", "None", "Unknown", "Unknown", "-", "-", "-", "NotMapped", "Projection", 0, "", "ACTIVITY", ""),
        new WorkItemRowViewModel("RPT-TAX", "GST/tax summary", "Tax report", $"{result.TaxRates.Count:N0} tax rates", "Planned", "warning", "Source", "None", "Unknown", "Unknown", "-", "-", "-", "NotMapped", "Projection", 0, "", "RECONCILIATION", ""),
        new WorkItemRowViewModel("RPT-AR", "Aged receivables", "Receivables", $"{result.Invoices.Count(invoice => string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase)):N0} invoices", "Planned", "warning", "Source", "None", "Unknown", "Unknown", "-", "-", "-", "NotMapped", "Projection", 0, "", "AGEING", ""),
        new WorkItemRowViewModel("RPT-AP", "Aged payables", "Payables", $"{result.Invoices.Count(invoice => string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase)):N0} bills", "Planned", "warning", "Source", "None", "Unknown", "Unknown", "-", "-", "-", "NotMapped", "Projection", 0, "", "AGEING", "")
    ];

    /// <summary>
    /// Returns five sync rows. Only the contact, invoice and mapped-ID counts come from the result;
    /// the connection and outbox rows are fixed text.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildSyncRows(GardeVoImportResult result) =>
    [
        new WorkItemRowViewModel("SYNC-XERO", "Xero connection", "OAuth", "Not connected", "Waiting", "warning", "Source", "None", "Unknown", "Unknown", "-", "-", "-", "NotMapped", "Projection", 0, "", "", ""),
        new WorkItemRowViewModel("CUR-CON", "Contacts cursor", "Pull cursor", $"{result.Contacts.Count:N0} imported contacts", "Staged", "sync", "Source", "None", "Unknown", "Unknown", "-", "-", "-", "NotMapped", "Projection", 0, "", "", ""),
        new WorkItemRowViewModel("CUR-INV", "Invoices cursor", "Pull cursor", $"{result.Invoices.Count:N0} imported invoices/bills", "Staged", "sync", "Source", "None", "Unknown", "Unknown", "-", "-", "-", "NotMapped", "Projection", 0, "", "", ""),
        new WorkItemRowViewModel("MAP", "Remote identity mappings", "Mapping", $"{result.SourceSnapshots.Count(snapshot => snapshot.XeroId is not null):N0} Xero IDs", "Preserved", "success", "Source", "None", "Unknown", "Unknown", "-", "-", "-", "NotMapped", "Projection", 0, "", "", ""),
        new WorkItemRowViewModel("OUTBOX", "Push outbox", "Local changes", "0 pending", "Idle", "success", "Source", "None", "Unknown", "Unknown", "-", "-", "-", "NotMapped", "Projection", 0, "", "", ""),
    ];

    /// <summary>
    /// Always returns exactly one row for the named section. A section that is present with a
    /// positive RecordCount shows "Staged"/"sync". A section that is missing or has zero records
    /// shows "No imported rows"/"warning".
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildSectionRows(GardeVoImportResult result, string sectionName, string prefix, string rowType)
    {
        if (result.Sections.TryGetValue(sectionName, out var section) && section.RecordCount > 0)
        {
            return
            [
                new WorkItemRowViewModel(prefix, sectionName, rowType, $"{section.RecordCount:N0} records", "Staged", "sync", "Source", "None", "Unknown", "Unknown", "-", "-", "-", "NotMapped", "Projection", 0, "", "", ""),
            ];
        }

        return
        [
            new WorkItemRowViewModel(prefix, sectionName, rowType, "No imported rows", "Empty", "warning", "Source", "None", "Unknown", "Unknown", "-", "-", "-", "NotMapped", "Projection", 0, "", "", ""),
        ];
    }

    /// <summary>
    /// Returns four inspector events. The checksum is shortened by ShortChecksum before display.
    /// The validation event shows "OK" only when UnbalancedJournals is zero and "Open" otherwise.
    /// </summary>
    private static ObservableCollection<InspectorEventViewModel> BuildImportInspectorEvents(GardeVoImportResult result, JournalBalanceValidationReport validation) =>
    [
        new InspectorEventViewModel("Source", result.SourceFileName + " imported with checksum " + ShortChecksum(result.SourceChecksumSha256), "Trace"),
        new InspectorEventViewModel("Audit", "Imported records retain source snapshots for later evidence browsing", "Ready"),
        new InspectorEventViewModel("Sync mapping", $"{result.SourceSnapshots.Count(snapshot => snapshot.XeroId is not null):N0} remote identifiers preserved separately", "Sidecar"),
        new InspectorEventViewModel("Validation", $"{validation.UnbalancedJournals:N0} unbalanced journals detected", validation.UnbalancedJournals == 0 ? "OK" : "Open"),
    ];
}
