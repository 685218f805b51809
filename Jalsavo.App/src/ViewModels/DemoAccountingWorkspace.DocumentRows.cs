/*
 * Turns a parsed import result into grid rows for the workspace's document screens: purchase
 * orders, recurring invoice and bill templates, credit notes, payments, generic snapshot sections
 * and report cards. Some rows come from typed records (credit notes, payments), others from each
 * snapshot's raw XML, read through tag-name candidate lists. Every builder filters, sorts, maps
 * each item to a WorkItemRowViewModel and ends in the same way: an empty result becomes a single
 * placeholder row from EmptyRows. Credit notes round-trip, because CreditNoteFor rebuilds the same
 * reference string that BuildCreditNoteRows shows so a selected row can be resolved back to its
 * record. The remaining helpers decode type codes, schedule tokens and ID fallbacks for these
 * builders.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Xml.Linq;
using Jalsavo.Application.Operations;
using Jalsavo.Import.GardeVo;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    private static ObservableCollection<WorkItemRowViewModel> BuildPurchaseOrderRows(GardeVoImportResult result, IReadOnlyDictionary<Guid, string> contactsById)
    {
        // Newest first: Date is parsed with the invariant culture, and a missing or unparseable
        // date becomes DateTime.MinValue, so those orders sink to the bottom. Ties fall back to
        // GardeVoId to keep the order stable between loads.
        var rows = result.SourceSnapshots
            .Where(snapshot => string.Equals(snapshot.SectionName, "PurchaseOrders", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(snapshot => DateTime.TryParse(XmlText(snapshot.RawXml, "Date", string.Empty), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) ? date : DateTime.MinValue)
            .ThenBy(snapshot => snapshot.GardeVoId)
            .Select(snapshot =>
            {
                var raw = snapshot.RawXml;
                // A ContactId that is missing or not a GUID gives no ID here; ContactName then
                // decides what the contact column shows.
                var contactId = TryParseGuid(XmlText(raw, "ContactId", string.Empty));
                // The order number is preferred over the free-text reference, and the snapshot's
                // SourceKey is the last resort, so the reference column is never left without a
                // value.
                var reference = FirstXmlText(raw, ["PurchaseOrderNumber", "Reference"], snapshot.SourceKey);
                var status = FirstXmlText(raw, ["Status"], "Imported");
                var issueDate = FormatRawDate(FirstXmlText(raw, ["Date"], string.Empty));
                var deliveryDate = FormatRawDate(FirstXmlText(raw, ["DeliveryDate", "ExpectedArrivalDate"], string.Empty));
                // A count of zero covers both an order with no line items and raw XML that would
                // not parse, because CountXmlDescendants returns 0 for both.
                var lineCount = CountXmlDescendants(raw, "PurchaseOrderLineItem");
                return new WorkItemRowViewModel(
                    DocumentReference("PO", reference, snapshot.GardeVoId),
                    ContactName(contactId, contactsById),
                    "Purchase order",
                    FormatRawMoney(FirstXmlText(raw, ["Total"], "-")),
                    DisplayStatus(status),
                    StatusTone(status),
                    "Imported",
                    "None",
                    issueDate,
                    deliveryDate,
                    FormatRawMoney(FirstXmlText(raw, ["SubTotal"], "-")),
                    FormatRawMoney(FirstXmlText(raw, ["TotalTax"], "-")),
                    lineCount == 0 ? "No source lines" : $"{lineCount:N0} line(s)",
                    snapshot.XeroId.HasValue ? "Mapped source ID" : "NotMapped",
                    "Read-only",
                    0,
                    string.Empty,
                    string.Empty,
                    string.Empty);
            })
            .ToArray();

        // Callers always get at least one row: an empty section shows one "PO" placeholder row
        // carrying the message instead of an empty grid.
        return (rows.Length == 0) ? EmptyRows("PO", "No purchase orders were present in this source snapshot.") : new ObservableCollection<WorkItemRowViewModel>(rows);
    }

    /// <summary>
    /// The sales flag picks one of the two halves of the RepeatingInvoices section: true keeps Type
    /// ACCREC (recurring invoices), false keeps ACCPAY (recurring bills).
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildRepeatingInvoiceRows(GardeVoImportResult result, IReadOnlyDictionary<Guid, string> contactsById, bool sales)
    {
        // The account-code lookup is built once per call and shared by every template, not rebuilt
        // for each snapshot.
        var accountsByCode = BuildAccountNameByCodeMap(result);
        var rows = result.SourceSnapshots
            .Where(snapshot => string.Equals(snapshot.SectionName, "RepeatingInvoices", StringComparison.OrdinalIgnoreCase))
            .Where(snapshot => sales ? IsSalesRepeatingInvoice(snapshot.RawXml) : IsPurchaseRepeatingInvoice(snapshot.RawXml))
            .OrderBy(snapshot => DateTime.TryParse(FirstXmlText(snapshot.RawXml, ["NextScheduledDate", "StartDate"], string.Empty), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var date) ? date : DateTime.MaxValue)
            .ThenBy(snapshot => snapshot.GardeVoId)
            .Select(snapshot =>
            {
                // ToRepeatingTemplateSourceDocument does all the XML reading, and the row only
                // copies its display strings, so both views show the same formatting.
                var template = ToRepeatingTemplateSourceDocument(snapshot, contactsById, accountsByCode, sales);
                // The mapping column tests the template's sentinel text "No Xero ID" rather than a
                // nullable ID. The last used column takes the template's reference, or its
                // TemplateId when the reference is the placeholder "-".
                return new WorkItemRowViewModel(
                    template.Reference,
                    template.ContactName,
                    sales ? "Recurring invoice template" : "Recurring bill template",
                    template.Total,
                    template.SourceStatus,
                    StatusTone(template.SourceStatus),
                    "Imported",
                    "None",
                    template.NextScheduledDate,
                    template.Frequency,
                    template.SubTotal,
                    template.TotalTax,
                    template.LineCountText,
                    template.XeroId == "No Xero ID" ? "NotMapped" : "Mapped source ID",
                    "Projection",
                    0,
                    template.ReferenceValue == "-" ? template.TemplateId : template.ReferenceValue,
                    string.Empty,
                    string.Empty);
            })
            .ToArray();

        // The prefix only labels the placeholder row built when no template matches.
        var prefix = sales ? "REPINV" : "REPBILL";
        var emptyMessage = sales ? "No recurring invoices were present in this source snapshot." : "No recurring bills were present in this source snapshot.";
        return (rows.Length == 0) ? EmptyRows(prefix, emptyMessage) : new ObservableCollection<WorkItemRowViewModel>(rows);
    }

    /// <summary>
    /// This is an exact, case-insensitive match on Type, unlike the Contains tests used for credit
    /// notes and payments. A snapshot whose Type is neither ACCREC nor ACCPAY appears in neither
    /// list.
    /// </summary>
    private static bool IsSalesRepeatingInvoice(string rawXml) => string.Equals(XmlText(rawXml, "Type", string.Empty), "ACCREC", StringComparison.OrdinalIgnoreCase);
    private static bool IsPurchaseRepeatingInvoice(string rawXml) => string.Equals(XmlText(rawXml, "Type", string.Empty), "ACCPAY", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a sentence from the raw schedule fields. For example, Period "2", Unit "WEEKLY",
    /// DueDate "20" and DueDateType "OFFOLLOWINGMONTH" gives "Every 2 weekly; due 20 of following
    /// month".
    /// </summary>
    private static string RepeatingScheduleDisplay(string rawXml)
    {
        var period = XmlText(rawXml, "Period", string.Empty);
        var unit = XmlText(rawXml, "Unit", string.Empty);
        var dueDay = XmlText(rawXml, "DueDate", string.Empty);
        var dueType = XmlText(rawXml, "DueDateType", string.Empty);
        // The schedule is reported as unavailable only when both Period and Unit are blank. If
        // Unit alone is present, SafeText supplies "1" as the period.
        var schedule = string.IsNullOrWhiteSpace(period) && string.IsNullOrWhiteSpace(unit)
            ? "Schedule unavailable"
            : $"Every {SafeText(period, "1")} {ScheduleToken(unit)}";

        // Without a due day, the due type alone is not appended here; RepeatingDueRuleDisplay does
        // show it on its own.
        if (string.IsNullOrWhiteSpace(dueDay))
        {
            return schedule;
        }

        // Trim removes the trailing space left when DueDateType is blank, since ScheduleToken then
        // returns an empty string. The due clause is appended even after "Schedule unavailable".
        return $"{schedule}; due {dueDay} {ScheduleToken(dueType)}".Trim();
    }

    private static string RepeatingDueRuleDisplay(string rawXml)
    {
        var dueDay = XmlText(rawXml, "DueDate", string.Empty);
        var dueType = XmlText(rawXml, "DueDateType", string.Empty);
        // Only when both fields are blank is the rule reported as absent. A due type with no day,
        // such as "OFCURRENTMONTH", still yields "of current month".
        if (string.IsNullOrWhiteSpace(dueDay) && string.IsNullOrWhiteSpace(dueType))
        {
            return "No due-date rule in source";
        }

        return string.IsNullOrWhiteSpace(dueDay)
            ? ScheduleToken(dueType)
            : $"{dueDay} {ScheduleToken(dueType)}".Trim();
    }

    /// <summary>
    /// The input is upper-cased before matching, so the known tokens match in any letter case. An
    /// unknown token is shown with underscores turned into spaces and lower-cased, so
    /// "END_OF_MONTH" becomes "end of month".
    /// </summary>
    private static string ScheduleToken(string value) => value.ToUpperInvariant() switch
    {
        "OFCURRENTMONTH" => "of current month",
        "OFFOLLOWINGMONTH" => "of following month",
        "DAYSAFTERBILLDATE" => "days after bill date",
        "DAYSAFTERINVOICEDATE" => "days after invoice date",
        "" => string.Empty,
        _ => value.Replace("_", " ", StringComparison.Ordinal).ToLowerInvariant()
    };

    /// <summary>
    /// Blank or whitespace gives "Not captured"; "true" and "false" in any case give "Yes" and
    /// "No"; any other text goes through DisplayStatus like a status code.
    /// </summary>
    private static string DisplayBool(string value) => value switch
    {
        var item when string.IsNullOrWhiteSpace(item) => "Not captured",
        var item when item.Equals("true", StringComparison.OrdinalIgnoreCase) => "Yes",
        var item when item.Equals("false", StringComparison.OrdinalIgnoreCase) => "No",
        _ => DisplayStatus(value)
    };

    /// <summary>
    /// Counts elements with this name anywhere below the root. A plain string name has no XML
    /// namespace, so it matches only un-namespaced elements.
    /// </summary>
    private static int CountXmlDescendants(string rawXml, string elementName)
    {
        try
        {
            return XElement.Parse(rawXml).Descendants(elementName).Count();
        }
        catch (System.Xml.XmlException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The lines of the imported credit note that a credit note row names.
    /// </summary>
    public static IReadOnlyList<InvoiceSourceLineViewModel> BuildCreditNoteSourceLines(GardeVoImportResult result, string reference) =>
        CreditNoteFor(result, reference) is { } note
            ? BuildXmlSourceLineViewModels(note.RawXml ?? string.Empty, "CreditNoteLineItem", note.CurrencyCode ?? "AUD", BuildAccountNameByCodeMap(result), "Source credit note line")
            : [];

    /// <summary>
    /// The details of the imported credit note that a credit note row names, each labelled by what it is.
    /// </summary>
    public static (string Label, string? Value)[] BuildCreditNoteSourceDetails(GardeVoImportResult result, string reference)
    {
        // An unknown reference gives an empty detail list rather than null.
        if (CreditNoteFor(result, reference) is not { } note)
        {
            return [];
        }

        // AUD is only the fallback for formatting the money values; the "Currency Code" entry
        // still shows the record's own value, which may be null.
        var currency = note.CurrencyCode ?? "AUD";
        // The contact map is built again on each call, and the date uses a fixed dd/MM/yyyy
        // pattern with the invariant culture, matching the date column of the credit note rows.
        return
        [
            ("Credit Note Number", note.Number), ("Contact Name", ContactName(note.ContactId, BuildContactNameMap(result))),
            ("Date", note.Date?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)), ("Status", DisplayStatus(note.Status)),
            ("Currency Code", note.CurrencyCode), ("Sub Total", Money(note.SubTotal, currency)), ("Total Tax", Money(note.TotalTax, currency)),
            ("Total", Money(note.Total, currency)), ("Remaining Credit", Money(note.RemainingCredit, currency))
        ];
    }

    /// <summary>
    /// Rebuilds each note's reference with the same prefix rule as BuildCreditNoteRows (CR for
    /// ACCREC, SC otherwise) and returns the first exact match. A change to the prefixes or to
    /// DocumentReference in one place must be made in the other, or selected rows stop resolving.
    /// </summary>
    private static GardeVoCreditNoteRecord? CreditNoteFor(GardeVoImportResult result, string reference) =>
        result.CreditNotes.FirstOrDefault(note => DocumentReference(IsSalesCredit(note.Type) ? "CR" : "SC", note.Number, note.GardeVoId) == reference);

    private static ObservableCollection<WorkItemRowViewModel> BuildCreditNoteRows(GardeVoImportResult result, IReadOnlyDictionary<Guid, string> contactsById, bool sales)
    {
        // Newest first, with undated notes last through DateTime.MinValue; notes on the same date
        // are ordered by Number.
        var rows = result.CreditNotes
            .Where(note => sales ? IsSalesCredit(note.Type) : IsPurchaseCredit(note.Type))
            .OrderByDescending(note => note.Date ?? DateTime.MinValue)
            .ThenBy(note => note.Number)
            .Select(note =>
            {
                var total = note.Total ?? 0m;
                var remaining = note.RemainingCredit ?? 0m;
                // Used credit is derived as total minus remaining, floored at zero; missing values
                // count as 0. For example, Total 100 and RemainingCredit 30 give 70 used, while
                // RemainingCredit 120 gives 0, not -20.
                var used = Math.Max(total - remaining, 0m);
                // The first money column formats the record's nullable Total directly, while the
                // used and remaining columns use the zero-filled values computed above.
                return new WorkItemRowViewModel(
                    DocumentReference(sales ? "CR" : "SC", note.Number, note.GardeVoId),
                    ContactName(note.ContactId, contactsById),
                    sales ? "Customer credit note" : "Supplier credit note",
                    Money(note.Total, note.CurrencyCode),
                    DisplayStatus(note.Status),
                    StatusTone(note.Status),
                    DisplayStatus(note.Status),
                    "None",
                    note.Date?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "No date",
                    "Read-only",
                    Money(used, note.CurrencyCode),
                    Money(remaining, note.CurrencyCode),
                    $"{note.Lines.Count:N0} line(s)",
                    "NotMapped",
                    sales ? "Read-only" : "Read-only + Planned",
                    0,
                    string.Empty,
                    string.Empty,
                    string.Empty);
            })
            .ToArray();

        var emptyMessage = sales ? "No customer credit notes were present in this source snapshot." : "No supplier credits were present in this source snapshot.";
        return (rows.Length == 0) ? EmptyRows(sales ? "CREDITS" : "SUPPLIER-CREDITS", emptyMessage) : new ObservableCollection<WorkItemRowViewModel>(rows);
    }

    private static ObservableCollection<WorkItemRowViewModel> BuildPaymentRows(GardeVoImportResult result, IReadOnlyDictionary<Guid, string> contactsById, IReadOnlyDictionary<Guid, GardeVoInvoiceRecord> invoicesById, IReadOnlyDictionary<Guid, string> accountsById, bool received)
    {
        // The type test is Contains, not equality, so any PaymentType containing ACCREC counts as
        // received and any containing ACCPAY as outgoing. Rows are ordered newest first, undated
        // last, then by GardeVoId.
        var rows = result.Payments
            .Where(payment => received ? IsReceivedPayment(payment.PaymentType) : IsOutgoingPayment(payment.PaymentType))
            .OrderByDescending(payment => payment.Date ?? DateTime.MinValue)
            .ThenBy(payment => payment.GardeVoId)
            .Select(payment =>
            {
                // An unallocated payment is looked up under Guid.Empty. When no invoice is found,
                // invoice stays null, and the contact, document and amount-due columns fall back
                // to their placeholder text.
                invoicesById.TryGetValue(payment.InvoiceId ?? Guid.Empty, out var invoice);
                var contact = invoice?.ContactId is Guid invoiceContactId ? ContactName(invoiceContactId, contactsById) : "Unallocated contact";
                var document = invoice is null ? "No invoice allocation" : DocumentReference(received ? "INV" : "BILL", invoice.Number, invoice.GardeVoId);
                // "No bank account" means the payment has no AccountId, while "Unknown bank
                // account" means it has one that accountsById does not contain.
                var bank = payment.AccountId is Guid accountId ? accountsById.GetValueOrDefault(accountId, "Unknown bank account") : "No bank account";
                var reference = DocumentReference(received ? "PAYIN" : "PAYOUT", payment.Reference, payment.GardeVoId);
                // The allocation status, tone and action columns follow payment.InvoiceId alone,
                // whereas the contact and document columns depend on the invoice being found. The
                // payment amount is always formatted as AUD, while the amount due uses the
                // invoice's own currency.
                return new WorkItemRowViewModel(
                    reference,
                    contact,
                    document,
                    Money(payment.Amount, "AUD"),
                    payment.InvoiceId is null ? "Unallocated" : "Allocated",
                    payment.InvoiceId is null ? "warning" : "success",
                    DisplayStatus(payment.Status),
                    "None",
                    bank,
                    received ? "Received" : "Paid",
                    Money(payment.Amount, "AUD"),
                    invoice is null ? "-" : Money(invoice.AmountDue, invoice.CurrencyCode),
                    payment.InvoiceId is null ? "Review" : "Allocated",
                    payment.XeroId is null ? "NotMapped" : "Mapped source ID",
                    "Projection",
                    0,
                    string.Empty,
                    string.Empty,
                    payment.Date?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "No date");
            })
            .ToArray();

        var emptyMessage = received ? "No received payments were present in this source snapshot." : "No outgoing payments were present in this source snapshot.";
        return (rows.Length == 0) ? EmptyRows(received ? "PAYMENTS-RECEIVED" : "PAYMENTS-MADE", emptyMessage) : new ObservableCollection<WorkItemRowViewModel>(rows);
    }

    /// <summary>
    /// Single-section shortcut that wraps the name in a one-item list for the general overload.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildSnapshotRows(GardeVoImportResult result, string sectionName, string prefix, string rowType, string emptyMessage, string capabilityState) =>
        BuildSnapshotRows(result, [sectionName], prefix, rowType, emptyMessage, capabilityState);

    /// <summary>
    /// Generic builder for sections without a dedicated layout. Section names match
    /// case-insensitively, and rows keep the snapshots' source order because no sort is applied.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildSnapshotRows(GardeVoImportResult result, IReadOnlyCollection<string> sectionNames, string prefix, string rowType, string emptyMessage, string capabilityState)
    {
        var rows = result.SourceSnapshots
            .Where(snapshot => sectionNames.Any(sectionName => string.Equals(snapshot.SectionName, sectionName, StringComparison.OrdinalIgnoreCase)))
            .Select(snapshot =>
            {
                var raw = snapshot.RawXml;
                // Candidate element names are tried in this order, so an asset, project or
                // employee number wins over a generic Name or Id. When none is present, the
                // fallback is the prefix plus GardeVoId in invariant culture, or the SourceKey if
                // GardeVoId is null.
                var reference = FirstXmlText(raw, ["AssetNumber", "ProjectNumber", "EmployeeNumber", "PayrollNumber", "Reference", "PurchaseOrderNumber", "QuoteNumber", "Name", "AssetName", "FirstName", "LastName", "EmployeeID", "PayRunID", "PayslipID", "TimesheetID", "TaskId", "TimeEntryId", "ProjectId", "AssetId", "Id"], prefix + "-" + (snapshot.GardeVoId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? snapshot.SourceKey));
                // The first status-like element found becomes both the display status and the
                // tone, and "Imported" is used when none is present.
                var status = FirstXmlText(raw, ["Status", "AssetStatus", "PayRunStatus", "TimesheetStatus", "EmploymentStatus", "ChargeType"], "Imported");
                // Durations, hours and rates are in this list as well, so non-currency values also
                // pass through FormatRawMoney.
                var amount = FirstXmlText(raw, ["PurchaseAmount", "TotalTaskAmount", "TaskAmountToBeInvoiced", "ProjectAmountInvoiced", "TotalInvoiced", "TotalPay", "NetPay", "GrossEarnings", "TotalEarnings", "Rate", "Duration", "Hours", "Total", "Amount", "SubTotal"], "-");
                // The date is shown as the raw element text, not reformatted, so its format varies
                // with the source element.
                var date = FirstXmlText(raw, ["Date", "DateUtc", "PurchaseDate", "PaymentDate", "StartDate", "EndDate", "DeadlineUtc", "CapturedDateUtc", "UpdatedDateUTC", "LastEdited", "NextScheduledDate", "DeliveryDate"], "No date");
                var contactId = TryParseGuid(XmlText(raw, "ContactId", string.Empty));
                var displayName = FirstXmlText(raw, ["ContactName", "AssetName", "Name", "DisplayName", "FirstName", "LastName", "Description"], rowType);
                // A parsed ContactId is resolved through the contact map, which is keyed by
                // XeroId, unless UsesMasterDataIdentityName says the snapshot names itself. Note
                // that the map is rebuilt for every such snapshot.
                var displayContact = contactId is not null && !UsesMasterDataIdentityName(raw)
                    ? ContactName(contactId.Value, BuildContactNameMap(result))
                    : displayName;
                return new WorkItemRowViewModel(
                    DocumentReference(prefix, reference, snapshot.GardeVoId),
                    displayContact,
                    rowType,
                    FormatRawMoney(amount),
                    DisplayStatus(status),
                    StatusTone(status),
                    "Imported",
                    "None",
                    date,
                    "Source evidence",
                    "-",
                    "-",
                    "Read-only",
                    snapshot.XeroId.HasValue ? "Mapped source ID" : "NotMapped",
                    capabilityState,
                    0,
                    string.Empty,
                    string.Empty,
                    string.Empty);
            })
            .ToArray();

        // The caller's capability state is carried onto the placeholder row, so an empty section
        // keeps its capability label.
        return (rows.Length == 0) ? EmptyRows(prefix, emptyMessage, capabilityState) : new ObservableCollection<WorkItemRowViewModel>(rows);
    }

    /// <summary>
    /// The map is keyed by XeroId, not GardeVoId, because ContactId in the raw XML is compared
    /// against source IDs. Contacts without a XeroId are dropped. When several contacts share one
    /// XeroId, the first in import order wins instead of the duplicate key throwing.
    /// </summary>
    private static IReadOnlyDictionary<Guid, string> BuildContactNameMap(GardeVoImportResult result) => result.Contacts
        .Where(contact => contact.XeroId is not null)
        .GroupBy(contact => contact.XeroId!.Value)
        .ToDictionary(group => group.Key, group => SafeText(group.First().Name, "Unknown contact"));

    /// <summary>
    /// Any CapabilityState other than "Available" or "Unsupported" (case-insensitive) is shown as
    /// planned. For example, "unsupported" gives status "Unavailable", tone "danger" and capability
    /// "Unsupported", while "Beta" gives "Planned" and "warning".
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildReportCardRows(params (string Reference, string Name, string Category, string Period, string CapabilityState, string ValidationNote)[] reports) =>
        new(reports.Select(report =>
        {
            var isAvailable = string.Equals(report.CapabilityState, "Available", StringComparison.OrdinalIgnoreCase);
            var isUnsupported = string.Equals(report.CapabilityState, "Unsupported", StringComparison.OrdinalIgnoreCase);
            var status = isAvailable ? "Available" : isUnsupported ? "Unavailable" : "Planned";
            var tone = isAvailable ? "success" : isUnsupported ? "danger" : "warning";
            var nextCapability = isAvailable ? "Available" : isUnsupported ? "Unsupported" : "Planned";
            return new WorkItemRowViewModel(
                report.Reference,
                report.Name,
                report.Category,
                report.Period,
                status,
                tone,
                "Report registry",
                "Legacy projection disabled",
                "Not applicable",
                "Report",
                "-",
                "-",
                isAvailable ? "Harness route" : "Harness pending",
                "NotMapped",
                nextCapability,
                0,
                string.Empty,
                report.ValidationNote,
                string.Empty);
        }));

    /// <summary>
    /// Produces a single-row collection whose contact column carries the explanation message. This
    /// is why the builders above never return an empty collection.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> EmptyRows(string reference, string message, string capabilityState = "Planned") =>
        new()
        {
            new WorkItemRowViewModel(
                reference,
                message,
                "Empty import surface",
                "No imported rows",
                "Empty",
                "warning",
                "Absent",
                "None",
                "Not applicable",
                "None",
                "-",
                "-",
                "Empty",
                "NotMapped",
                capabilityState,
                0,
                string.Empty,
                string.Empty,
                string.Empty)
        };

    /// <summary>
    /// These are substring tests, case-insensitive, and a null type is false. Credit notes and
    /// payments share the same ACCREC/ACCPAY rule.
    /// </summary>
    private static bool IsSalesCredit(string? type) => type?.Contains("ACCREC", StringComparison.OrdinalIgnoreCase) == true;
    private static bool IsPurchaseCredit(string? type) => type?.Contains("ACCPAY", StringComparison.OrdinalIgnoreCase) == true;
    private static bool IsReceivedPayment(string? type) => type?.Contains("ACCREC", StringComparison.OrdinalIgnoreCase) == true;
    private static bool IsOutgoingPayment(string? type) => type?.Contains("ACCPAY", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Candidate tag names are listed in priority order, with the generic Id as the last fallback,
    /// for XML that describes the project, task or time entry itself.
    /// </summary>
    private static string ProjectIdFromXml(string rawXml) => FirstXmlText(rawXml, ["ProjectId", "ProjectID", "XeroProjectId", "XeroProjectID", "ProjectGuid", "Id"], string.Empty);
    private static string TaskIdFromXml(string rawXml) => FirstXmlText(rawXml, ["TaskId", "TaskID", "ProjectTaskId", "ProjectTaskID", "TaskGuid", "Id"], string.Empty);
    /// <summary>
    /// The invoice variants leave out the generic Id, so an invoice's own Id element is never read
    /// as a project or task ID; they return an empty string when nothing is found.
    /// </summary>
    private static string ProjectIdFromInvoiceXml(string rawXml) => FirstXmlText(rawXml, ["ProjectId", "ProjectID", "XeroProjectId", "XeroProjectID", "ProjectGuid"], string.Empty);
    private static string TaskIdFromInvoiceXml(string rawXml) => FirstXmlText(rawXml, ["TaskId", "TaskID", "ProjectTaskId", "ProjectTaskID", "TaskGuid"], string.Empty);
    private static string TimeEntryIdFromXml(string rawXml) => FirstXmlText(rawXml, ["TimeEntryId", "TimeEntryID", "ProjectTimeEntryId", "ProjectTimeEntryID", "Id"], string.Empty);

    /// <summary>
    /// A non-blank projectId is used as the reference; otherwise Reference, Name, Id and then the
    /// SourceKey are tried. The fallback is computed even when projectId is present.
    /// </summary>
    private static string ProjectReference(SourceSnapshotRecord snapshot, string projectId) => DocumentReference("PROJ", SafeText(projectId, FirstXmlText(snapshot.RawXml, ["Reference", "Name", "Id"], snapshot.SourceKey)), snapshot.GardeVoId);
    private static string QuoteReference(SourceSnapshotRecord snapshot)
    {
        // The XeroId element inside the raw XML is one of the candidates, tried before the generic
        // Id and the SourceKey.
        var number = FirstXmlText(snapshot.RawXml, ["QuoteNumber", "Reference", "XeroId", "Id"], snapshot.SourceKey);
        return DocumentReference("QUOTE", number, snapshot.GardeVoId);
    }
}
