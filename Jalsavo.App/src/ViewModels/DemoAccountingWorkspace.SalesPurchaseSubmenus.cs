/*
 * Registers the twelve Sales and Purchases submenu sections in a shared dictionary, each keyed
 * "Group:Title" and built from one imported source result. Two lookups are built first: invoices
 * by source id and account labels by source id. Both are handed to the payment row builder, so
 * received and outgoing payments resolve invoices and accounts the same way. Counts and totals on
 * each section's metric list are computed from the same result as its rows. The Sales and
 * Purchases sides mirror each other, using the ACCREC or ACCPAY invoice type, the sales flag on
 * the shared builders, or the matching Is* predicates.
 */
using System.Collections.ObjectModel;
using Jalsavo.Import.GardeVo;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// Writes every section through the indexer, so an existing entry with the same key is replaced
    /// rather than causing a duplicate-key error. The same cards collection instance is passed to
    /// every section. Sections are independent, so their order here does not affect the result.
    /// </summary>
    private static void AddSalesPurchaseSubmenuSections(
        IDictionary<string, WorkspaceSectionViewModel> sections,
        GardeVoImportResult result,
        ObservableCollection<StatusCardViewModel> cards,
        IReadOnlyDictionary<Guid, string> contactsById,
        IReadOnlyDictionary<Guid, decimal> paymentsByInvoiceId)
    {
        // Only invoices that carry a XeroId are indexed. When several invoices share one id,
        // GroupBy keeps them in source order and First() picks the earliest, so later duplicates
        // are dropped instead of making ToDictionary throw. An invoice with no XeroId cannot be
        // found through this lookup by the payment rows.
        var invoicesByXeroId = result.Invoices
            .Where(invoice => invoice.XeroId.HasValue)
            .GroupBy(invoice => invoice.XeroId!.Value)
            .ToDictionary(group => group.Key, group => group.First());
        // Builds a label of the form "code name" for each account that has a XeroId; duplicate ids
        // keep the first account, as with invoices. SafeText gets "Account" as the code's fallback
        // and an empty string for the name's. Trim removes the trailing space left when the name
        // part is empty. For example, code "200" with name "Sales" gives "200 Sales", and code
        // "200" with an empty name part gives "200".
        var accountLabelsById = result.Accounts
            .Where(account => account.XeroId.HasValue)
            .GroupBy(account => account.XeroId!.Value)
            .ToDictionary(group => group.Key, group => (SafeText(group.First().Code, "Account") + " " + SafeText(group.First().Name, string.Empty)).Trim());

        // Customer metrics filter invoices by a case-insensitive Type of "ACCREC", so "accrec"
        // also counts. A null AmountDue counts as 0, so such an invoice is neither open nor
        // overdue. An invoice is overdue only when its due date is strictly before today. For
        // example, invoices due 120 three days ago, 80 due today and 50 with no due date give 3
        // open and an overdue amount of 120.
        sections["Sales:Customers"] = new WorkspaceSectionViewModel(
            "Customers",
            "Customers",
            "Contacts with customer role or sales activity, with receivables projected from imported invoices.",
            "Customer evidence",
            cards,
            BuildContactActivityRows(result, "Sales"),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Customers", $"{CustomerContactIds(result).Count:N0} derived"),
                new("Open invoices", $"{result.Invoices.Count(invoice => string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase) && invoice.AmountDue.GetValueOrDefault() > 0):N0} open"),
                new("Overdue amount", Money(result.Invoices.Where(invoice => string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase) && invoice.AmountDue.GetValueOrDefault() > 0 && invoice.DueDate.HasValue && invoice.DueDate.Value.Date < DateTime.Today).Sum(invoice => invoice.AmountDue.GetValueOrDefault()))),
                new("Primary action", "New Customer planned")
            },
            StandardInspector("Customer", "Sales invoices and payments are projections from imported source evidence.", "New Customer is planned until contact overlay CRUD exists."),
            "Sales",
            "Sales:Customers",
            WorkspaceHarnessKind.Register,
            OperationsRailHarnessKind.SelectionRail,
            ListHarnessKind.RegisterList,
            RowOpenBehaviorKind.OpenEntityWorkspace,
            "No customers are available.",
            BulkActionModelKind.SelectionActions);

        // BuildQuoteSourceDocuments is evaluated twice: once for the count and once for the quoted
        // value. Both metrics therefore reflect the same source result. Any quote total for which
        // MoneyValueOrNull returns null adds 0 to the sum rather than failing it.
        sections["Sales:Quotes"] = new WorkspaceSectionViewModel(
            "Quotes",
            "Quotes",
            "Quote import surface. Local quote creation is planned and unavailable.",
            "Quote source evidence",
            cards,
            BuildQuoteRows(result),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Quotes", $"{BuildQuoteSourceDocuments(result).Count:N0} imported"),
                new("Quoted value", Money(BuildQuoteSourceDocuments(result).Values.Sum(quote => MoneyValueOrNull(quote.Total).GetValueOrDefault()))),
                new("Line evidence", "Quote line descriptions, items, accounts, tax, and totals preserved"),
                new("Primary action", "New Quote planned")
            },
            StandardInspector("Quote", "No local quote workflow exists yet.", "New Quote requires a local quote lifecycle."),
            "Sales",
            "Sales:Quotes",
            WorkspaceHarnessKind.Register,
            OperationsRailHarnessKind.SelectionRail,
            ListHarnessKind.DocumentList,
            RowOpenBehaviorKind.OpenDocumentDetail,
            "No quotes were present in this source snapshot.",
            BulkActionModelKind.SelectionActions);

        // The rows use sales: true, and the metrics filter with IsSalesCredit, so both sides of
        // this section select customer credits. If one changes without the other, the counts will
        // no longer match the rows. A null RemainingCredit contributes 0 to the remaining-credit
        // total.
        sections["Sales:Credit Notes"] = new WorkspaceSectionViewModel(
            "Credit Notes",
            "Credit Notes",
            "Imported customer credit notes are read-only evidence with allocation and remaining-credit projections.",
            "Credit note evidence",
            cards,
            BuildCreditNoteRows(result, contactsById, sales: true),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Customer credits", $"{result.CreditNotes.Count(note => IsSalesCredit(note.Type)):N0} imported"),
                new("Remaining credit", Money(result.CreditNotes.Where(note => IsSalesCredit(note.Type)).Sum(note => note.RemainingCredit.GetValueOrDefault()))),
                new("Workflow", "New Credit Note planned"),
                new("Source rule", "Read-only evidence")
            },
            StandardInspector("Credit note", "Imported customer credit notes can be inspected but not edited.", "Credit-note creation waits for local lifecycle and posting support."),
            "Sales",
            "Sales:Credit Notes",
            WorkspaceHarnessKind.Register,
            OperationsRailHarnessKind.SelectionRail,
            ListHarnessKind.DocumentList,
            RowOpenBehaviorKind.OpenDocumentDetail,
            "No customer credit notes are available.",
            BulkActionModelKind.SelectionActions);

        // Rows receive the shared invoice and account lookups with received: true. Only invoices
        // and accounts that had a XeroId can be resolved for a payment. The count and the
        // "Allocated amount" total both filter with IsReceivedPayment. The total sums each
        // payment's Amount, treating null as 0.
        sections["Sales:Payments Received"] = new WorkspaceSectionViewModel(
            "Payments Received",
            "Payments Received",
            "Imported received payments and invoice allocations. Recording new payments waits for posting/allocation support.",
            "Payment evidence",
            cards,
            BuildPaymentRows(result, contactsById, invoicesByXeroId, accountLabelsById, received: true),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Received payments", $"{result.Payments.Count(payment => IsReceivedPayment(payment.PaymentType)):N0} imported"),
                new("Allocated amount", Money(result.Payments.Where(payment => IsReceivedPayment(payment.PaymentType)).Sum(payment => payment.Amount.GetValueOrDefault()))),
                new("Primary action", "Record Payment planned"),
                new("Evidence", "View settlement evidence where present")
            },
            StandardInspector("Payment", "Imported payments are source settlement evidence.", "Local payment allocation/posting is planned."),
            "Sales",
            "Sales:Payments Received",
            WorkspaceHarnessKind.Register,
            OperationsRailHarnessKind.SelectionRail,
            ListHarnessKind.DocumentList,
            RowOpenBehaviorKind.OpenDocumentDetail,
            "No received payments are available.",
            BulkActionModelKind.SelectionActions);

        // The count is taken from raw source snapshots, not from a typed collection. A snapshot
        // counts when its SectionName equals "RepeatingInvoices", ignoring case, and
        // IsSalesRepeatingInvoice accepts its RawXml. The rows come from BuildRepeatingInvoiceRows
        // with sales: true, so the count and the row list are produced by separate code paths.
        sections["Sales:Recurring Invoices"] = new WorkspaceSectionViewModel(
            "Recurring Invoices",
            "Recurring Invoices",
            "Imported receivable repeating invoice templates are browsable when present; new recurring invoices are planned.",
            "Recurring invoice evidence",
            cards,
            BuildRepeatingInvoiceRows(result, contactsById, sales: true),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Recurring invoices", $"{result.SourceSnapshots.Count(snapshot => string.Equals(snapshot.SectionName, "RepeatingInvoices", StringComparison.OrdinalIgnoreCase) && IsSalesRepeatingInvoice(snapshot.RawXml)):N0} imported"),
                new("Source split", "Only ACCREC repeating templates appear in Sales"),
                new("Primary action", "New Recurring Invoice planned"),
                new("Workflow", "Read-only projection")
            },
            StandardInspector("Recurring invoice", "Receivable repeating invoice templates are source evidence.", "Local recurring invoice workflow is planned."),
            "Sales",
            "Sales:Recurring Invoices",
            WorkspaceHarnessKind.Register,
            OperationsRailHarnessKind.SelectionRail,
            ListHarnessKind.DocumentList,
            RowOpenBehaviorKind.OpenDocumentDetail,
            "No recurring invoices are available.",
            BulkActionModelKind.SelectionActions);

        // Each report card tuple holds a code, title, category, a figure computed from the current
        // result, the status "Available" and a trailing tag, in that order. The receivables
        // figures count or total only ACCREC invoices, with a null Total counted as 0. The "Report
        // cards" metric is the literal "6", so adding or removing a tuple means updating it by
        // hand. Every harness and behaviour kind is Unspecified and the empty-state text is empty,
        // so this section sets none of these list options.
        sections["Sales:Sales Reports"] = new WorkspaceSectionViewModel(
            "Sales Reports",
            "Sales Reports",
            "Receivables and sales report cards with projection/planned capability state.",
            "Sales report capability",
            cards,
            BuildReportCardRows(
            [
                ("RPT-AR", "Aged Receivables Summary", "Receivables report", $"{result.Invoices.Count(invoice => string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase)):N0} invoices", "Available", "AGEING"),
                ("RPT-CSTMT", "Customer Statement", "Customer report", $"{CustomerContactIds(result).Count:N0} customers", "Available", "ENTITY_STATEMENT"),
                ("RPT-SCUST", "Sales by Customer", "Sales report", Money(result.Invoices.Where(invoice => string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase)).Sum(invoice => invoice.Total.GetValueOrDefault())), "Available", "RANKING"),
                ("RPT-SITEM", "Sales by Item", "Item report", $"{result.Items.Count:N0} items", "Available", "RANKING"),
                ("RPT-ISTATUS", "Invoice Status Summary", "Invoice report", $"{result.Invoices.Count(invoice => string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase)):N0} invoices", "Available", "DASHBOARD"),
                ("RPT-STAX", "Sales Tax Summary", "Tax report", $"{result.TaxRates.Count:N0} tax rates", "Available", "RECONCILIATION")
            ]),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Report cards", "6"),
                new("Available basis", "Projection where data exists"),
                new("Unavailable clicks", "Show reason"),
                new("Export", "Planned")
            },
            StandardInspector("Sales reports", "Available reports open as projections/placeholders.", "Unavailable reports explain missing report support."),
            "Sales",
            "Sales:Sales Reports",
            WorkspaceHarnessKind.Unspecified,
            OperationsRailHarnessKind.Unspecified,
            ListHarnessKind.Unspecified,
            RowOpenBehaviorKind.Unspecified,
            "",
            BulkActionModelKind.Unspecified);

        // Mirrors Customers with invoice type "ACCPAY" and the "Purchases" activity filter. The
        // same null-as-zero and strictly-before-today rules apply. For example, a bill with 40 due
        // yesterday counts as open and overdue, while one with 40 due today is open but not
        // overdue. The supplier count comes from SupplierContactIds rather than from the rows.
        sections["Purchases:Suppliers"] = new WorkspaceSectionViewModel(
            "Suppliers",
            "Suppliers",
            "Contacts with supplier role or purchase activity, with payables projected from imported bills.",
            "Supplier evidence",
            cards,
            BuildContactActivityRows(result, "Purchases"),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Suppliers", $"{SupplierContactIds(result).Count:N0} derived"),
                new("Open bills", $"{result.Invoices.Count(invoice => string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase) && invoice.AmountDue.GetValueOrDefault() > 0):N0} open"),
                new("Overdue amount", Money(result.Invoices.Where(invoice => string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase) && invoice.AmountDue.GetValueOrDefault() > 0 && invoice.DueDate.HasValue && invoice.DueDate.Value.Date < DateTime.Today).Sum(invoice => invoice.AmountDue.GetValueOrDefault()))),
                new("Primary action", "New Supplier planned")
            },
            StandardInspector("Supplier", "Bills and outgoing payments are projections from imported source evidence.", "New Supplier is planned until contact overlay CRUD exists."),
            "Purchases",
            "Purchases:Suppliers",
            WorkspaceHarnessKind.Register,
            OperationsRailHarnessKind.SelectionRail,
            ListHarnessKind.RegisterList,
            RowOpenBehaviorKind.OpenEntityWorkspace,
            "No suppliers are available.",
            BulkActionModelKind.SelectionActions);

        // Unlike the other document sections, its metrics come from SectionMetrics keyed by the
        // source section name "PurchaseOrders" plus an action label, instead of an inline list.
        // The rows come from BuildPurchaseOrderRows, which receives the contact names by id.
        sections["Purchases:Purchase Orders"] = new WorkspaceSectionViewModel(
            "Purchase Orders",
            "Purchase Orders",
            "Imported purchase orders are read-only evidence. Conversion to bill is planned.",
            "Purchase order evidence",
            cards,
            BuildPurchaseOrderRows(result, contactsById),
            SectionMetrics(result, "PurchaseOrders", "Convert to Bill planned"),
            StandardInspector("Purchase order", "Imported purchase orders can be inspected as source evidence.", "New PO and Convert to Bill are planned."),
            "Purchases",
            "Purchases:Purchase Orders",
            WorkspaceHarnessKind.Register,
            OperationsRailHarnessKind.SelectionRail,
            ListHarnessKind.DocumentList,
            RowOpenBehaviorKind.OpenDocumentDetail,
            "No purchase orders were present in this source snapshot.",
            BulkActionModelKind.SelectionActions);

        // Uses the shared credit-note row builder with sales: false, paired with IsPurchaseCredit
        // in the metrics. As on the Sales side, the row flag and the predicate must select the
        // same notes for the count and remaining-credit total to describe the listed rows. A null
        // RemainingCredit adds 0.
        sections["Purchases:Supplier Credits"] = new WorkspaceSectionViewModel(
            "Supplier Credits",
            "Supplier Credits",
            "Imported supplier credits are read-only where present; explicit supplier-credit workflow is planned.",
            "Supplier credit evidence",
            cards,
            BuildCreditNoteRows(result, contactsById, sales: false),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Supplier credits", $"{result.CreditNotes.Count(note => IsPurchaseCredit(note.Type)):N0} imported"),
                new("Remaining credit", Money(result.CreditNotes.Where(note => IsPurchaseCredit(note.Type)).Sum(note => note.RemainingCredit.GetValueOrDefault()))),
                new("Workflow", "New Supplier Credit planned"),
                new("Source rule", "Read-only evidence")
            },
            StandardInspector("Supplier credit", "Imported supplier credits can be inspected but not edited.", "Supplier-credit creation waits for local lifecycle and posting support."),
            "Purchases",
            "Purchases:Supplier Credits",
            WorkspaceHarnessKind.Register,
            OperationsRailHarnessKind.SelectionRail,
            ListHarnessKind.DocumentList,
            RowOpenBehaviorKind.OpenDocumentDetail,
            "No supplier credits are available.",
            BulkActionModelKind.SelectionActions);

        // Reuses the invoice and account lookups built at the top with received: false. Bills and
        // customer invoices are therefore resolved from one dictionary, keyed only by XeroId. The
        // count and allocated total filter with IsOutgoingPayment, and a null Amount counts as 0.
        sections["Purchases:Payments Made"] = new WorkspaceSectionViewModel(
            "Payments Made",
            "Payments Made",
            "Imported outgoing payments and bill allocations. Recording new payments waits for posting/allocation support.",
            "Outgoing payment evidence",
            cards,
            BuildPaymentRows(result, contactsById, invoicesByXeroId, accountLabelsById, received: false),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Payments made", $"{result.Payments.Count(payment => IsOutgoingPayment(payment.PaymentType)):N0} imported"),
                new("Allocated amount", Money(result.Payments.Where(payment => IsOutgoingPayment(payment.PaymentType)).Sum(payment => payment.Amount.GetValueOrDefault()))),
                new("Primary action", "Record Payment planned"),
                new("Evidence", "Imported bill settlement")
            },
            StandardInspector("Payment made", "Imported payments are source settlement evidence.", "Local bill payment allocation/posting is planned."),
            "Purchases",
            "Purchases:Payments Made",
            WorkspaceHarnessKind.Register,
            OperationsRailHarnessKind.SelectionRail,
            ListHarnessKind.DocumentList,
            RowOpenBehaviorKind.OpenDocumentDetail,
            "No payments made are available.",
            BulkActionModelKind.SelectionActions);

        // Counts the same "RepeatingInvoices" snapshots as the Sales recurring section, but keeps
        // those whose raw XML passes IsPurchaseRepeatingInvoice. The rows are built with sales:
        // false. A snapshot accepted by both predicates would be counted in both sections, and one
        // accepted by neither in none.
        sections["Purchases:Recurring Bills"] = new WorkspaceSectionViewModel(
            "Recurring Bills",
            "Recurring Bills",
            "Imported payable repeating invoice templates are shown as recurring bills. New recurring bills are planned.",
            "Recurring bill evidence",
            cards,
            BuildRepeatingInvoiceRows(result, contactsById, sales: false),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Recurring bills", $"{result.SourceSnapshots.Count(snapshot => string.Equals(snapshot.SectionName, "RepeatingInvoices", StringComparison.OrdinalIgnoreCase) && IsPurchaseRepeatingInvoice(snapshot.RawXml)):N0} imported"),
                new("Source split", "ACCPAY repeating templates appear here"),
                new("Primary action", "New Recurring Bill planned"),
                new("Workflow", "Read-only projection")
            },
            StandardInspector("Recurring bill", "Payable repeating invoice templates are source evidence.", "Local recurring bill workflow is planned."),
            "Purchases",
            "Purchases:Recurring Bills",
            WorkspaceHarnessKind.Register,
            OperationsRailHarnessKind.SelectionRail,
            ListHarnessKind.DocumentList,
            RowOpenBehaviorKind.OpenDocumentDetail,
            "No recurring bills are available.",
            BulkActionModelKind.SelectionActions);

        // The purchase report cards use the same six-field tuple layout as the sales reports, with
        // bill figures limited to ACCPAY invoices and a null Total counted as 0. The item and
        // tax-rate counts are identical to the Sales cards because both read the full Items and
        // TaxRates collections. The "Report cards" value is again the fixed literal "6".
        sections["Purchases:Purchase Reports"] = new WorkspaceSectionViewModel(
            "Purchase Reports",
            "Purchase Reports",
            "Payables and purchase report cards with projection/planned capability state.",
            "Purchase report capability",
            cards,
            BuildReportCardRows(
            [
                ("RPT-AP", "Aged Payables Summary", "Payables report", $"{result.Invoices.Count(invoice => string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase)):N0} bills", "Available", "AGEING"),
                ("RPT-SSTMT", "Supplier Statement", "Supplier report", $"{SupplierContactIds(result).Count:N0} suppliers", "Available", "ENTITY_STATEMENT"),
                ("RPT-PSUP", "Purchases by Supplier", "Purchase report", Money(result.Invoices.Where(invoice => string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase)).Sum(invoice => invoice.Total.GetValueOrDefault())), "Available", "RANKING"),
                ("RPT-PITEM", "Purchases by Item", "Item report", $"{result.Items.Count:N0} items", "Available", "RANKING"),
                ("RPT-BSTATUS", "Bill Status Summary", "Bill report", $"{result.Invoices.Count(invoice => string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase)):N0} bills", "Available", "DASHBOARD"),
                ("RPT-PTAX", "Purchase Tax Summary", "Tax report", $"{result.TaxRates.Count:N0} tax rates", "Available", "RECONCILIATION")
            ]),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Report cards", "6"),
                new("Available basis", "Projection where data exists"),
                new("Unavailable clicks", "Show reason"),
                new("Export", "Planned")
            },
            StandardInspector("Purchase reports", "Available reports open as projections/placeholders.", "Unavailable reports explain missing report support."),
            "Purchases",
            "Purchases:Purchase Reports",
            WorkspaceHarnessKind.Unspecified,
            OperationsRailHarnessKind.Unspecified,
            ListHarnessKind.Unspecified,
            RowOpenBehaviorKind.Unspecified,
            "",
            BulkActionModelKind.Unspecified);
    }
}
