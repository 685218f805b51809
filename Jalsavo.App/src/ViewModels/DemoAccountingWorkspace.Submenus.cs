/*
 * Adds the Contacts and Items submenu pages to the workspace's section map. AddRegisterSection
 * builds every page the same way and stores it under its section key, so a later page with the
 * same key replaces an earlier one. All pages from one call share the same status-card collection.
 * The Contacts pages are filters over one set of contact rows; each Items page comes from its own
 * row builder.
 */
using System.Collections.ObjectModel;
using Jalsavo.Import.GardeVo;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// The Contacts submenu pages filter the contact rows by the role the row builder gives each
    /// contact; archived contacts are those whose source status is archived.
    /// </summary>
    private static void AddContactSubmenuSections(
        IDictionary<string, WorkspaceSectionViewModel> sections,
        GardeVoImportResult result,
        ObservableCollection<StatusCardViewModel> cards)
    {
        // The rows are built once. Each filtered page copies the matches into its own collection,
        // so later changes to this collection do not reach the filtered pages.
        var rows = BuildContactRows(result);
        AddRegisterSection(sections, "Contacts", "Contacts:All Contacts", "All contacts", "Every imported contact with its role and source identity.", cards, rows, "No contacts are available.");
        // The match is case-sensitive and by substring, so a Type naming both roles puts the
        // contact on both the Customers and the Suppliers pages.
        AddRegisterSection(sections, "Contacts", "Contacts:Customers", "Customers", "Contacts marked as customers in the source.", cards, new(rows.Where(row => row.Type.Contains("Customer", StringComparison.Ordinal))), "No customers are available.");
        AddRegisterSection(sections, "Contacts", "Contacts:Suppliers", "Suppliers", "Contacts marked as suppliers in the source.", cards, new(rows.Where(row => row.Type.Contains("Supplier", StringComparison.Ordinal))), "No suppliers are available.");
        // Unlike the role filters, the status comparison ignores case.
        AddRegisterSection(sections, "Contacts", "Contacts:Archived Contacts", "Archived contacts", "Contacts archived in the source.", cards, new(rows.Where(row => string.Equals(row.Status, "Archived", StringComparison.OrdinalIgnoreCase))), "No archived contacts are available.");
        AddRegisterSection(sections, "Contacts", "Contacts:Contact Groups", "Contact groups", "Contact groups preserved from the source snapshot.", cards, BuildSnapshotRows(result, "ContactGroups", "GRP", "Contact group", "No contact groups were present in this source snapshot.", "Projection"), "No contact groups are available.");
    }

    private static void AddItemSubmenuSections(
        IDictionary<string, WorkspaceSectionViewModel> sections,
        GardeVoImportResult result,
        ObservableCollection<StatusCardViewModel> cards)
    {
        AddRegisterSection(sections, "Items", "Items:Products & Services", "Products & services", "Imported products and service items with their sales and purchase defaults.", cards, BuildItemRows(result), "No items are available.");
        AddRegisterSection(sections, "Items", "Items:Inventory", "Inventory", "Tracked inventory items with quantities on hand.", cards, BuildInventoryRows(result), "No tracked inventory items are available.");
        AddRegisterSection(sections, "Items", "Items:Price Lists", "Price lists", "Sales and purchase prices of each item.", cards, BuildPriceListRows(result), "No item prices are available.");
        AddRegisterSection(sections, "Items", "Items:Categories", "Categories", "Item categories from the source tracking data.", cards, BuildCategoryRows(result), "No item categories are available.");
        AddRegisterSection(sections, "Items", "Items:Units of Measure", "Units of measure", "Units used on item lines.", cards, BuildUnitRows(result), "No units of measure are available.");
    }

    private static void AddRegisterSection(
        IDictionary<string, WorkspaceSectionViewModel> sections,
        string module,
        string key,
        string heading,
        string description,
        ObservableCollection<StatusCardViewModel> cards,
        ObservableCollection<WorkItemRowViewModel> rows,
        string emptyState)
    {
        // The indexer assignment replaces any page already under the key. The single metric shows
        // the row count, for example "Customers" with "1,234 row(s)", and the inspector heading
        // becomes "Customers inspector".
        sections[key] = new WorkspaceSectionViewModel(
            module,
            heading,
            description,
            heading + " inspector",
            cards,
            rows,
            new ObservableCollection<DetailMetricViewModel> { new(heading, $"{rows.Count:N0} row(s)") },
            StandardInspector(heading, "Rows are read-only projections of the imported source.", "Local edits are kept as overlays."),
            module,
            key,
            WorkspaceHarnessKind.Register,
            OperationsRailHarnessKind.SelectionRail,
            ListHarnessKind.RegisterList,
            RowOpenBehaviorKind.OpenEntityWorkspace,
            emptyState,
            BulkActionModelKind.SelectionActions);
    }
}
