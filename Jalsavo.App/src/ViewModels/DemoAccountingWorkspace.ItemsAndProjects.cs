/*
 * Turns one GardeVoImportResult into the rows, status cards and detail metrics shown for units,
 * items, inventory, price lists, categories, projects, project tasks, time entries and fixed
 * assets. Sales figures come from invoices whose Type is ACCREC and purchase figures from those
 * whose Type is ACCPAY, both matched ignoring case; other figures come from the item, project,
 * task and time-entry documents built by the BuildXSourceDocuments helpers. The methods keep no
 * fields here and only read the result they are given. Row builders hand back EmptyRows when
 * nothing was found, and several cards show fixed text for features that are planned or
 * unsupported.
 */
using Jalsavo.Import.GardeVo;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// Builds at most one derived "Quantity" unit row, because no unit master is imported;
    /// quantities on invoice and bill lines stand in as evidence of a unit.
    /// </summary>
    private static System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel> BuildUnitRows(GardeVoImportResult result)
    {
        // Only lines whose Quantity has a value count, so a line with a null quantity on an ACCREC
        // invoice adds nothing; invoices of any other type are ignored.
        var saleLines = result.Invoices
            .Where(invoice => string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase))
            .SelectMany(invoice => invoice.Lines)
            .Where(line => line.Quantity.HasValue)
            .ToArray();
        var purchaseLines = result.Invoices
            .Where(invoice => string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase))
            .SelectMany(invoice => invoice.Lines)
            .Where(line => line.Quantity.HasValue)
            .ToArray();
        // For example, 3 invoice lines and 2 bill lines with quantities give 5, shown as "5
        // line(s)" in the row.
        var derivedUsageCount = saleLines.Length + purchaseLines.Length;
        // With no quantity-bearing lines at all, a placeholder row is returned instead of a
        // Quantity row that would report zero usage.
        if (derivedUsageCount == 0)
        {
            return EmptyRows("UNITS", "No formal units of measure were imported. Units shown here are derived from transaction line usage where available.", "Projection");
        }

        // The item column counts source items used on at least one sales or purchase line, for
        // example 4 items when only 4 of 10 have any usage.
        return
        [
            new WorkItemRowViewModel("UNIT-QUANTITY", "Quantity", "Derived from invoice and bill line quantities", $"{derivedUsageCount:N0} line(s)", "Projection", "sync", "Projection", "Planned", $"{BuildItemSourceDocuments(result).Values.Count(item => item.SalesLineCount + item.PurchaseLineCount > 0):N0} item(s)", $"{saleLines.Length:N0} invoice lines", $"{purchaseLines.Length:N0} bill lines", "First/last by documents", "No formal unit source", "NotMapped", "Projection / Planned", 0, "Quantity")
        ];
    }

    private static System.Collections.ObjectModel.ObservableCollection<StatusCardViewModel> BuildItemCards(GardeVoImportResult result)
    {
        // The Missing defaults card counts an item once if it lacks an account mapping, tax
        // defaults or both.
        var items = BuildItemSourceDocuments(result).Values.ToArray();
        return
        [
            new StatusCardViewModel("Items imported", $"{items.Length:N0}", "Read-only source evidence", "success"),
            new StatusCardViewModel("Sold items", $"{items.Count(item => item.IsSold):N0}", "Sales defaults and usage", "sync"),
            new StatusCardViewModel("Bought items", $"{items.Count(item => item.IsBought):N0}", "Purchase defaults and usage", "sync"),
            new StatusCardViewModel("Missing defaults", $"{items.Count(item => !item.HasAccountMapping || !item.HasTaxDefaults):N0}", "Review before posting/sync", "warning")
        ];
    }

    private static System.Collections.ObjectModel.ObservableCollection<StatusCardViewModel> BuildInventoryCards(GardeVoImportResult result)
    {
        // The first two cards split the items by whether InventoryState contains "Inventory-like"
        // in any case, so their counts always add up to the total number of items.
        var items = BuildItemSourceDocuments(result).Values.ToArray();
        return
        [
            new StatusCardViewModel("Inventory items detected", $"{items.Count(item => item.InventoryState.Contains("Inventory-like", StringComparison.OrdinalIgnoreCase)):N0}", "Classification only", "warning"),
            new StatusCardViewModel("Non-stock items", $"{items.Count(item => !item.InventoryState.Contains("Inventory-like", StringComparison.OrdinalIgnoreCase)):N0}", "No stock quantity data", "success"),
            new StatusCardViewModel("Items sold", $"{items.Count(item => item.IsSold):N0}", "Invoice/bill usage remains available", "sync"),
            new StatusCardViewModel("Stock tracking status", "Unsupported", "No stock ledger or adjustments yet", "warning")
        ];
    }

    private static System.Collections.ObjectModel.ObservableCollection<StatusCardViewModel> BuildPriceListCards(GardeVoImportResult result)
    {
        // A sales price of zero or less counts as missing, so the two sales cards split the items
        // between them; purchase costs have no matching missing card.
        var items = BuildItemSourceDocuments(result).Values.ToArray();
        return
        [
            new StatusCardViewModel("Default sales prices", $"{items.Count(item => item.SalesUnitPrice > 0m):N0}", "Source item defaults", "success"),
            new StatusCardViewModel("Default purchase costs", $"{items.Count(item => item.PurchaseUnitPrice > 0m):N0}", "Source item defaults", "success"),
            new StatusCardViewModel("Missing sales price", $"{items.Count(item => item.SalesUnitPrice <= 0m):N0}", "Valid but review", "warning"),
            new StatusCardViewModel("Local price overlays", "Available", "Edit Item Overlay", "sync")
        ];
    }

    private static System.Collections.ObjectModel.ObservableCollection<StatusCardViewModel> BuildCategoryCards(GardeVoImportResult result)
    {
        // Groups are distinct Category values ignoring case, so "Tools" and "tools" make one
        // group, while Uncategorised matches "General" exactly, with case.
        var items = BuildItemSourceDocuments(result).Values.ToArray();
        return
        [
            new StatusCardViewModel("Source categories", "0", "No first-class category model imported", "warning"),
            new StatusCardViewModel("Projected groups", $"{items.Select(item => item.Category).Distinct(StringComparer.OrdinalIgnoreCase).Count():N0}", "Derived from item classification", "sync"),
            new StatusCardViewModel("Uncategorised items", $"{items.Count(item => item.Category == "General"):N0}", "Local categories planned", "warning"),
            new StatusCardViewModel("Category overlays", "Planned", "No fake categories created", "warning")
        ];
    }

    private static System.Collections.ObjectModel.ObservableCollection<StatusCardViewModel> BuildUnitCards(GardeVoImportResult result)
    {
        // Uses the same type and quantity filters as BuildUnitRows, so these line counts agree
        // with the figures in the Quantity row.
        var saleLineCount = result.Invoices
            .Where(invoice => string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase))
            .Sum(invoice => invoice.Lines.Count(line => line.Quantity.HasValue));
        var purchaseLineCount = result.Invoices
            .Where(invoice => string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase))
            .Sum(invoice => invoice.Lines.Count(line => line.Quantity.HasValue));
        // Derived units is "1" exactly when BuildUnitRows would return its Quantity row and "0"
        // when it would return the placeholder.
        return
        [
            new StatusCardViewModel("Formal units imported", "0", "No source unit master", "warning"),
            new StatusCardViewModel("Derived units", (saleLineCount + purchaseLineCount) > 0 ? "1" : "0", "Quantity from line usage", "sync"),
            new StatusCardViewModel("Invoice lines", $"{saleLineCount:N0}", "Projection", "success"),
            new StatusCardViewModel("Bill lines", $"{purchaseLineCount:N0}", "Projection", "success")
        ];
    }

    private static string ShortDefault(string value)
    {
        // Blank values and values starting with "No " (any case), such as "No tax default",
        // shorten to "-"; "Notes" is kept because the space is required.
        return string.IsNullOrWhiteSpace(value) || value.StartsWith("No ", StringComparison.OrdinalIgnoreCase) ? "-" : value;
    }

    private static string ItemUsageLabel(ItemSourceDocumentViewModel item)
    {
        // Gives, for example, "3 sales / 0 purchase".
        return $"{item.SalesLineCount:N0} sales / {item.PurchaseLineCount:N0} purchase";
    }

    private static string LastUsedLabel(ItemSourceDocumentViewModel item)
    {
        // Only tells used from unused; no date is looked at, so any usage gives "Used in source".
        return item.SalesLineCount + item.PurchaseLineCount == 0 ? "Not used" : "Used in source";
    }

    private static System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel> BuildProjectRows(GardeVoImportResult result)
    {
        // Projects are ordered by name, then by reference, both ignoring case; constructor
        // arguments are positional, so moving a field shifts which column it lands in.
        var projects = BuildProjectSourceDocuments(result).Values
            .OrderBy(project => project.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(project => project.Reference, StringComparer.OrdinalIgnoreCase)
            .Select(project => new WorkItemRowViewModel(
                project.Reference,
                project.Name,
                project.CustomerName,
                project.ProjectValueDisplay,
                project.Status,
                StatusTone(project.Status),
                project.SourceState,
                project.LocalState,
                project.ScheduleDisplay,
                project.TaskCount.ToString("N0"),
                project.TimeEntryCount.ToString("N0"),
                project.BillableAmountDisplay,
                project.InvoicedAmountDisplay,
                project.MappingState,
                project.CapabilityState,
                0,
                project.ProjectId))
            .ToArray();

        // The spread copies the sorted array into the returned collection, keeping its order.
        return projects.Length == 0
            ? EmptyRows("PROJ", "No projects were present in this source snapshot.", "Projection")
            : [.. projects];
    }

    private static System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel> BuildProjectTaskRows(GardeVoImportResult result)
    {
        // Tasks are grouped by project name and then ordered by task name, both ignoring case; the
        // invoiced column always reads "No invoice link".
        var tasks = BuildProjectTaskSourceDocuments(result).Values
            .OrderBy(task => task.ProjectName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(task => task.Name, StringComparer.OrdinalIgnoreCase)
            .Select(task => new WorkItemRowViewModel(
                task.Reference,
                task.Name,
                task.ProjectName,
                task.BillableAmountDisplay,
                task.BillableState,
                StatusTone(task.BillableState),
                task.SourceState,
                task.LocalState,
                task.ChargeType,
                task.EstimatedMinutesDisplay,
                task.LoggedMinutesDisplay,
                task.BillableAmountDisplay,
                "No invoice link",
                task.MappingState,
                task.CapabilityState,
                0,
                task.TaskId))
            .ToArray();

        return tasks.Length == 0
            ? EmptyRows("PTASK", "No project tasks were present in this source snapshot.", "Projection")
            : [.. tasks];
    }

    private static System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel> BuildProjectTimeEntryRows(GardeVoImportResult result)
    {
        // Entries are ordered descending by the DateDisplay text and then by project name, so the
        // ordering follows the date as written, not a parsed date; Reference fills both the first
        // and the last argument.
        var entries = BuildProjectTimeEntrySourceDocuments(result).Values
            .OrderByDescending(entry => entry.DateDisplay, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.ProjectName, StringComparer.OrdinalIgnoreCase)
            .Select(entry => new WorkItemRowViewModel(
                entry.Reference,
                entry.Description,
                entry.ProjectName + " / " + entry.TaskName,
                entry.AmountDisplay,
                entry.BillableState,
                StatusTone(entry.BillableState),
                entry.SourceState,
                entry.LocalState,
                entry.DateDisplay,
                entry.TaskName,
                entry.DurationDisplay,
                entry.AmountDisplay,
                entry.InvoiceLinkDisplay,
                entry.MappingState,
                entry.CapabilityState,
                0,
                entry.Reference))
            .ToArray();

        return entries.Length == 0
            ? EmptyRows("TIME", "No project time entries were present in this source snapshot.", "Projection")
            : [.. entries];
    }

    private static System.Collections.ObjectModel.ObservableCollection<StatusCardViewModel> BuildProjectCards(GardeVoImportResult result)
    {
        var projects = BuildProjectSourceDocuments(result).Values.ToArray();
        var tasks = BuildProjectTaskSourceDocuments(result).Values.ToArray();
        var timeEntries = BuildProjectTimeEntrySourceDocuments(result).Values.ToArray();
        // Minutes are summed over every entry, while money sums only the amounts MoneyValueOrNull
        // can read: amounts of 120, an unreadable value and 80 give 200.
        var totalMinutes = timeEntries.Sum(entry => entry.DurationMinutes);
        var totalMoneyValue = timeEntries
            .Select(entry => MoneyValueOrNull(entry.AmountDisplay))
            .Where(amount => amount.HasValue)
            .Sum(amount => amount!.Value);
        // A total of zero or less shows "Value unavailable" and turns the Billable card to
        // warning, even when time was imported; any positive total is shown in AUD.
        var totalMoney = totalMoneyValue > 0m ? Money(totalMoneyValue, "AUD") : "Value unavailable";

        // Each count card turns to warning when its own collection is empty, and the Active count
        // takes any status containing "Progress" or "Active" in any case.
        return
        [
            new StatusCardViewModel("Projects imported", $"{projects.Length:N0} records", "Source project rows", projects.Length == 0 ? "warning" : "success"),
            new StatusCardViewModel("Active/in-progress", $"{projects.Count(project => project.Status.Contains("Progress", StringComparison.OrdinalIgnoreCase) || project.Status.Contains("Active", StringComparison.OrdinalIgnoreCase)):N0}", "Operational project state", projects.Length == 0 ? "warning" : "success"),
            new StatusCardViewModel("Tasks", $"{tasks.Length:N0} records", "Linked planning/billing units", tasks.Length == 0 ? "warning" : "success"),
            new StatusCardViewModel("Time entries", $"{timeEntries.Length:N0} records", MinutesDisplay(totalMinutes) + " imported", timeEntries.Length == 0 ? "warning" : "success"),
            new StatusCardViewModel("Billable time/value", MinutesDisplay(totalMinutes) + " / " + totalMoney, "Value only where source evidence provides amounts", totalMoneyValue > 0m ? "success" : "warning")
        ];
    }

    private static System.Collections.ObjectModel.ObservableCollection<DetailMetricViewModel> ProjectMetrics(GardeVoImportResult result, string actionState)
    {
        // The task count comes from the collection's Count directly, while projects and entries
        // are turned into arrays; actionState is shown as the Workflow value unchanged.
        var projects = BuildProjectSourceDocuments(result).Values.ToArray();
        var timeEntries = BuildProjectTimeEntrySourceDocuments(result).Values.ToArray();
        return
        [
            new DetailMetricViewModel("Projects", $"{projects.Length:N0} imported"),
            new DetailMetricViewModel("Tasks", $"{BuildProjectTaskSourceDocuments(result).Count:N0} imported"),
            new DetailMetricViewModel("Time entries", $"{timeEntries.Length:N0} imported"),
            new DetailMetricViewModel("Imported time", MinutesDisplay(timeEntries.Sum(entry => entry.DurationMinutes))),
            new DetailMetricViewModel("Workflow", actionState)
        ];
    }

    private static System.Collections.ObjectModel.ObservableCollection<StatusCardViewModel> BuildFixedAssetCards(GardeVoImportResult result)
    {
        // Both asset counts and tones come from SectionCount and SectionTone by section name, so
        // the names must match the sections in the import result; depreciation and disposal always
        // show "Planned".
        return
        [
            new StatusCardViewModel("Asset snapshots", SectionCount(result, "FixedAssetSnapshots"), "Source register rows", SectionTone(result, "FixedAssetSnapshots")),
            new StatusCardViewModel("Asset details", SectionCount(result, "FixedAssetDetails"), "Detail evidence", SectionTone(result, "FixedAssetDetails")),
            new StatusCardViewModel("Depreciation posting", "Planned", "No ledger impact yet", "warning"),
            new StatusCardViewModel("Disposal workflow", "Planned", "No gain/loss posting yet", "warning")
        ];
    }
}
