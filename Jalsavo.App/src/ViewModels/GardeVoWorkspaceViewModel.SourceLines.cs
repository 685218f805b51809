/*
 * Builds read-only view models for project tasks, project time entries and invoice-style documents
 * from a GardeVo import result. Tasks and time entries come from raw XML source snapshots that are
 * selected by section name. Their fields are read from the XML using lists of candidate element
 * names, and records are linked by project and task id through case-insensitive lookups. The
 * time-entry builder calls the task builder, and both call the project builder, so every call
 * rebuilds that whole chain. Invoices are built from typed invoice records, joined with contact
 * names, account names and authorised payment totals.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Jalsavo.Import.GardeVo;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    public static Dictionary<string, ProjectTaskSourceDocumentViewModel> BuildProjectTaskSourceDocuments(GardeVoImportResult result)
    {
        // Projects are keyed by their ProjectId, ignoring case. When several projects share an id,
        // only the first one is used for linking.
        var projectsById = BuildProjectSourceDocuments(result)
            .Values
            .GroupBy(project => project.ProjectId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Time entries are grouped by the task id found in their XML. Entries with a blank task id
        // are dropped here, so they never count toward any task's actual minutes.
        var timeEntriesByTaskId = result.SourceSnapshots
            .Where(snapshot => string.Equals(snapshot.SectionName, "ProjectTimeEntries", StringComparison.OrdinalIgnoreCase))
            .Select(snapshot => new { TaskId = TaskIdFromXml(snapshot.RawXml), Snapshot = snapshot })
            .Where(pair => !string.IsNullOrWhiteSpace(pair.TaskId))
            .GroupBy(pair => pair.TaskId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Select(pair => pair.Snapshot).ToArray(), StringComparer.OrdinalIgnoreCase);

        // Each ProjectTasks snapshot becomes one task view model. Tasks whose references differ
        // only by case collapse to the first one in snapshot order.
        return result.SourceSnapshots
            .Where(snapshot => string.Equals(snapshot.SectionName, "ProjectTasks", StringComparison.OrdinalIgnoreCase))
            .Select(snapshot =>
            {
                var raw = snapshot.RawXml;
                var projectId = ProjectIdFromXml(raw);
                var taskId = TaskIdFromXml(raw);
                // A blank project id skips the lookup. The null project then falls back to an
                // empty reference and "Project link unavailable".
                var project = string.IsNullOrWhiteSpace(projectId) ? null : projectsById.GetValueOrDefault(projectId);
                // A task with no id, or one with no grouped entries, gets an empty array, so its
                // actual minutes sum to zero.
                var timeEntries = string.IsNullOrWhiteSpace(taskId)
                    ? Array.Empty<SourceSnapshotRecord>()
                    : timeEntriesByTaskId.GetValueOrDefault(taskId) ?? Array.Empty<SourceSnapshotRecord>();
                // The candidate element names are passed in this order. Estimated minutes come
                // only from the task XML, while actual minutes come from the linked time entries.
                var estimatedMinutes = FirstDecimal(raw, ["EstimatedMinutes", "EstimateMinutes", "EstimatedDuration", "PlannedMinutes"]);
                // Actual minutes are the total of DurationMinutes over every linked entry. For
                // example, entries of 30 and 45 minutes give 75.
                var actualMinutes = timeEntries.Sum(entry => DurationMinutes(entry.RawXml));
                var amount = FirstDecimal(raw, ["TaskAmountToBeInvoiced", "TotalTaskAmount", "AmountToBeInvoiced", "Rate", "Amount"]);
                // The same charge-type text drives both the displayed status and the billable
                // state below.
                var chargeType = FirstXmlText(raw, ["ChargeType", "BillingType", "TaskType"], "Charge type unavailable");

                // When taskId is blank, the generated reference is also used as the TaskId. Time
                // entries are later matched against that value.
                return new ProjectTaskSourceDocumentViewModel(
                    ProjectTaskReference(snapshot, taskId),
                    snapshot.SourceKey,
                    snapshot.XeroId,
                    snapshot.GardeVoId,
                    SafeText(projectId, string.Empty),
                    SafeText(taskId, ProjectTaskReference(snapshot, taskId)),
                    project?.Reference ?? string.Empty,
                    project?.Name ?? "Project link unavailable",
                    FirstXmlText(raw, ["Name", "TaskName", "Description"], "Unnamed project task"),
                    DisplayStatus(chargeType),
                    MinutesDisplay(estimatedMinutes),
                    MinutesDisplay(actualMinutes),
                    BillableState(raw, chargeType),
                    MoneyOrUnavailable(amount),
                    "Imported",
                    "None",
                    snapshot.XeroId.HasValue ? "Mapped source ID" : "NotMapped",
                    "Read-only projection",
                    raw);
            })
            .GroupBy(task => task.Reference, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds one view model per ProjectTimeEntries snapshot. Each entry is linked to its project
    /// and its task view model, so task names and charge types come from the task builder.
    /// </summary>
    public static Dictionary<string, ProjectTimeEntrySourceDocumentViewModel> BuildProjectTimeEntrySourceDocuments(GardeVoImportResult result)
    {
        var projectsById = BuildProjectSourceDocuments(result)
            .Values
            .GroupBy(project => project.ProjectId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Tasks are keyed by TaskId, ignoring case, and the first task wins on duplicates. This
        // includes tasks whose TaskId fell back to their reference.
        var tasksById = BuildProjectTaskSourceDocuments(result)
            .Values
            .GroupBy(task => task.TaskId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        return result.SourceSnapshots
            .Where(snapshot => string.Equals(snapshot.SectionName, "ProjectTimeEntries", StringComparison.OrdinalIgnoreCase))
            .Select(snapshot =>
            {
                var raw = snapshot.RawXml;
                var projectId = ProjectIdFromXml(raw);
                var taskId = TaskIdFromXml(raw);
                var project = string.IsNullOrWhiteSpace(projectId) ? null : projectsById.GetValueOrDefault(projectId);
                // With no matching task, the entry shows "Task link unavailable". BillableState
                // then receives an empty charge type.
                var task = string.IsNullOrWhiteSpace(taskId) ? null : tasksById.GetValueOrDefault(taskId);
                // The minute count is kept both as a raw number and as display text in the
                // constructor call.
                var minutes = DurationMinutes(raw);
                var amount = FirstDecimal(raw, ["Amount", "LineAmount", "Total", "BillableAmount", "ChargeAmount"]);
                // The "No date" fallback is also passed through FormatRawDate, like a real date
                // value.
                var date = FormatRawDate(FirstXmlText(raw, ["Date", "DateUtc", "StartDateUtc", "CapturedDateUtc", "UpdatedDateUTC"], "No date"));
                var description = FirstXmlText(raw, ["Description", "Notes"], "Time entry");

                // Entries whose references differ only by case collapse to the first one in
                // snapshot order.
                return new ProjectTimeEntrySourceDocumentViewModel(
                    ProjectTimeEntryReference(snapshot),
                    snapshot.SourceKey,
                    snapshot.XeroId,
                    snapshot.GardeVoId,
                    SafeText(projectId, string.Empty),
                    SafeText(taskId, string.Empty),
                    project?.Reference ?? string.Empty,
                    task?.Reference ?? string.Empty,
                    project?.Name ?? "Project link unavailable",
                    task?.Name ?? "Task link unavailable",
                    FirstXmlText(raw, ["UserName", "PersonName", "Name", "EmailAddress", "UserId"], "Person unavailable"),
                    date,
                    description,
                    minutes,
                    MinutesDisplay(minutes),
                    BillableState(raw, task?.ChargeType ?? string.Empty),
                    MoneyOrUnavailable(amount),
                    FirstXmlText(raw, ["InvoiceId", "InvoiceNumber", "LinkedInvoiceId"], "No invoice link"),
                    "Imported",
                    "None",
                    snapshot.XeroId.HasValue ? "Mapped source ID" : "NotMapped",
                    "Read-only projection",
                    raw);
            })
            .GroupBy(entry => entry.Reference, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Selects invoices whose Type matches sourceType, ignoring case, and keys each by its document
    /// reference. ToDictionary throws if two selected invoices produce the same reference, so
    /// references must be unique within a source type.
    /// </summary>
    private static Dictionary<string, InvoiceSourceDocumentViewModel> BuildSourceDocuments(
        GardeVoImportResult result,
        string sourceType,
        string referencePrefix,
        string documentType)
    {
        // Contacts without a Xero id are left out, so invoices pointing at them cannot resolve a
        // name. The first contact per id supplies the name, with a blank name becoming "Unknown
        // contact".
        var contactsById = result.Contacts
            .Where(contact => contact.XeroId.HasValue)
            .GroupBy(contact => contact.XeroId!.Value)
            .ToDictionary(group => group.Key, group => SafeText(group.First().Name, "Unknown contact"));
        var accountsByCode = BuildAccountNameByCodeMap(result);
        // These payment totals feed Settlement, which sets the paid and due figures for each
        // invoice.
        var paymentsByInvoiceId = BuildAuthorisedPaymentsByInvoiceId(result.Payments);

        return result.Invoices
            .Where(invoice => string.Equals(invoice.Type, sourceType, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(
                invoice => DocumentReference(referencePrefix, invoice.Number, invoice.GardeVoId),
                invoice => ToInvoiceSourceDocument(invoice, contactsById, accountsByCode, paymentsByInvoiceId, referencePrefix, documentType));
    }

    /// <summary>
    /// Maps one invoice to its view model, using lookup maps that the caller builds once for all
    /// invoices.
    /// </summary>
    private static InvoiceSourceDocumentViewModel ToInvoiceSourceDocument(
        GardeVoInvoiceRecord invoice,
        IReadOnlyDictionary<Guid, string> contactsById,
        IReadOnlyDictionary<string, string> accountsByCode,
        IReadOnlyDictionary<Guid, decimal> paymentsByInvoiceId,
        string referencePrefix,
        string documentType)
    {
        // This is the same reference computation BuildSourceDocuments uses for the dictionary key,
        // so each key matches its document's Reference.
        var reference = DocumentReference(referencePrefix, invoice.Number, invoice.GardeVoId);
        // One settlement result is shared by the payment state, the due state and the paid and due
        // amounts, so all four agree.
        var settlement = Settlement(invoice, paymentsByInvoiceId);
        // Line numbers are 1-based, so the third line shows "3". Each line carries display text
        // and invariant raw strings. Missing quantities and amounts become 0. The display quantity
        // uses "0.##", so 2.5 shows as "2.5" and 3 as "3", while the raw quantity keeps up to four
        // decimals.
        var lineItems = invoice.Lines
            .Select((line, index) => new InvoiceSourceLineViewModel(
                (index + 1).ToString(CultureInfo.InvariantCulture),
                SafeText(line.Description, documentType == "PurchaseBill" ? "Source bill line" : "Source invoice line"),
                string.IsNullOrWhiteSpace(line.AccountCode) ? "Unmapped" : line.AccountCode + " - " + accountsByCode.GetValueOrDefault(line.AccountCode!, "Account"),
                (line.Quantity ?? 0m).ToString("0.##", CultureInfo.InvariantCulture),
                Money(line.UnitAmount, invoice.CurrencyCode),
                SafeText(line.TaxType, "No tax"),
                Money(line.TaxAmount, invoice.CurrencyCode),
                Money(line.LineAmount, invoice.CurrencyCode),
                SafeText(line.TrackingOption1Name, "-"),
                SafeText(line.AccountCode, string.Empty),
                SafeText(line.ItemCode, string.Empty),
                (line.Quantity ?? 0m).ToString("0.####", CultureInfo.InvariantCulture),
                (line.UnitAmount ?? 0m).ToString("0.00", CultureInfo.InvariantCulture),
                (line.TaxAmount ?? 0m).ToString("0.00", CultureInfo.InvariantCulture),
                (line.LineAmount ?? 0m).ToString("0.00", CultureInfo.InvariantCulture),
                SafeText(line.TaxType, string.Empty)))
            .ToArray();

        // A blank currency code falls back to "AUD". Dates use a fixed day/month/year pattern with
        // the invariant culture, so output does not vary with the machine's locale.
        return new InvoiceSourceDocumentViewModel(
            reference,
            ContactName(invoice.ContactId, contactsById),
            DisplayStatus(invoice.Status),
            "None",
            SentState(invoice),
            PaymentState(invoice, settlement),
            DueState(invoice, settlement),
            "NotMapped",
            "Read-only",
            SafeText(invoice.CurrencyCode, "AUD"),
            invoice.Date?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "No source date",
            invoice.DueDate?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "No due date",
            Money(invoice.SubTotal, invoice.CurrencyCode),
            Money(invoice.TotalTax, invoice.CurrencyCode),
            Money(invoice.Total, invoice.CurrencyCode),
            Money(settlement.AmountPaid, invoice.CurrencyCode),
            Money(settlement.AmountDue, invoice.CurrencyCode),
            invoice.XeroId?.ToString("D") ?? "No Xero ID",
            invoice.SourceKey,
            invoice.Lines.Count,
            new ObservableCollection<InvoiceSourceLineViewModel>(lineItems),
            documentType,
            invoice.ContactId?.ToString("D") ?? string.Empty);
    }

    /// <summary>
    /// Builds a case-insensitive map from account code to account name. Blank codes are skipped,
    /// the first account per code wins, and a blank name becomes "Account".
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildAccountNameByCodeMap(GardeVoImportResult result)
    {
        return result.Accounts
            .Where(account => !string.IsNullOrWhiteSpace(account.Code))
            .GroupBy(account => account.Code!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => SafeText(group.First().Name, "Account"), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses line elements out of a raw XML document into the same line view model the typed
    /// invoice path produces. Numeric values are kept as raw text throughout.
    /// </summary>
    private static ObservableCollection<InvoiceSourceLineViewModel> BuildXmlSourceLineViewModels(
        string rawXml,
        string lineElementName,
        string currencyCode,
        IReadOnlyDictionary<string, string> accountsByCode,
        string defaultDescription)
    {
        // Malformed XML yields an empty line collection instead of an exception. Only XmlException
        // is caught.
        try
        {
            var root = XElement.Parse(rawXml);
            // Descendants matches line elements at any depth under the root, numbered in document
            // order.
            var lines = root.Descendants(lineElementName)
                .Select((line, index) =>
                {
                    var accountCode = ChildText(line, ["AccountCode"], string.Empty);
                    var itemCode = ChildText(line, ["ItemCode", "ItemId", "ItemID"], string.Empty);
                    // Missing numeric children default to "0". Each value is formatted twice, once
                    // for display and once as invariant text through DecimalText.
                    var quantity = ChildText(line, ["Quantity"], "0");
                    var unitAmount = ChildText(line, ["UnitAmount"], "0");
                    var taxAmount = ChildText(line, ["TaxAmount"], "0");
                    var lineAmount = ChildText(line, ["LineAmount"], "0");
                    var taxType = ChildText(line, ["TaxType"], string.Empty);

                    return new InvoiceSourceLineViewModel(
                        (index + 1).ToString(CultureInfo.InvariantCulture),
                        ChildText(line, ["Description"], defaultDescription),
                        string.IsNullOrWhiteSpace(accountCode) ? "Unmapped" : accountCode + " - " + accountsByCode.GetValueOrDefault(accountCode, "Account"),
                        FormatQuantity(quantity),
                        FormatRawMoney(unitAmount),
                        SafeText(taxType, "No tax"),
                        FormatRawMoney(taxAmount),
                        FormatRawMoney(lineAmount),
                        ChildText(line, ["TrackingOption1Name", "TrackingOptionName", "Tracking"], "-"),
                        accountCode,
                        itemCode,
                        DecimalText(quantity, "0.####"),
                        DecimalText(unitAmount, "0.00"),
                        DecimalText(taxAmount, "0.00"),
                        DecimalText(lineAmount, "0.00"),
                        taxType);
                });

            // The Select is lazy, so this constructor runs the per-line parsing. Doing it here
            // keeps that work inside the try block.
            return new ObservableCollection<InvoiceSourceLineViewModel>(lines);
        }
        catch (XmlException)
        {
            // An empty collection lets callers bind the result without a null check.
            return new ObservableCollection<InvoiceSourceLineViewModel>();
        }
    }
}
