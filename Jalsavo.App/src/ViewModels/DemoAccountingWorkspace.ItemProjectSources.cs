/*
 * Turns a parsed GardeVo import result into detail view models for items and projects, each
 * dictionary keyed case-insensitively by a reference string. Item documents join each item to
 * invoice lines by item code, split into sales (ACCREC) and purchase (ACCPAY), to derive line
 * counts, totals and whether the item is bought or sold. Project documents come from raw XML
 * snapshots, with tasks and time entries attached by the project ID read from their XML. Most
 * fields try several alternative tag names and use a fixed fallback text when none is present.
 */
using Jalsavo.Import.GardeVo;

namespace Jalsavo.App.ViewModels
{
    public static partial class DemoAccountingWorkspace
    {
        /// <summary>
        /// ItemReference supplies the dictionary key, so it must differ for every item:
        /// ToDictionary throws on a repeated key.
        /// </summary>
        public static Dictionary<string, ItemSourceDocumentViewModel> BuildItemSourceDocuments(GardeVoImportResult result)
        {
            // Sales lines come only from invoices typed ACCREC in any casing. Lines with blank
            // item codes are dropped, and codes are grouped ignoring case, so lines coded "abc"
            // and "ABC" land in one bucket.
            var salesLinesByItemCode = result.Invoices
                .Where(invoice => string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase))
                .SelectMany(invoice => invoice.Lines)
                .Where(line => !string.IsNullOrWhiteSpace(line.ItemCode))
                .GroupBy(line => line.ItemCode, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);
            // Same grouping for ACCPAY invoices. Invoices of any other type add to neither map.
            var purchaseLinesByItemCode = result.Invoices
                .Where(invoice => string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase))
                .SelectMany(invoice => invoice.Lines)
                .Where(line => !string.IsNullOrWhiteSpace(line.ItemCode))
                .GroupBy(line => line.ItemCode, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);

            return result.Items
                .OrderBy(item => SafeText(item.Code, "No item code"), StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => SafeText(item.Description, "Unnamed item"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(ItemReference, item =>
                {
                    var code = SafeText(item.Code, "No item code");
                    // The blank-code check runs before TryGetValue, which throws on a null key. An
                    // item with no code or no matching lines gets an empty array, so its counts
                    // and totals below come out as 0.
                    var sales = !string.IsNullOrWhiteSpace(item.Code) && salesLinesByItemCode.TryGetValue(item.Code, out var salesLines) ? salesLines : [];
                    var purchases = !string.IsNullOrWhiteSpace(item.Code) && purchaseLinesByItemCode.TryGetValue(item.Code, out var purchaseLines) ? purchaseLines : [];
                    // These flags and the line arrays decide the three derived booleans passed
                    // below.
                    var hasSalesAccount = !string.IsNullOrWhiteSpace(item.SalesAccountCode);
                    var hasPurchaseAccount = !string.IsNullOrWhiteSpace(item.PurchaseAccountCode);
                    var hasSalesTax = !string.IsNullOrWhiteSpace(item.SaleTaxRate);
                    var hasPurchaseTax = !string.IsNullOrWhiteSpace(item.PurchaseTaxRate);
                    // An item counts as purchased if it has a purchase account, a purchase price
                    // above 0 or any purchase line, and sold likewise. A null price compares as
                    // false, so an item with no accounts, no prices and two ACCREC lines is sold
                    // but not purchased. The single Description fills both the sales and purchase
                    // descriptions, and a missing LineAmount adds 0 to the totals.
                    return new ItemSourceDocumentViewModel(
                        ItemReference(item),
                        item.SourceKey,
                        item.XeroId,
                        item.GardeVoId,
                        code,
                        SafeText(item.Description, "Unnamed item"),
                        ItemCategory(item),
                        "Active",
                        SafeText(item.Description, "No sales description in source"),
                        SafeText(item.Description, "No purchase description in source"),
                        item.SalesUnitPrice ?? decimal.Zero,
                        item.PurchaseUnitPrice ?? decimal.Zero,
                        SafeText(item.SalesAccountCode, "No revenue account in source"),
                        SafeText(item.PurchaseAccountCode, "No expense account in source"),
                        SafeText(item.SaleTaxRate, "No sales tax default"),
                        SafeText(item.PurchaseTaxRate, "No purchase tax default"),
                        hasPurchaseAccount || item.PurchaseUnitPrice > 0 || purchases.Length > 0,
                        hasSalesAccount || item.SalesUnitPrice > 0 || sales.Length > 0,
                        hasSalesAccount || hasPurchaseAccount,
                        hasSalesTax || hasPurchaseTax,
                        sales.Length,
                        sales.Sum(line => line.LineAmount ?? 0m),
                        purchases.Length,
                        purchases.Sum(line => line.LineAmount ?? 0m),
                        ItemCategory(item) == "Inventory" ? "Inventory-like source item; stock quantity not imported" : "No stock quantity tracked",
                        item.RawXml);
                });
        }

        /// <summary>
        /// Only snapshots from the Projects section become documents. Task and time snapshots
        /// matter only when their XML names a project ID that matches one of them, ignoring case.
        /// </summary>
        public static Dictionary<string, ProjectSourceDocumentViewModel> BuildProjectSourceDocuments(GardeVoImportResult result)
        {
            // Used below to turn a parsed contact GUID into a display name.
            var contactsById = BuildContactNameMap(result);
            var tasks = result.SourceSnapshots
                .Where(snapshot => string.Equals(snapshot.SectionName, "ProjectTasks", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            var time = result.SourceSnapshots
                .Where(snapshot => string.Equals(snapshot.SectionName, "ProjectTimeEntries", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // Keeps only a count of tasks per project ID. Snapshots whose XML yields no ID are
            // ignored.
            var tasksByProjectId = tasks
                .Select(snapshot => ProjectIdFromXml(snapshot.RawXml))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .GroupBy(id => id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
            // Keeps whole time-entry snapshots, not counts, so the minutes in each entry can be
            // summed later.
            var timeByProjectId = time
                .Select(snapshot => new { ProjectId = ProjectIdFromXml(snapshot.RawXml), Snapshot = snapshot })
                .Where(pair => !string.IsNullOrWhiteSpace(pair.ProjectId))
                .GroupBy(pair => pair.ProjectId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Select(pair => pair.Snapshot).ToArray(), StringComparer.OrdinalIgnoreCase);

            // Projects sharing a Reference are collapsed to the first in snapshot order, which
            // lets ToDictionary build without a repeated key.
            return result.SourceSnapshots
                .Where(snapshot => string.Equals(snapshot.SectionName, "Projects", StringComparison.OrdinalIgnoreCase))
                .Select(snapshot =>
                {
                    var raw = snapshot.RawXml;
                    var projectId = ProjectIdFromXml(raw);
                    var reference = ProjectReference(snapshot, projectId);
                    // If no contact ID parses as a GUID, the customer shown falls back to the
                    // ContactName or CustomerName tags.
                    var contactId = TryParseGuid(FirstXmlText(raw, ["ContactId", "ContactID", "CustomerId", "CustomerID"], string.Empty));
                    // GetValueOrDefault gives 0 for a project with no tasks.
                    var taskCount = string.IsNullOrWhiteSpace(projectId) ? 0 : tasksByProjectId.GetValueOrDefault(projectId);
                    // A project with no time entries gets an empty array, so it shows an entry
                    // count of 0 and 0 minutes.
                    var projectTimes = string.IsNullOrWhiteSpace(projectId) ? [] : timeByProjectId.GetValueOrDefault(projectId) ?? [];
                    // Each amount goes through MoneyOrUnavailable when the document is built.
                    var billable = FirstDecimal(raw, ["TaskAmountToBeInvoiced", "AmountToBeInvoiced", "BillableAmount", "TotalBillableAmount"]);
                    var invoiced = FirstDecimal(raw, ["ProjectAmountInvoiced", "TotalInvoiced", "InvoicedAmount"]);
                    var estimate = FirstDecimal(raw, ["EstimateAmount", "BudgetAmount", "ProjectAmount", "TotalTaskAmount", "TotalExpenseAmount"]);
                    // The schedule text compares the formatted dates with these same fallback
                    // literals. It reads "No schedule in source" only if FormatRawDate returns
                    // both fallbacks unchanged.
                    var start = FormatRawDate(FirstXmlText(raw, ["StartDate", "StartDateUtc", "CreatedDateUtc", "CapturedDateUtc"], "No start date"));
                    var end = FormatRawDate(FirstXmlText(raw, ["EndDate", "EndDateUtc", "DeadlineUtc", "DeadlineDateUtc"], "No end date"));
                    var status = DisplayStatus(FirstXmlText(raw, ["Status", "ProjectStatus"], "Imported"));
                    return new ProjectSourceDocumentViewModel(
                        reference,
                        snapshot.SourceKey,
                        snapshot.XeroId,
                        snapshot.GardeVoId,
                        SafeText(projectId, reference),
                        FirstXmlText(raw, ["Name", "ProjectName", "DisplayName"], "Unnamed project"),
                        contactId.HasValue ? ContactName(contactId, contactsById) : FirstXmlText(raw, ["ContactName", "CustomerName"], "No customer in source"),
                        status,
                        FirstXmlText(raw, ["Description", "Summary"], "No description in source"),
                        start,
                        end,
                        start == "No start date" && end == "No end date" ? "No schedule in source" : $"{start} to {end}",
                        taskCount,
                        projectTimes.Length,
                        projectTimes.Sum(entry => DurationMinutes(entry.RawXml)),
                        MoneyOrUnavailable(billable),
                        MoneyOrUnavailable(invoiced),
                        MoneyOrUnavailable(estimate),
                        "Imported",
                        "None",
                        snapshot.XeroId.HasValue ? "Mapped source ID" : "NotMapped",
                        "Read-only projection",
                        raw);
                })
                .GroupBy(project => project.Reference, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        }
    }
}
