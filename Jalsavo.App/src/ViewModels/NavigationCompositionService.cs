/*
 * Builds the main navigation menu for one company from its module capability profile. Compose
 * pairs each module with a factory for its menu entry, keeps only the modules the profile
 * includes, and runs just those factories in table order. Most entries go through Nav, which
 * derives each sub-item's section key from a parent key via SubItemSectionKey. Sales and Purchases
 * are built by hand so they can nest report sub-items whose keys point into the Reports section.
 * The profile's source dialect changes the Ledger sub-items and the Sync description.
 * ContainsSection then searches a built entry and its whole sub-item tree for a section key.
 */
using Jalsavo.Application.Composition;
using Jalsavo.Domain.Integration;

namespace Jalsavo.App.ViewModels;

public static class NavigationCompositionService
{
    /// <summary>
    /// Returns a fresh array. It is empty when the profile includes none of the listed modules.
    /// </summary>
    public static IReadOnlyList<NavigationItemViewModel> Compose(
        CompanyModuleCapabilityProfile profile)
    {
        // The profile is read by the Where filter and by the Ledger and Sync factories, so a null
        // is rejected here before any of them runs.
        ArgumentNullException.ThrowIfNull(profile);

        // Entries are factories rather than built items, so Select only invokes the factories that
        // survive the Where filter and excluded modules are never constructed. The output order
        // follows this table, not the order of the JalsavoModule values.
        return new (JalsavoModule Module, Func<NavigationItemViewModel> Factory)[]
        {
            (JalsavoModule.Dashboard,
                () => Nav("Dashboard", "Daily attention", "dashboard.png", ["Overview", "Tasks & Alerts", "Recent Activity", "Business Health", "System Health"])),
            (JalsavoModule.Sales, Sales),
            (JalsavoModule.Purchases, Purchases),
            (JalsavoModule.Banking,
                () => Nav("Banking", "Accounts and queues", "banking.png", ["Banking", "Transfers", "Reconciliation", "Cash Flow", "Bank Rules"])),
            (JalsavoModule.Contacts,
                () => Nav(
                    "Contacts & Relationships",
                    "Customers and suppliers",
                    "contacts.png",
                    ["All Contacts", "Customers", "Suppliers", "Archived Contacts", "Contact Groups"],
                    "Contacts")),
            (JalsavoModule.Inventory,
                () => Nav("Items", "Products and services", "items.png", ["Products & Services", "Inventory", "Price Lists", "Categories", "Units of Measure"])),
            (JalsavoModule.Projects,
                () => Nav("Projects", "Work and time tracking", "projects.png", ["Projects", "Tasks", "Time Entries", "Project Invoices", "Project Reports"])),
            (JalsavoModule.FixedAssets,
                () => Nav("Fixed Assets", "Asset register", "fixed-assets.png", ["Asset Register", "Depreciation", "Asset Categories", "Disposals", "Asset Reports"])),
            (JalsavoModule.Payroll,
                () => Nav("Payroll", "Locked-down payroll evidence", "payroll.png", ["Overview", "Employees", "Bank Accounts", "Salary & Wages", "Leave Applications", "Pay Runs", "Payslips", "Pay Templates", "Pay Items", "Next Pay Day", "Timesheets", "Calendars", "Super Funds", "Payroll Settings", "Payroll Reports"])),
            (JalsavoModule.Ledger,
                () => Ledger(profile)),
            (JalsavoModule.Evidence,
                () => Nav("Evidence", "Temporal truth", "evidence.png", ["Source reports", "Snapshots", "Timeline", "Change Events", "Audit Trail", "Attachments", "Evidence Packs", "Historical Reconstruction", "Snapshot Comparison"])),
            (JalsavoModule.Reports,
                () => Nav("Reports", "Statements and analysis", "reports.png", ["Profit & Loss", "Balance Sheet", "Trial Balance", "General Ledger", "Account Transactions", "Aged Receivables", "Aged Payables", "Tax Reports", "Cash Flow", "Customer Statement", "Sales by Customer", "Sales by Item", "Invoice Status Summary", "Sales Tax Summary", "Supplier Statements", "Purchases by Supplier", "Purchases by Item", "Bill Status Summary", "Purchase Tax Summary"])),
            (JalsavoModule.Sync,
                () => profile.SourceDialect == JalsavoSourceDialect.QuickBooksOnline
                    ? Nav("Sync", "QuickBooks evidence health", "sync.png", ["Overview", "Connections", "Sync History", "Diagnostics"])
                    : Nav("Sync", "Connections and updates", "sync.png", ["Overview", "Connections", "Sync History", "Diagnostics"])),
            (JalsavoModule.Settings,
                () => Nav(
                    "Settings",
                    "Company and local file",
                    "settings.png",
                    ["Company", "Users & Access", "Currencies", "Tax Settings", "Numbering", "Templates", "Document Layouts", "Security", "Backups", "Storage", "Diagnostics"],
                    "Settings:Company",
                    "Settings"))
        }
            .Where(registration => profile.Includes(registration.Module))
            .Select(registration => registration.Factory())
            .ToArray();
    }

    /// <summary>
    /// Compares the item's own key ordinally and case-sensitively, then recurses through sub-items
    /// and their Children at any depth. For example, "Reports:Sales by Customer" is found under the
    /// Sales entry through its nested Reports sub-item, and also under the Reports entry.
    /// </summary>
    public static bool ContainsSection(NavigationItemViewModel item, string sectionKey) =>
        string.Equals(item.SectionKey, sectionKey, StringComparison.Ordinal) ||
        item.SubItems.Any(child => ContainsSection(child, sectionKey));

    /// <summary>
    /// Any returns false on an empty Children list, so the recursion ends at leaf sub-items.
    /// </summary>
    static bool ContainsSection(NavigationSubItemViewModel item, string sectionKey) =>
        string.Equals(item.SectionKey, sectionKey, StringComparison.Ordinal) ||
        item.Children.Any(child => ContainsSection(child, sectionKey));

    static NavigationItemViewModel Nav(
        string label,
        string description,
        string iconFileName,
        IEnumerable<string> subItems,
        string? sectionKey = null,
        string? subItemParentSectionKey = null)
    {
        // The key used for sub-items falls back from subItemParentSectionKey to sectionKey to
        // label. For Settings the entry's own key is "Settings:Company" but the parent is
        // "Settings", so "Users & Access" becomes "Settings:Users & Access" and "Company" yields
        // "Settings:Company", matching the entry. For Contacts the parent is "Contacts", not the
        // label "Contacts & Relationships".
        var parentSectionKey = subItemParentSectionKey ?? sectionKey ?? label;
        // The entry's own key is sectionKey or the label, independent of the sub-item parent key.
        // Each sub-item receives the entry label as its third argument.
        return new NavigationItemViewModel(
            label,
            description,
            Icon(iconFileName),
            subItems
                .Select(name => new NavigationSubItemViewModel(
                    name,
                    SubItemSectionKey(parentSectionKey, name),
                    label))
                .ToArray(),
            sectionKey ?? label);
    }

    /// <summary>
    /// "Invoices" reuses the top-level key "Sales". The Reports children use "Reports:" keys, while
    /// still passing "Sales" in the position where Nav passes the entry label.
    /// </summary>
    static NavigationItemViewModel Sales() =>
        new("Sales", "Invoices and receipts", Icon("sales.png"), [
            new NavigationSubItemViewModel("Invoices", "Sales", "Sales"),
            new NavigationSubItemViewModel("Customers", "Sales:Customers", "Sales"),
            new NavigationSubItemViewModel("Quotes", "Sales:Quotes", "Sales"),
            new NavigationSubItemViewModel("Credit Notes", "Sales:Credit Notes", "Sales"),
            new NavigationSubItemViewModel("Payments Received", "Sales:Payments Received", "Sales"),
            new NavigationSubItemViewModel("Recurring Invoices", "Sales:Recurring Invoices", "Sales"),
            new NavigationSubItemViewModel(
                "Reports",
                "Sales:Reports",
                "Sales",
                [
                    new NavigationSubItemViewModel("Aged Receivables", "Reports:Aged Receivables Summary", "Sales"),
                    new NavigationSubItemViewModel("Customer Statements", "Reports:Customer Statement", "Sales"),
                    new NavigationSubItemViewModel("Sales by Customer", "Reports:Sales by Customer", "Sales"),
                    new NavigationSubItemViewModel("Sales by Item", "Reports:Sales by Item", "Sales"),
                    new NavigationSubItemViewModel("Invoice Status Summary", "Reports:Invoice Status Summary", "Sales"),
                    new NavigationSubItemViewModel("Sales Tax Summary", "Reports:Sales Tax Summary", "Sales")
                ])
        ], "Sales");

    /// <summary>
    /// For QuickBooks Online sources the ledger omits "Journal Entries" and "Manual Journals" and
    /// uses a different description. Every other dialect gets all eight sub-items. All sub-item
    /// keys come out as "Ledger:&lt;name&gt;".
    /// </summary>
    static NavigationItemViewModel Ledger(CompanyModuleCapabilityProfile profile) =>
        profile.SourceDialect == JalsavoSourceDialect.QuickBooksOnline
            ? Nav(
                "Ledger",
                "Report-derived accounting evidence",
                "ledger.png",
                ["Chart of Accounts", "Tax Rates", "Tracking Categories", "General Ledger", "Trial Balance", "Audit Trail"])
            : Nav(
                "Ledger",
                "Accounting truth",
                "ledger.png",
                ["Chart of Accounts", "Tax Rates", "Tracking Categories", "Journal Entries", "Manual Journals", "General Ledger", "Trial Balance", "Audit Trail"]);

    /// <summary>
    /// Mirrors Sales: "Bills" shares the top-level key "Purchases", and the report children key
    /// into the Reports section.
    /// </summary>
    static NavigationItemViewModel Purchases() =>
        new("Purchases", "Bills and payments", Icon("purchases.png"), [
            new NavigationSubItemViewModel("Bills", "Purchases", "Purchases"),
            new NavigationSubItemViewModel("Suppliers", "Purchases:Suppliers", "Purchases"),
            new NavigationSubItemViewModel("Purchase Orders", "Purchases:Purchase Orders", "Purchases"),
            new NavigationSubItemViewModel("Purchase Requests", "Purchases:Purchase Requests", "Purchases"),
            new NavigationSubItemViewModel("Supplier Credits", "Purchases:Supplier Credits", "Purchases"),
            new NavigationSubItemViewModel("Payments Made", "Purchases:Payments Made", "Purchases"),
            new NavigationSubItemViewModel("Recurring Bills", "Purchases:Recurring Bills", "Purchases"),
            new NavigationSubItemViewModel(
                "Reports",
                "Purchases:Reports",
                "Purchases",
                [
                    new NavigationSubItemViewModel("Aged Payables", "Reports:Aged Payables Summary", "Purchases"),
                    new NavigationSubItemViewModel("Supplier Statements", "Reports:Supplier Statement", "Purchases"),
                    new NavigationSubItemViewModel("Purchases by Supplier", "Reports:Purchases by Supplier", "Purchases"),
                    new NavigationSubItemViewModel("Purchases by Item", "Reports:Purchases by Item", "Purchases"),
                    new NavigationSubItemViewModel("Bill Status Summary", "Reports:Bill Status Summary", "Purchases"),
                    new NavigationSubItemViewModel("Purchase Tax Summary", "Reports:Purchase Tax Summary", "Purchases")
                ])
        ], "Purchases");

    /// <summary>
    /// Builds an Avalonia asset URI by plain concatenation. The file name is not checked.
    /// </summary>
    static string Icon(string fileName) => "avares://Jalsavo.App/Assets/MainMenuIcons/" + fileName;

    /// <summary>
    /// Three sub-items take the parent's own key, so selecting them opens the parent section
    /// itself. Every other name becomes "parent:name", for example "Banking" plus "Transfers" gives
    /// "Banking:Transfers", while "Banking" plus "Banking" stays "Banking".
    /// </summary>
    static string SubItemSectionKey(string parentSectionKey, string subItemName) =>
        parentSectionKey switch
        {
            "Sales" when subItemName is "Invoices" => "Sales",
            "Purchases" when subItemName is "Bills" => "Purchases",
            "Banking" when subItemName is "Banking" => "Banking",
            _ => parentSectionKey + ":" + subItemName
        };
}
