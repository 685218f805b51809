/*
 * Turns a canonical source-evidence projection into read-only rows for named workspace sections.
 * Apply filters the projection's documents, settlements, contacts, items, bank transactions,
 * accounts, tax components, tracking dimensions and unmapped evidence into row arrays, with one
 * mapper per entity kind, and sends each array to one or more section keys. Sections are immutable
 * records, so each update writes a modified copy back into the caller's dictionary. Keys absent
 * from the dictionary are skipped, except report keys, which can be built from their parent
 * section. Amounts go through one en-AU currency formatter.
 */
using Jalsavo.Application.SourceEvidence;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Jalsavo.App.ViewModels;

public static class QboWorkspaceProjectionApplicator
{
    /// <summary>
    /// Both arguments must be non-null. Each row array is materialised once with ToArray and reused
    /// for several keys. Each SetRows call wraps it in its own ObservableCollection, so sections
    /// share row objects but not collections.
    /// </summary>
    public static void Apply(IDictionary<string, WorkspaceSectionViewModel> sections, CanonicalSourceEvidenceProjection projection)
    {
        ArgumentNullException.ThrowIfNull(sections);
        ArgumentNullException.ThrowIfNull(projection);

        var invoices = projection.Documents.Where(d => d.Kind == CanonicalSourceDocumentKind.AccountsReceivableInvoice).Select(DocumentRow).ToArray();
        var bills = projection.Documents.Where(d => d.Kind == CanonicalSourceDocumentKind.AccountsPayableInvoice).Select(DocumentRow).ToArray();
        // Customer refunds are grouped with sales credit notes, so both appear under the same
        // credit-notes surface.
        var salesCredits = projection.Documents.Where(d => d.Kind is CanonicalSourceDocumentKind.SalesCreditNote or CanonicalSourceDocumentKind.CustomerRefund).Select(DocumentRow).ToArray();
        var purchaseCredits = projection.Documents.Where(d => d.Kind == CanonicalSourceDocumentKind.PurchaseCreditNote).Select(DocumentRow).ToArray();
        var salesReceipts = projection.Documents.Where(d => d.Kind == CanonicalSourceDocumentKind.SalesReceipt).Select(DocumentRow).ToArray();
        // Settlement rows come first and sales-receipt document rows are appended after them,
        // because sales receipts count as money received even though they are documents.
        var customerReceipts = projection.Settlements.Where(s => s.Kind == CanonicalSettlementKind.CustomerReceipt).Select(SettlementRow).Concat(salesReceipts).ToArray();
        var supplierPayments = projection.Settlements.Where(s => s.Kind == CanonicalSettlementKind.SupplierPayment).Select(SettlementRow).ToArray();
        // The full contact list takes every role, while the two filtered lists take only customers
        // or suppliers.
        var contacts = projection.Contacts.Select(ContactRow).ToArray();
        var customers = projection.Contacts.Where(c => c.Role == CanonicalContactRole.Customer).Select(ContactRow).ToArray();
        var suppliers = projection.Contacts.Where(c => c.Role == CanonicalContactRole.Supplier).Select(ContactRow).ToArray();
        var items = projection.Items.Select(ItemRow).ToArray();
        var banking = projection.BankTransactions.Select(BankRow).ToArray();
        // Transfers are a subset of the banking rows, so each transfer also appears in the full
        // banking list.
        var transfers = projection.BankTransactions.Where(t => t.Kind == CanonicalBankTransactionKind.Transfer).Select(BankRow).ToArray();
        var accounts = projection.Accounts.Select(AccountRow).ToArray();
        var taxes = projection.TaxComponents.Select(TaxRow).ToArray();
        var tracking = projection.TrackingDimensions.Select(TrackingRow).ToArray();
        var unmapped = projection.UnmappedEvidence.Select(UnmappedRow).ToArray();
        // Either report name satisfies the general-ledger lookup. A null result still fills the
        // report sections, with a not-captured message.
        var generalLedger = FindReport(projection, "GeneralLedger", "GeneralLedgerDetail");
        var trialBalance = FindReport(projection, "TrialBalance");
        var profitAndLoss = FindReport(projection, "ProfitAndLoss");
        var balanceSheet = FindReport(projection, "BalanceSheet");

        SetRows(sections, "Sales", invoices);
        SetRows(sections, "Sales:Invoices", invoices);
        SetRows(sections, "Sales:Credit Notes", salesCredits);
        SetRows(sections, "Sales:Payments Received", customerReceipts);
        SetRows(sections, "Purchases", bills);
        SetRows(sections, "Purchases:Bills", bills);
        SetRows(sections, "Purchases:Supplier Credits", purchaseCredits);
        SetRows(sections, "Purchases:Payments Made", supplierPayments);
        SetRows(sections, "Contacts", contacts);
        SetRows(sections, "Contacts:All Contacts", contacts);
        SetRows(sections, "Contacts:Customers", customers);
        SetRows(sections, "Contacts:Suppliers", suppliers);
        SetRows(sections, "Sales:Customers", customers);
        SetRows(sections, "Purchases:Suppliers", suppliers);
        SetRows(sections, "Items", items);
        SetRows(sections, "Items:Products & Services", items);
        SetRows(sections, "Banking", banking);
        SetRows(sections, "Banking:Transfers", transfers);
        SetRows(sections, "Ledger:Chart of Accounts", accounts);
        SetRows(sections, "Ledger:Tax Rates", taxes);
        SetRows(sections, "Ledger:Tracking Categories", tracking);
        SetRows(sections, "Evidence", unmapped);
        SetRows(sections, "Evidence:Snapshots", unmapped);
        SetReportRows(sections, generalLedger, "Ledger:General Ledger", "Reports:General Ledger", "Reports:Account Transactions");
        SetReportRows(sections, trialBalance, "Ledger:Trial Balance", "Reports:Trial Balance");
        SetReportRows(sections, profitAndLoss, "Reports:Profit & Loss");
        SetReportRows(sections, balanceSheet, "Reports:Balance Sheet");
        // The dashboard takes the first 20 rows in the order invoices, bills, banking. For
        // example, 15 invoices and 10 bills give all 15 invoices, 5 bills and no banking rows.
        var dashboardRows = invoices.Concat(bills).Concat(banking).Take(20).ToArray();
        SetRows(sections, "Dashboard", dashboardRows);
        SetRows(sections, "Dashboard:Overview", dashboardRows);
        // Reconciliation is always emptied and explained when the key exists, because transaction
        // evidence cannot support statement matching.
        SetEvidenceBoundary(sections, "Banking:Reconciliation", "QuickBooks transaction evidence does not contain bank-feed or statement lines. Statement matching and reconciliation completion are unavailable for this company file.");
    }

    private static WorkItemRowViewModel DocumentRow(CanonicalSourceDocument document)
    {
        // The counterparty falls back from the party name to the party source id, then to a fixed
        // label.
        var counterparty = document.PartyName ?? document.PartySourceId ?? "No named contact";
        // A zero open balance decides the settled, success and closed states. The paid figure is
        // gross minus open. For example, gross 110 and open 40 show 70 paid, 40 open and a
        // warning. The identifier falls back to the provenance source id and is passed a second
        // time further along. A missing date becomes an empty string.
        return new WorkItemRowViewModel(document.DocumentNumber ?? document.Provenance.SourceId, counterparty, DocumentType(document.Kind), Money(document.GrossTotal, document.CurrencyCode), document.Status, document.OpenBalance == 0 ? "success" : "warning", "Imported evidence · Read only", "No local overlay", "Not pushed", document.OpenBalance == 0 ? "Settled" : "Open", Money(document.GrossTotal - document.OpenBalance, document.CurrencyCode), Money(document.OpenBalance, document.CurrencyCode), document.OpenBalance == 0 ? "Closed" : "Open", "QBO pull only", "Canonical local workflows", 0, document.DocumentNumber ?? document.Provenance.SourceId, string.Empty, document.DocumentDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty);
    }

    private static WorkItemRowViewModel SettlementRow(CanonicalSourceSettlement settlement)
    {
        // Settlements use the unapplied amount the way documents use the open balance. A total of
        // 500 with 120 unapplied shows "Partially applied", 380 allocated and 120 unapplied. Any
        // kind other than a customer receipt is labelled as a supplier payment.
        return new WorkItemRowViewModel(settlement.Provenance.SourceId, settlement.PartySourceId ?? "No named contact", settlement.Kind == CanonicalSettlementKind.CustomerReceipt ? "Customer payment" : "Supplier payment", Money(settlement.TotalAmount, settlement.CurrencyCode), settlement.UnappliedAmount == 0 ? "Applied" : "Partially applied", settlement.UnappliedAmount == 0 ? "success" : "warning", "Imported evidence · Read only", "No local overlay", "Not pushed", settlement.UnappliedAmount == 0 ? "Allocated" : "Unapplied balance", Money(settlement.TotalAmount - settlement.UnappliedAmount, settlement.CurrencyCode), Money(settlement.UnappliedAmount, settlement.CurrencyCode), "-", "QBO pull only", "Canonical settlement evidence", 0, string.Empty, string.Empty, settlement.TransactionDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty);
    }

    private static WorkItemRowViewModel ContactRow(CanonicalSourceContact contact)
    {
        // The balance is formatted without a currency code, so it always renders in the en-AU
        // style with no suffix. Any role other than Customer is labelled "Supplier".
        return new WorkItemRowViewModel(contact.Provenance.SourceId, contact.DisplayName, contact.Role == CanonicalContactRole.Customer ? "Customer" : "Supplier", Money(contact.Balance, null), contact.IsActive ? "Active" : "Archived", contact.IsActive ? "success" : "neutral", "Imported evidence · Read only", "None", "Unknown", "Unknown", "-", "-", "-", "QBO pull only", "Canonical contact workflow", 0, string.Empty, string.Empty, string.Empty);
    }

    private static WorkItemRowViewModel ItemRow(CanonicalSourceItem item)
    {
        // An item without a unit price shows "-" instead of a zero amount.
        return new WorkItemRowViewModel(item.Provenance.SourceId, item.Name, item.ItemType ?? "Item", item.UnitPrice.HasValue ? Money(item.UnitPrice.Value, null) : "-", item.IsActive ? "Active" : "Archived", item.IsActive ? "success" : "neutral", "Imported evidence · Read only", "None", "Unknown", "Unknown", "-", "-", "-", "QBO pull only", "Canonical item workflow", 0, string.Empty, string.Empty, string.Empty);
    }

    private static WorkItemRowViewModel BankRow(CanonicalSourceBankTransaction transaction)
    {
        // The label falls back from the reference to the party source id, then to a fixed text.
        // The kind is shown as its enum name.
        return new WorkItemRowViewModel(transaction.Provenance.SourceId, transaction.Reference ?? transaction.PartySourceId ?? "QBO transaction", transaction.Kind.ToString(), Money(transaction.Amount, transaction.CurrencyCode), "Transaction evidence", "sync", "Imported evidence · Read only", "Classification available", "Unknown", "Unknown", "-", "-", "-", "QBO pull only", "No statement-line semantics", 0, string.Empty, string.Empty, transaction.TransactionDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty);
    }

    private static WorkItemRowViewModel AccountRow(CanonicalSourceAccount account)
    {
        // The account number is preferred as the row identifier, with the provenance source id
        // used when it is missing.
        return new WorkItemRowViewModel(account.Number ?? account.Provenance.SourceId, account.Name, account.AccountType ?? "Account", Money(account.CurrentBalance, account.CurrencyCode), account.IsActive ? "Active" : "Archived", account.IsActive ? "success" : "neutral", "Imported evidence · Read only", "None", "Unknown", "Unknown", "-", "-", "-", "QBO pull only", "Chart evidence", 0, string.Empty, string.Empty, string.Empty);
    }

    private static WorkItemRowViewModel TaxRow(CanonicalSourceTaxComponent tax)
    {
        // The rate uses the "0.####" pattern, so 10 shows as "10%" and 7.5 as "7.5%".
        // Interpolation uses the current culture, not MoneyCulture. A null rate is shown as
        // "Composite".
        return new WorkItemRowViewModel(tax.Provenance.SourceId, tax.Name, tax.Kind, tax.RatePercent.HasValue ? $"{tax.RatePercent:0.####}%" : "Composite", tax.IsActive ? "Active" : "Archived", tax.IsActive ? "success" : "neutral", "Imported evidence · Read only", "None", "Unknown", "Unknown", "-", "-", "-", "QBO pull only", "Tax dialect evidence", 0, string.Empty, string.Empty, string.Empty);
    }

    private static WorkItemRowViewModel TrackingRow(CanonicalSourceTrackingDimension tracking)
    {
        return new WorkItemRowViewModel(tracking.Provenance.SourceId, tracking.Name, tracking.Dimension, "-", tracking.IsActive ? "Active" : "Archived", tracking.IsActive ? "success" : "neutral", "Imported evidence · Read only", "None", "Unknown", "Unknown", "-", "-", "-", "QBO pull only", "Tracking evidence", 0, string.Empty, string.Empty, string.Empty);
    }

    private static WorkItemRowViewModel UnmappedRow(CanonicalUnmappedSourceEvidence evidence)
    {
        // Unmapped rows put the source entity type where other rows put a name, and carry the
        // mapping reason through.
        return new WorkItemRowViewModel(evidence.Provenance.SourceId, evidence.Provenance.SourceEntityType, "Unmapped QBO evidence", "-", "Preserved", "warning", "Raw evidence retained", "None", "Unknown", "Unknown", "-", "-", "-", "NotMapped", evidence.Reason, 0, string.Empty, string.Empty, string.Empty);
    }

    private static CanonicalSourceReportEvidence? FindReport(CanonicalSourceEvidenceProjection projection, params string[] reportNames)
    {
        // Matching is case-insensitive against either the report name or the provenance source id.
        // When several reports match, LastOrDefault returns the latest one in list order. It
        // returns null when none match.
        return projection.Reports.LastOrDefault(report => reportNames.Any(reportName =>
            string.Equals(report.ReportName, reportName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(report.Provenance.SourceId, reportName, StringComparison.OrdinalIgnoreCase)));
    }

    private static WorkItemRowViewModel ReportRow(CanonicalSourceReportEvidence report, CanonicalSourceReportRow row)
    {
        // The label is the first non-blank value, then the group path, then a fixed text.
        var account = row.Values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? row.GroupPath ?? "Report row";
        // The amount joins the non-blank values after the first element. For example, ["Cash", "",
        // "100", "200"] gives account "Cash" and amount "100 · 200". An all-blank remainder shows
        // as "-".
        var amount = string.Join(" · ", row.Values.Skip(1).Where(value => !string.IsNullOrWhiteSpace(value)));
        return new WorkItemRowViewModel(row.RowIdentity, account, report.ReportName + " report row", string.IsNullOrWhiteSpace(amount) ? "-" : amount, row.IsSummary ? "Report summary" : "Report detail", row.IsSummary ? "neutral" : "sync", "Report-derived evidence · QuickBooks " + ReportDisplayName(report.ReportName), "No synthetic journal", "Not pushed", "Captured report", "-", "-", "-", "QBO pull only", "Captured report evidence; no journal-line fidelity", 0, account, string.Empty, report.EndPeriod?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty);
    }

    private static void SetReportRows(IDictionary<string, WorkspaceSectionViewModel> sections, CanonicalSourceReportEvidence? report, params string[] keys)
    {
        foreach (var key in keys)
        {
            // A missing report key is built from its parent section. For example, an absent
            // "Reports:Trial Balance" with a present "Reports" becomes a copy titled "Trial
            // Balance", with module "Reports" and the full key as SurfaceKey. If the parent is
            // also absent, the key is skipped.
            if (!sections.TryGetValue(key, out var section))
            {
                var parent = key.Split(':')[0];
                if (!sections.TryGetValue(parent, out var parentSection))
                {
                    continue;
                }

                var title = !key.Contains(':', StringComparison.Ordinal) ? key : key[(key.IndexOf(':') + 1)..];
                section = parentSection with { Title = title, Heading = title, Module = parent, SurfaceKey = key };
            }
            // The description states either that the report was not captured, or its display name,
            // accounting basis and end period, with fallbacks when the basis or period is
            // undeclared.
            var description = report is null
                ? "The required QuickBooks report was not captured in the accepted evidence window."
                : $"Report-derived evidence · QuickBooks {ReportDisplayName(report.ReportName)} · {report.AccountingBasis ?? "basis not declared"} · through {report.EndPeriod?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "an undeclared period"}. These are captured report rows, not source journal lines.";
            // The section is always written back, so a created section is added to the dictionary.
            // A null report leaves zero rows and reuses the not-captured text as the empty state.
            sections[key] = section with
            {
                Description = description,
                Rows = new ObservableCollection<WorkItemRowViewModel>(report?.Rows.Select(row => ReportRow(report, row)) ?? Array.Empty<WorkItemRowViewModel>()),
                DeclaredEmptyState = report is null ? description : "The captured report contains no detail rows for this period."
            };
        }
    }

    /// <summary>
    /// Known report names get spaced display names. Any other name passes through unchanged.
    /// </summary>
    private static string ReportDisplayName(string name) => name switch
    {
        "GeneralLedger" or "GeneralLedgerDetail" => "General Ledger",
        "TrialBalance" => "Trial Balance",
        "ProfitAndLoss" => "Profit and Loss",
        "BalanceSheet" => "Balance Sheet",
        _ => name
    };

    /// <summary>
    /// Only the rows are replaced. The description and empty state of the existing section stay as
    /// they were.
    /// </summary>
    private static void SetRows(IDictionary<string, WorkspaceSectionViewModel> sections, string key, IEnumerable<WorkItemRowViewModel> rows)
    {
        if (!sections.TryGetValue(key, out var section)) return;
        sections[key] = section with { Rows = new ObservableCollection<WorkItemRowViewModel>(rows) };
    }

    /// <summary>
    /// Rows are cleared, and the same text serves as both the description and the empty-state
    /// message.
    /// </summary>
    private static void SetEvidenceBoundary(IDictionary<string, WorkspaceSectionViewModel> sections, string key, string description)
    {
        if (!sections.TryGetValue(key, out var section)) return;
        sections[key] = section with { Description = description, Rows = [], DeclaredEmptyState = description };
    }

    /// <summary>
    /// Receivable and payable invoices get short type codes. Any kind not listed falls back to its
    /// enum name.
    /// </summary>
    private static string DocumentType(CanonicalSourceDocumentKind kind) => kind switch
    {
        CanonicalSourceDocumentKind.AccountsReceivableInvoice => "ACCREC",
        CanonicalSourceDocumentKind.AccountsPayableInvoice => "ACCPAY",
        CanonicalSourceDocumentKind.SalesCreditNote => "Sales credit",
        CanonicalSourceDocumentKind.PurchaseCreditNote => "Supplier credit",
        CanonicalSourceDocumentKind.SalesReceipt => "Sales receipt",
        CanonicalSourceDocumentKind.CustomerRefund => "Customer refund",
        _ => kind.ToString()
    };

    /// <summary>
    /// A fixed culture keeps the currency symbol, separators and decimals the same on every
    /// machine.
    /// </summary>
    private static readonly CultureInfo MoneyCulture = CultureInfo.GetCultureInfo("en-AU");

    /// <summary>
    /// AUD or a blank code shows only the formatted value, while any other code is appended. For
    /// example, 1234.5 with "USD" becomes "$1,234.50 USD", and with "AUD" or null it becomes
    /// "$1,234.50".
    /// </summary>
    private static string Money(decimal amount, string? currencyCode)
    {
        var value = amount.ToString("C", MoneyCulture);
        return string.IsNullOrWhiteSpace(currencyCode) || string.Equals(currencyCode, "AUD", StringComparison.OrdinalIgnoreCase)
            ? value
            : $"{value} {currencyCode}";
    }
}
