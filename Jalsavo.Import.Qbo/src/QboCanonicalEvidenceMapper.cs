/*
 * Turns captured QBO state objects into one CanonicalSourceEvidenceProjection by parsing each
 * current object's raw JSON and sending it, by entity type, to a builder for contacts, accounts,
 * items, documents, settlements, tracking dimensions, tax components, bank transactions or
 * reports. Every builder reads fields through the shared Text, RefValue, Money, Bool and Date
 * helpers, which return null, zero or a fallback instead of throwing when a field is missing or
 * has the wrong JSON kind. Documents and bank transactions share Lines, and documents and
 * settlements share Links. Unknown entity types become unmapped evidence unless they are listed as
 * transport-only.
 */
using System.Globalization;
using System.Text.Json;
using Jalsavo.Application.SourceEvidence;

namespace Jalsavo.Import.Qbo;

/// <summary>
/// Projects captured QBO observations into the source-agnostic canonical evidence model. The
/// projection is deterministic and never writes workflow state.
/// </summary>
public sealed class QboCanonicalEvidenceMapper
{
    /// <summary>
    /// Entity types left out of the projection without an unmapped entry. Lookup here ignores case,
    /// but the switch in Map matches case exactly, so "customer" in lower case would reach the
    /// default branch and be recorded as unmapped.
    /// </summary>
    private static readonly HashSet<string> IntentionallyTransportOnly = new(StringComparer.OrdinalIgnoreCase)
    {
        "CompanyInfo",
        "Preferences",
        "Attachable",
    };

    public CanonicalSourceEvidenceProjection Map(IReadOnlyList<QboAccountingStateObject> state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var contacts = new List<CanonicalSourceContact>();
        var accounts = new List<CanonicalSourceAccount>();
        var items = new List<CanonicalSourceItem>();
        var documents = new List<CanonicalSourceDocument>();
        var settlements = new List<CanonicalSourceSettlement>();
        var tracking = new List<CanonicalSourceTrackingDimension>();
        var tax = new List<CanonicalSourceTaxComponent>();
        var bankTransactions = new List<CanonicalSourceBankTransaction>();
        var reports = new List<CanonicalSourceReportEvidence>();
        var unmapped = new List<CanonicalUnmappedSourceEvidence>();
        // Objects that are not current are dropped. Each output list keeps the input order of the
        // objects that reach it.
        foreach (var item in state.Where(item => item.IsCurrent))
        {
            // Malformed RawJson makes Parse throw, and the exception ends the whole Map call. The
            // document is disposed at the end of each pass, so no JsonElement from it may be kept;
            // the builders copy out strings and numbers before then.
            using var document = JsonDocument.Parse(item.RawJson);
            var root = document.RootElement;
            var provenance = Provenance(item);
            switch (item.EntityType)
            {
                case "Customer":
                    contacts.Add(Contact(provenance, root, CanonicalContactRole.Customer));
                    break;
                case "Vendor":
                    contacts.Add(Contact(provenance, root, CanonicalContactRole.Supplier));
                    break;
                case "Account":
                    accounts.Add(Account(provenance, root));
                    break;
                case "Item":
                    items.Add(Item(provenance, root));
                    break;
                case "Invoice":
                    documents.Add(Document(provenance, root, CanonicalSourceDocumentKind.CustomerInvoice));
                    break;
                case "Bill":
                    documents.Add(Document(provenance, root, CanonicalSourceDocumentKind.SupplierInvoice));
                    break;
                case "CreditMemo":
                    documents.Add(Document(provenance, root, CanonicalSourceDocumentKind.CustomerCredit));
                    break;
                case "VendorCredit":
                    documents.Add(Document(provenance, root, CanonicalSourceDocumentKind.SupplierCredit));
                    break;
                case "SalesReceipt":
                    documents.Add(Document(provenance, root, CanonicalSourceDocumentKind.CashSale));
                    break;
                case "RefundReceipt":
                    documents.Add(Document(provenance, root, CanonicalSourceDocumentKind.Refund));
                    break;
                case "Payment":
                    settlements.Add(Settlement(provenance, root, CanonicalSettlementKind.CustomerReceipt));
                    break;
                case "BillPayment":
                    settlements.Add(Settlement(provenance, root, CanonicalSettlementKind.SupplierPayment));
                    break;
                case "Class":
                    tracking.Add(Tracking(provenance, root, "Class"));
                    break;
                case "Department":
                    tracking.Add(Tracking(provenance, root, "Department"));
                    break;
                // Tax codes and tax rates share one builder; Tax records which one it was through
                // provenance.SourceEntityType.
                case "TaxCode":
                case "TaxRate":
                    tax.Add(Tax(provenance, root));
                    break;
                case "Purchase":
                    bankTransactions.Add(BankTransaction(provenance, root, CanonicalBankTransactionKind.Purchase));
                    break;
                case "Deposit":
                    bankTransactions.Add(BankTransaction(provenance, root, CanonicalBankTransactionKind.Deposit));
                    break;
                case "Transfer":
                    bankTransactions.Add(BankTransaction(provenance, root, CanonicalBankTransactionKind.Transfer));
                    break;
                case "Report":
                    reports.Add(Report(provenance, root));
                    break;
                default:
                    // Types with no case above that are not transport-only are kept as unmapped
                    // evidence with their provenance.
                    if (!IntentionallyTransportOnly.Contains(item.EntityType))
                        unmapped.Add(new CanonicalUnmappedSourceEvidence(provenance,
                            "No canonical QBO workflow interpretation is registered for this source entity type."));
                    break;
            }
        }

        return new CanonicalSourceEvidenceProjection(contacts, accounts, items, documents, settlements,
            tracking, tax, bankTransactions, reports, unmapped);
    }

    /// <summary>
    /// The display name tries DisplayName, then CompanyName, then PrintOnCheckName, and finally the
    /// source id. A missing Active flag counts as active.
    /// </summary>
    private static CanonicalSourceContact Contact(CanonicalSourceProvenance provenance, JsonElement root,
        CanonicalContactRole role) => new(
        provenance,
        role,
        Text(root, "DisplayName") ?? Text(root, "CompanyName") ?? Text(root, "PrintOnCheckName") ?? provenance.SourceId,
        Text(root, "CompanyName"),
        Text(root, "GivenName"),
        Text(root, "FamilyName"),
        NestedText(root, "PrimaryEmailAddr", "Address"),
        NestedText(root, "PrimaryPhone", "FreeFormNumber"),
        Money(root, "Balance"),
        Bool(root, "Active", true));

    /// <summary>
    /// An account without Name is labelled by its source id. A missing CurrentBalance reads as 0.
    /// </summary>
    private static CanonicalSourceAccount Account(CanonicalSourceProvenance provenance, JsonElement root) => new(
        provenance,
        Text(root, "Name") ?? provenance.SourceId,
        Text(root, "AcctNum"),
        Text(root, "AccountType"),
        Text(root, "AccountSubType"),
        RefValue(root, "CurrencyRef"),
        Money(root, "CurrentBalance"),
        Bool(root, "Active", true));

    /// <summary>
    /// UnitPrice and PurchaseCost use NullableMoney, so an absent price stays null rather than 0.
    /// Description falls back to PurchaseDesc.
    /// </summary>
    private static CanonicalSourceItem Item(CanonicalSourceProvenance provenance, JsonElement root) => new(
        provenance,
        Text(root, "Name") ?? provenance.SourceId,
        Text(root, "Description") ?? Text(root, "PurchaseDesc"),
        Text(root, "Type"),
        RefValue(root, "IncomeAccountRef"),
        RefValue(root, "ExpenseAccountRef"),
        NullableMoney(root, "UnitPrice"),
        NullableMoney(root, "PurchaseCost"),
        Bool(root, "Active", true));

    private static CanonicalSourceDocument Document(CanonicalSourceProvenance provenance, JsonElement root,
        CanonicalSourceDocumentKind kind)
    {
        // Supplier invoices and credits point at the vendor. Every other kind, cash sales and
        // refunds included, points at the customer.
        var counterpartProperty = kind is CanonicalSourceDocumentKind.SupplierInvoice or CanonicalSourceDocumentKind.SupplierCredit
            ? "VendorRef" : "CustomerRef";
        var total = Money(root, "TotalAmt");
        // Tax comes from TxnTaxDetail.TotalTax, or 0 if that block is absent. The subtotal passed
        // below is total - tax, so TotalAmt 110 with TotalTax 10 gives subtotal 100, tax 10 and
        // total 110.
        var tax = root.TryGetProperty("TxnTaxDetail", out var detail) ? Money(detail, "TotalTax") : 0m;
        // Customer credits read RemainingCredit first and fall back to Balance. Other kinds read
        // Balance only, with 0 when it is missing.
        var balance = kind == CanonicalSourceDocumentKind.CustomerCredit ? Money(root, "RemainingCredit", "Balance") : Money(root, "Balance");
        // A missing or zero ExchangeRate becomes 1. The balance computed above also decides the
        // status when TxnStatus is absent.
        return new CanonicalSourceDocument(provenance, kind, Text(root, "DocNumber"),
            RefValue(root, counterpartProperty), RefName(root, counterpartProperty), Date(root, "TxnDate"),
            Date(root, "DueDate"), RefValue(root, "CurrencyRef"), Money(root, "ExchangeRate") is var exchange && exchange != 0 ? exchange : 1m,
            total - tax, tax, total, balance, DocumentStatus(root, kind, balance), Lines(root, provenance.SourceIdentity), Links(root));
    }

    /// <summary>
    /// The counterparty is CustomerRef for customer receipts and VendorRef otherwise. UnappliedAmt
    /// reads as 0 when absent.
    /// </summary>
    private static CanonicalSourceSettlement Settlement(CanonicalSourceProvenance provenance, JsonElement root,
        CanonicalSettlementKind kind) => new(provenance, kind,
        RefValue(root, kind == CanonicalSettlementKind.CustomerReceipt ? "CustomerRef" : "VendorRef"),
        Date(root, "TxnDate"), RefValue(root, "CurrencyRef"), Money(root, "TotalAmt"), Money(root, "UnappliedAmt"), Links(root));

    private static CanonicalSourceTrackingDimension Tracking(CanonicalSourceProvenance provenance, JsonElement root, string dimension) =>
        new(provenance, dimension, Text(root, "Name") ?? provenance.SourceId, RefValue(root, "ParentRef"), Bool(root, "Active", true));

    /// <summary>
    /// Rate references are gathered from anywhere in the JSON tree. Duplicates are removed by
    /// ordinal comparison, and the first-seen order is kept.
    /// </summary>
    private static CanonicalSourceTaxComponent Tax(CanonicalSourceProvenance provenance, JsonElement root)
    {
        var rateReferences = new List<string>();
        CollectTaxRateRefs(root, rateReferences);
        return new CanonicalSourceTaxComponent(provenance, Text(root, "Name") ?? provenance.SourceId,
            provenance.SourceEntityType, NullableMoney(root, "RateValue"), Bool(root, "Active", true),
            rateReferences.Distinct(StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// The amount takes TotalAmt, then Amount. The source account is AccountRef for purchases and
    /// FromAccountRef for transfers, and null for deposits. The destination is DepositToAccountRef
    /// for deposits and ToAccountRef for transfers, and null for purchases. The counterparty tries
    /// EntityRef, VendorRef, then CustomerRef, and the reference tries DocNumber, then PrivateNote.
    /// </summary>
    private static CanonicalSourceBankTransaction BankTransaction(CanonicalSourceProvenance provenance, JsonElement root,
        CanonicalBankTransactionKind kind) => new(provenance, kind, Date(root, "TxnDate"), Money(root, "TotalAmt", "Amount"),
        RefValue(root, "CurrencyRef"), kind == CanonicalBankTransactionKind.Purchase ? RefValue(root, "AccountRef")
        : kind == CanonicalBankTransactionKind.Transfer ? RefValue(root, "FromAccountRef") : null,
        kind == CanonicalBankTransactionKind.Deposit ? RefValue(root, "DepositToAccountRef")
        : kind == CanonicalBankTransactionKind.Transfer ? RefValue(root, "ToAccountRef") : null,
        RefValue(root, "EntityRef") ?? RefValue(root, "VendorRef") ?? RefValue(root, "CustomerRef"),
        Text(root, "DocNumber") ?? Text(root, "PrivateNote"), Lines(root, provenance.SourceIdentity));

    private static CanonicalSourceReportEvidence Report(CanonicalSourceProvenance provenance, JsonElement root)
    {
        // When Header is missing, the default JsonElement has kind Undefined. Text then returns
        // null for every header field instead of throwing.
        var header = root.TryGetProperty("Header", out var found) ? found : default;
        // Column titles fall back to ColType and then to an empty string, so each title stays at
        // the same position as the values in ReportValues.
        var columns = root.TryGetProperty("Columns", out var columnBlock) && columnBlock.TryGetProperty("Column", out var columnArray)
            && columnArray.ValueKind == JsonValueKind.Array
            ? columnArray.EnumerateArray().Select(column => Text(column, "ColTitle") ?? Text(column, "ColType") ?? string.Empty).ToArray()
            : Array.Empty<string>();
        var target = new List<CanonicalSourceReportRow>();
        if (root.TryGetProperty("Rows", out var rows) && rows.TryGetProperty("Row", out var rowArray))
        {
            CollectReportRows(rowArray, null, provenance.SourceIdentity, target);
        }
        return new CanonicalSourceReportEvidence(provenance,
            Text(header, "ReportName") ?? Text(header, "ReportType") ?? provenance.SourceId,
            Text(header, "ReportBasis"), ParseDate(Text(header, "StartPeriod")), ParseDate(Text(header, "EndPeriod")),
            Text(header, "Currency"), columns, target);
    }

    /// <summary>
    /// Walks report rows depth-first into one flat list. Each row's path joins its ancestors'
    /// header labels, for example "Income / Sales". For each row, its own ColData is added first,
    /// then its Summary, and then its nested rows, so a section's summary comes before that
    /// section's detail rows in the list.
    /// </summary>
    private static void CollectReportRows(JsonElement rowArray, string? parentPath, string reportIdentity,
        List<CanonicalSourceReportRow> target)
    {
        if (rowArray.ValueKind != JsonValueKind.Array) return;
        foreach (var row in rowArray.EnumerateArray())
        {
            var label = row.TryGetProperty("Header", out var header) ? FirstReportValue(header) : null;
            // A row with no label takes its parent's path unchanged. A top-level labelled row uses
            // the label alone.
            var path = string.IsNullOrWhiteSpace(label) ? parentPath : string.IsNullOrWhiteSpace(parentPath) ? label : parentPath + " / " + label;
            if (row.TryGetProperty("ColData", out var data))
            {
                // The row number is target.Count + 1 across the whole report, shared by detail
                // rows and summaries. Row ids therefore run row:1, summary:2, row:3 and so on, and
                // stay unique within one report identity.
                target.Add(new CanonicalSourceReportRow($"{reportIdentity}:row:{target.Count + 1}", path, false, ReportValues(data)));
            }
            if (row.TryGetProperty("Summary", out var summary) && summary.TryGetProperty("ColData", out var summaryData))
            {
                target.Add(new CanonicalSourceReportRow($"{reportIdentity}:summary:{target.Count + 1}", path, true, ReportValues(summaryData)));
            }
            if (row.TryGetProperty("Rows", out var nested) && nested.TryGetProperty("Row", out var nestedArray))
            {
                CollectReportRows(nestedArray, path, reportIdentity, target);
            }
        }
    }

    /// <summary>
    /// Uses the first non-blank ColData value of a section header as the section label. It returns
    /// null when ColData is not an array.
    /// </summary>
    private static string? FirstReportValue(JsonElement container)
    {
        if (!container.TryGetProperty("ColData", out var data) || data.ValueKind != JsonValueKind.Array) return null;
        return data.EnumerateArray().Select(item => Text(item, "value")).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// A cell without a string value becomes an empty string, so cells keep their column positions.
    /// </summary>
    private static IReadOnlyList<string> ReportValues(JsonElement data) => data.ValueKind != JsonValueKind.Array
        ? Array.Empty<string>() : data.EnumerateArray().Select(item => Text(item, "value") ?? string.Empty).ToArray();

    private static DateOnly? ParseDate(string? value) => DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
        ? date : null;

    /// <summary>
    /// Line ids are the document identity plus ":line:" plus the line's Id. If Id is not a JSON
    /// string, the 1-based position is used instead, giving ids such as qbo:Invoice:42:line:3.
    /// </summary>
    private static IReadOnlyList<CanonicalSourceDocumentLine> Lines(JsonElement root, string documentIdentity)
    {
        if (!root.TryGetProperty("Line", out var array) || array.ValueKind != JsonValueKind.Array) return Array.Empty<CanonicalSourceDocumentLine>();
        return array.EnumerateArray().Select((line, index) =>
        {
            var detail = LineDetail(line);
            var quantity = Money(detail, "Qty");
            // A missing or zero quantity counts as 1, so the unit price can always be derived.
            if (quantity == 0m) quantity = 1m;
            var amount = Money(line, "Amount");
            var unitPrice = Money(detail, "UnitPrice");
            // A missing unit price is derived from the amount. For example, Amount 50 with Qty 4
            // gives 12.5, and Amount 50 with no Qty gives 50.
            if (unitPrice == 0m && quantity != 0m) unitPrice = amount / quantity;
            return new CanonicalSourceDocumentLine(documentIdentity + ":line:" + (Text(line, "Id") ?? (index + 1).ToString(CultureInfo.InvariantCulture)),
                Text(line, "Description"), quantity, unitPrice, amount,
                RefValue(detail, "ItemRef"), RefValue(detail, "AccountRef"), RefValue(detail, "TaxCodeRef"),
                RefValue(detail, "ClassRef"), RefValue(detail, "DepartmentRef"));
        }).ToArray();
    }

    /// <summary>
    /// Returns the first of the known detail objects. When none is present it returns the line
    /// itself, so Qty and the reference lookups are then tried on the line.
    /// </summary>
    private static JsonElement LineDetail(JsonElement line)
    {
        foreach (var name in new[] { "SalesItemLineDetail", "ItemBasedExpenseLineDetail", "AccountBasedExpenseLineDetail", "DepositLineDetail" })
        {
            if (line.TryGetProperty(name, out var detail) && detail.ValueKind == JsonValueKind.Object) return detail;
        }
        return line;
    }

    /// <summary>
    /// Distinct uses CanonicalSourceLink's own equality to drop links that appear more than once in
    /// the tree.
    /// </summary>
    private static IReadOnlyList<CanonicalSourceLink> Links(JsonElement root)
    {
        var links = new List<CanonicalSourceLink>();
        CollectLinks(root, links);
        return links.Distinct().ToArray();
    }

    /// <summary>
    /// Searches the entire JSON tree, lines included, for LinkedTxn arrays. An entry without a
    /// TxnId is skipped, and a missing TxnType becomes "Unknown".
    /// </summary>
    private static void CollectLinks(JsonElement element, List<CanonicalSourceLink> links)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            if (element.TryGetProperty("LinkedTxn", out var linked) && linked.ValueKind == JsonValueKind.Array)
                foreach (var item in linked.EnumerateArray())
                {
                    var id = Text(item, "TxnId");
                    if (!string.IsNullOrWhiteSpace(id)) links.Add(new CanonicalSourceLink(Text(item, "TxnType") ?? "Unknown", id));
                }
            foreach (var property in element.EnumerateObject()) CollectLinks(property.Value, links);
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray()) CollectLinks(item, links);
        }
    }

    /// <summary>
    /// Matches any property whose name ends in TaxRateRef, ignoring case. It accepts either an
    /// object with a "value" field or a plain string, and keeps recursing into matched properties
    /// too.
    /// </summary>
    private static void CollectTaxRateRefs(JsonElement element, List<string> references)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (property.Name.EndsWith("TaxRateRef", StringComparison.OrdinalIgnoreCase))
                {
                    var value = property.Value.ValueKind == JsonValueKind.Object ? Text(property.Value, "value")
                        : property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(value)) references.Add(value);
                }
                CollectTaxRateRefs(property.Value, references);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray()) CollectTaxRateRefs(item, references);
        }
    }

    /// <summary>
    /// The source identity has the form "qbo:&lt;EntityType&gt;:&lt;EntityId&gt;", for example
    /// qbo:Invoice:42. Line and report-row ids are built from this identity.
    /// </summary>
    private static CanonicalSourceProvenance Provenance(QboAccountingStateObject item) => new(
        "qbo", "GardeVo/QBO", item.EntityType, item.EntityId, "qbo:" + item.EntityType + ":" + item.EntityId,
        item.PayloadHash, item.CapturedAtUtc, item.SourceUpdatedAtUtc);

    /// <summary>
    /// A TxnStatus from the source always wins. Otherwise credits are Applied at zero balance and
    /// Open above it, cash sales and refunds are Completed, and every other kind is Paid at zero
    /// balance and Open above it.
    /// </summary>
    private static string DocumentStatus(JsonElement root, CanonicalSourceDocumentKind kind, decimal balance)
    {
        var raw = Text(root, "TxnStatus");
        return raw ?? kind switch
        {
            CanonicalSourceDocumentKind.CustomerCredit or CanonicalSourceDocumentKind.SupplierCredit => balance == 0m ? "Applied" : "Open",
            CanonicalSourceDocumentKind.CashSale or CanonicalSourceDocumentKind.Refund => "Completed",
            _ => balance == 0m ? "Paid" : "Open",
        };
    }

    /// <summary>
    /// Only JSON string values count as text; numbers, booleans and nulls give null. Checking for
    /// an object first keeps this safe to call on undefined or default elements.
    /// </summary>
    private static string? Text(JsonElement root, string name) => root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static string? NestedText(JsonElement root, string container, string name) => root.TryGetProperty(container, out var child) ? Text(child, name) : null;

    /// <summary>
    /// Accepts a reference object's "value" field or a bare string property.
    /// </summary>
    private static string? RefValue(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value)) return null;
        return Text(value, "value") ?? (value.ValueKind == JsonValueKind.String ? value.GetString() : null);
    }

    private static string? RefName(JsonElement root, string name) => root.TryGetProperty(name, out var value) ? Text(value, "name") : null;

    /// <summary>
    /// Missing or unparsable amounts read as 0. Use NullableMoney when absent must differ from
    /// zero.
    /// </summary>
    private static decimal Money(JsonElement root, params string[] names) => NullableMoney(root, names) is var value && value.HasValue ? value.Value : 0m;

    /// <summary>
    /// Tries each name in order and returns the first that parses. A name that is present but
    /// unparsable does not stop the search, so the next name is tried.
    /// </summary>
    private static decimal? NullableMoney(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var value))
            {
                if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var parsed)) return parsed;
                // Numeric strings are parsed with the invariant culture and NumberStyles.Number,
                // so "1,234.50" reads as 1234.50.
                if (value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed)) return parsed;
            }
        }
        return null;
    }

    /// <summary>
    /// Only real JSON true or false values are read. Strings such as "true" and missing properties
    /// both yield the fallback.
    /// </summary>
    private static bool Bool(JsonElement root, string name, bool fallback) => root.TryGetProperty(name, out var value)
        && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : fallback;

    /// <summary>
    /// Accepts only string dates parsed with the invariant culture. Anything that does not parse
    /// becomes null.
    /// </summary>
    private static DateOnly? Date(JsonElement root, string name) => DateOnly.TryParse(Text(root, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
        ? value : null;
}
