/*
 * Turns raw imported XML snapshots and ledger reports into display strings and bindable row and
 * card collections for the demo accounting workspace. Reference and value helpers try a list of
 * candidate element names in order through FirstXmlText, which calls XmlText. XmlText re-parses
 * the whole XML string on every probe and returns a fallback instead of throwing on malformed XML.
 * Numbers and dates are parsed with the invariant culture and rendered in fixed formats, with
 * placeholder text when data is missing. The Build methods combine the import result, trial
 * balance and journal validation report into ObservableCollections of StatusCardViewModel and
 * WorkItemRowViewModel.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Jalsavo.Import.GardeVo;
using Jalsavo.Reporting;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// Takes the first non-blank value among PurchaseOrderNumber, Reference, XeroId and Id, falling
    /// back to the snapshot's SourceKey. The order matters: a purchase order number wins over a
    /// generic Id when both are present.
    /// </summary>
    private static string PurchaseOrderReference(SourceSnapshotRecord snapshot)
    {
        var reference = FirstXmlText(snapshot.RawXml, ["PurchaseOrderNumber", "Reference", "XeroId", "Id"], snapshot.SourceKey);
        return DocumentReference("PO", reference, snapshot.GardeVoId);
    }

    /// <summary>
    /// Uses the same lookup chain for sales and purchase templates; only the prefix passed to
    /// DocumentReference differs, REPINV when sales is true and REPBILL otherwise.
    /// </summary>
    private static string RepeatingTemplateReference(SourceSnapshotRecord snapshot, bool sales)
    {
        var reference = FirstXmlText(snapshot.RawXml, ["Reference", "RepeatingInvoiceId", "Id"], snapshot.SourceKey);
        return DocumentReference(sales ? "REPINV" : "REPBILL", reference, snapshot.GardeVoId);
    }

    private static string ProjectTaskReference(SourceSnapshotRecord snapshot, string taskId)
    {
        // The explicit taskId is preferred and the XML lookup is its fallback, but the XML is
        // still parsed on every call because the lookup is evaluated as an argument.
        return DocumentReference("PTASK", SafeText(taskId, FirstXmlText(snapshot.RawXml, ["Reference", "Name", "Id"], snapshot.SourceKey)), snapshot.GardeVoId);
    }

    private static string ProjectTimeEntryReference(SourceSnapshotRecord snapshot)
    {
        var reference = FirstXmlText(snapshot.RawXml, ["Reference", "Date", "Id"], snapshot.SourceKey);
        // An id read by TimeEntryIdFromXml wins over the Reference, Date, Id and SourceKey chain.
        return DocumentReference("TIME", SafeText(TimeEntryIdFromXml(snapshot.RawXml), reference), snapshot.GardeVoId);
    }

    /// <summary>
    /// Returns the first candidate whose text parses as an invariant-culture number; present but
    /// non-numeric elements are skipped rather than read as zero. Example: Duration "abc" and
    /// DurationMinutes "1,250.5" give 1250.5, because NumberStyles.Number accepts thousands
    /// separators. Returns null when nothing parses.
    /// </summary>
    private static decimal? FirstDecimal(string rawXml, IReadOnlyList<string> elementNames)
    {
        foreach (var elementName in elementNames)
        {
            if (decimal.TryParse(XmlText(rawXml, elementName, string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }

        return null;
    }

    private static decimal DurationMinutes(string rawXml)
    {
        // Minute-style names are checked before hour names, so a snapshot with both Duration and
        // Hours uses Duration unconverted. Hours "1.5" alone gives 90.
        if (FirstDecimal(rawXml, ["Duration", "DurationMinutes", "Minutes", "TimeInMinutes", "TotalMinutes"]) is { } minutes)
        {
            return minutes;
        }

        if (FirstDecimal(rawXml, ["Hours", "TotalHours"]) is { } hours)
        {
            return hours * 60m;
        }

        // Zero here means either a real zero or no usable element; callers cannot tell the two
        // apart.
        return 0m;
    }

    private static string MinutesDisplay(decimal? minutes)
    {
        if (minutes is null)
        {
            return "Unavailable";
        }

        // Zero and negative values both show as "0 min". Sixty or more switch to hours with
        // trailing zeros dropped: 90 gives "1.5 h", 120 gives "2 h", 125 gives "2.08 h"; 45 gives
        // "45 min".
        return minutes.Value switch
        {
            <= 0m => "0 min",
            >= 60m => $"{minutes.Value / 60m:0.##} h",
            _ => $"{minutes.Value:0.##} min"
        };
    }

    private static string MoneyOrUnavailable(decimal? amount)
    {
        return amount is null ? "Unavailable" : Money(amount, "AUD");
    }

    /// <summary>
    /// Reverses a formatted money string by keeping only digits, '-' and '.', so "$1,234.50"
    /// becomes "1234.50" and parses to 1234.50. Any text containing "Unavailable" and any string
    /// left unparseable, such as an empty one, yields null.
    /// </summary>
    private static decimal? MoneyValueOrNull(string value)
    {
        if (value.Contains("Unavailable", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var normalized = new string(value.Where(character => char.IsDigit(character) || character is '-' or '.').ToArray());
        return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
            ? amount
            : null;
    }

    private static string BillableState(string rawXml, string chargeType)
    {
        // An explicit billable flag in the XML takes priority over anything inferred from
        // chargeType.
        var explicitState = FirstXmlText(rawXml, ["Billable", "IsBillable", "Chargeable", "IsChargeable", "BillableState"], string.Empty);
        if (!string.IsNullOrWhiteSpace(explicitState))
        {
            return DisplayStatus(explicitState);
        }

        // Any case-insensitive match on these substrings gives "Non-billable", so this check runs
        // before the generic chargeType display below.
        if (chargeType.Contains("non", StringComparison.OrdinalIgnoreCase)
            || chargeType.Contains("no charge", StringComparison.OrdinalIgnoreCase)
            || chargeType.Contains("not bill", StringComparison.OrdinalIgnoreCase))
        {
            return "Non-billable";
        }

        // A blank chargeType, or one already containing "unavailable", produces the placeholder
        // instead of being passed to DisplayStatus.
        return !string.IsNullOrWhiteSpace(chargeType)
               && !chargeType.Contains("unavailable", StringComparison.OrdinalIgnoreCase)
            ? DisplayStatus(chargeType)
            : "Billable state unavailable";
    }

    /// <summary>
    /// Descendants with a plain string matches only elements with no namespace and skips the root
    /// itself; the first match in document order wins, and Value joins all of its nested text.
    /// Malformed XML returns the fallback rather than throwing an XmlException.
    /// </summary>
    private static string XmlText(string rawXml, string elementName, string fallback)
    {
        try
        {
            var element = XElement.Parse(rawXml);
            var value = element.Descendants(elementName).FirstOrDefault()?.Value;
            return SafeText(value, fallback);
        }
        catch (XmlException)
        {
            return fallback;
        }
    }

    private static string FirstXmlText(string rawXml, IReadOnlyList<string> elementNames, string fallback)
    {
        foreach (var elementName in elementNames)
        {
            // Passing an empty fallback makes blank and whitespace-only text count as missing, so
            // the next candidate name is tried.
            var value = XmlText(rawXml, elementName, string.Empty);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return fallback;
    }

    private static bool UsesMasterDataIdentityName(string rawXml)
    {
        try
        {
            // Only the root element's local name is checked, with a case-insensitive prefix match;
            // unparseable XML counts as not matching.
            var documentName = XElement.Parse(rawXml).Name.LocalName;
            return documentName.StartsWith("XeroProject", StringComparison.OrdinalIgnoreCase)
                || documentName.StartsWith("XeroFixedAsset", StringComparison.OrdinalIgnoreCase);
        }
        catch (XmlException)
        {
            return false;
        }
    }

    private static Guid? TryParseGuid(string value)
    {
        return Guid.TryParse(value, out var guid) ? guid : null;
    }

    private static string FormatRawMoney(string value)
    {
        // Parseable amounts are shown in AUD; anything else is passed to SafeText with "-" as the
        // fallback.
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
            ? Money(amount, "AUD")
            : SafeText(value, "-");
    }

    private static string FormatRawPercent(string value)
    {
        // Trailing zeros are dropped: "12.50" gives "12.5%" and "10" gives "10%".
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
            ? $"{amount:0.##}%"
            : SafeText(value, string.Empty);
    }

    private static string FormatRawDate(string value)
    {
        // AssumeUniversal treats strings without an offset as UTC, and AdjustToUniversal converts
        // strings that have one, so the machine's time zone never shifts the day. A timestamp at
        // 01:00 with a +10:00 offset shows the previous calendar day.
        return DateTime.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var date)
            ? date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : SafeText(value, "No date");
    }

    /// <summary>
    /// The company name falls back from the metadata to the organisation and then to the demo name.
    /// Tones follow UnbalancedJournals == 0 and trialBalance.IsBalanced, while the sync and backup
    /// cards show fixed text whatever the data holds.
    /// </summary>
    private static ObservableCollection<StatusCardViewModel> BuildDashboardCards(
        GardeVoImportResult result,
        TrialBalanceReport trialBalance,
        JournalBalanceValidationReport validation)
    {
        return
        [
            new StatusCardViewModel("Current company file", SafeText(result.Metadata?.CompanyName ?? result.Organisation?.Name, "Demo Company (AU)"), "Local file open", "success"),
            new StatusCardViewModel("Ledger status", $"{validation.TotalJournals:N0} journals loaded", $"{result.ImportedJournalLineCount:N0} journal lines imported", validation.UnbalancedJournals == 0 ? "success" : "warning", "Ledger:General Ledger"),
            new StatusCardViewModel("Trial balance status", Money(trialBalance.Variance, "AUD") + " variance", trialBalance.IsBalanced ? "Ready for report rebuild" : "Review unbalanced ledger", trialBalance.IsBalanced ? "success" : "warning", "Reports:Trial Balance"),
            new StatusCardViewModel("Import/source status", $"{result.SourceSnapshots.Count:N0} source snapshots", $"{result.Contacts.Count:N0} contacts, {result.Accounts.Count:N0} accounts", "sync", "Evidence"),
            new StatusCardViewModel("Recent documents", $"{result.Invoices.Count:N0} invoices/bills", $"{result.BankTransactions.Count:N0} bank transactions", "success", "Banking:Bank Transactions"),
            new StatusCardViewModel("Sync health", "Xero not connected", "Sidecar module waiting", "warning", "Sync"),
            new StatusCardViewModel("Open validation tasks", $"{validation.UnbalancedJournals:N0} journal issues", "Journal validation audit queue", validation.UnbalancedJournals == 0 ? "success" : "warning", "Ledger:Audit Trail"),
            new StatusCardViewModel("Backup operations", "Local backup due", "No cloud dependency", "warning")
        ];
    }

    /// <summary>
    /// These rows mirror the dashboard cards. The VALIDATION row uses named arguments to fill the
    /// extra columns, including counts taken from BalancedJournals.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildDashboardRows(
        GardeVoImportResult result,
        TrialBalanceReport trialBalance,
        JournalBalanceValidationReport validation)
    {
        return
        [
            new WorkItemRowViewModel("COMPANY", SafeText(result.Metadata?.CompanyName ?? result.Organisation?.Name, "Demo Company (AU)"), "Company file", $"{result.ImportedReferenceRecordCount:N0} reference records", "Local", "success"),
            new WorkItemRowViewModel("LEDGER", "Imported journal evidence", "Ledger", $"{validation.TotalJournals:N0} journals", validation.UnbalancedJournals == 0 ? "Balanced" : "Review", validation.UnbalancedJournals == 0 ? "success" : "warning"),
            new WorkItemRowViewModel("TB", "Trial balance", "Report", Money(trialBalance.Variance, "AUD"), trialBalance.IsBalanced ? "Balanced" : "Review", trialBalance.IsBalanced ? "success" : "warning"),
            new WorkItemRowViewModel("SOURCE", result.SourceFileName, "Import snapshot", $"{result.SourceSnapshots.Count:N0} rows", "Preserved", "success"),
            new WorkItemRowViewModel(
                "VALIDATION",
                "Journal validation queue",
                "Validation",
                $"{validation.UnbalancedJournals:N0} journal issue(s)",
                validation.UnbalancedJournals == 0 ? "Balanced" : "Review",
                validation.UnbalancedJournals == 0 ? "success" : "warning",
                SourceStatus: "Projection",
                SentState: "Ledger:Audit Trail",
                PaymentState: $"{validation.BalancedJournals:N0} balanced",
                DueState: validation.UnbalancedJournals == 0 ? "Ready" : "Needs review"),
            new WorkItemRowViewModel("SYNC-XERO", "Xero connection", "Sync sidecar", "Not connected", "Waiting", "warning")
        ];
    }

    private static ObservableCollection<WorkItemRowViewModel> BuildLedgerRows(TrialBalanceReport trialBalance)
    {
        // Rows are sorted by AccountCode with the default string comparer and capped at the first
        // 14. An account whose net amount is exactly zero is shown as Balanced.
        return new ObservableCollection<WorkItemRowViewModel>(
            trialBalance.Rows
                .OrderBy(row => row.AccountCode)
                .Take(14)
                .Select(row => new WorkItemRowViewModel(SafeText(row.AccountCode, "UNMAPPED"), row.AccountName, SafeText(row.AccountType, "Account"), Money(row.NetAmount, "AUD"), row.NetAmount == 0m ? "Balanced" : "Has balance", row.NetAmount == 0m ? "success" : "sync")));
    }

    private static ObservableCollection<WorkItemRowViewModel> BuildInvoiceRows(
        IEnumerable<GardeVoInvoiceRecord> invoices,
        IReadOnlyDictionary<Guid, string> contactsById,
        IReadOnlyDictionary<Guid, decimal> paymentsByInvoiceId,
        string prefix)
    {
        // Newest first. Undated invoices sort last through DateTime.MinValue, and ties are ordered
        // by Number.
        return new ObservableCollection<WorkItemRowViewModel>(
            invoices
                .OrderByDescending(invoice => invoice.Date ?? DateTime.MinValue)
                .ThenBy(invoice => invoice.Number)
                .Select(invoice =>
                {
                    // The settlement is computed once per invoice and shared by the payment state,
                    // paid and due amounts, and due state, so those columns stay consistent.
                    var settlement = Settlement(invoice, paymentsByInvoiceId);
                    // When Type is blank, the type text depends on prefix being exactly "INV".
                    // CapabilityState matches only the exact uppercase statuses DRAFT and
                    // SUBMITTED.
                    return new WorkItemRowViewModel(
                        DocumentReference(prefix, invoice.Number, invoice.GardeVoId),
                        ContactName(invoice.ContactId, contactsById),
                        SafeText(invoice.Type, prefix == "INV" ? "Sales invoice" : "Bill"),
                        Money(invoice.Total, invoice.CurrencyCode),
                        DisplayStatus(invoice.Status),
                        StatusTone(invoice.Status),
                        SourceStatus: DisplayStatus(invoice.Status),
                        LocalOperationalStatus: "None",
                        SentState: SentState(invoice),
                        PaymentState: PaymentState(invoice, settlement),
                        AmountPaid: Money(settlement.AmountPaid, invoice.CurrencyCode),
                        AmountDue: Money(settlement.AmountDue, invoice.CurrencyCode),
                        DueState: DueState(invoice, settlement),
                        RemoteSyncStatus: "NotMapped",
                        CapabilityState: invoice.Status is "DRAFT" or "SUBMITTED" ? "Overlay Available" : "Read-only");
                }));
    }

    private static ObservableCollection<WorkItemRowViewModel> BuildBankRows(
        IEnumerable<GardeVoBankTransactionRecord> transactions,
        IReadOnlyDictionary<Guid, string> contactsById,
        IReadOnlyDictionary<Guid, string> accountsById)
    {
        // Same ordering rule as invoices, with ties broken by GardeVoId. The rows are materialised
        // into an array so that emptiness can be checked below.
        var rows = transactions
            .OrderByDescending(transaction => transaction.Date ?? DateTime.MinValue)
            .ThenBy(transaction => transaction.GardeVoId)
            .Select(transaction =>
            {
                // Tells apart a transaction with no bank account id from one whose id is missing
                // from accountsById.
                var accountDisplay = transaction.BankAccountId is { } accountId
                    ? accountsById.GetValueOrDefault(accountId, "Unknown bank account")
                    : "No bank account";
                // A transaction counts as Classified when at least one line carries a non-blank
                // account code.
                var coded = transaction.Lines.Any(line => !string.IsNullOrWhiteSpace(line.AccountCode)) ? "Classified" : "Unclassified";
                // Reconciliation overrides the source status and tone and also drives the match
                // and review columns.
                return new WorkItemRowViewModel(
                    DocumentReference("BANK", transaction.Reference, transaction.GardeVoId),
                    ContactName(transaction.ContactId, contactsById),
                    SafeText(transaction.Type, "Bank transaction"),
                    Money(transaction.Total, transaction.CurrencyCode),
                    transaction.IsReconciled ? "Reconciled" : DisplayStatus(transaction.Status),
                    transaction.IsReconciled ? "success" : StatusTone(transaction.Status),
                    coded,
                    transaction.IsReconciled ? "Reconciled" : "Unmatched",
                    transaction.Date?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "No date",
                    accountDisplay,
                    Money(transaction.SubTotal, transaction.CurrencyCode),
                    Money(transaction.TotalTax, transaction.CurrencyCode),
                    transaction.IsReconciled ? "Reviewed" : "Needs review",
                    transaction.XeroId is null ? "NotMapped" : "Mapped source ID",
                    CapabilityState: "Read-only");
            })
            .ToArray();

        // An empty source yields a single explanatory placeholder row from EmptyRows instead of an
        // empty collection.
        return rows.Length == 0
            ? EmptyRows("BANK", "No bank transactions were present in this source snapshot.", "Read-only")
            : new ObservableCollection<WorkItemRowViewModel>(rows);
    }
}
