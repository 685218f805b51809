/*
 * Describes one navigable workspace section of the desktop shell as an immutable record. It holds
 * its titles, four observable collections of cards, rows, metrics and inspector events, and
 * optional module, key, harness, empty-state and bulk-action declarations. Every other member is a
 * computed property, re-evaluated on each read, that derives flags and display text from Title,
 * the ModuleName fallback and the WorkspaceKey fallback. Surface flags such as IsSettingsSurface
 * and IsPayrollSurface feed the large title switches, and the order of their arms decides which
 * text wins when more than one could match. Private helpers at the end supply per-title text for
 * settings and payroll sections.
 */
using System.Collections.ObjectModel;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Only the four strings and four collections are required. The trailing parameters default to
/// empty strings or Unspecified, which the properties below treat as "not declared". Record
/// equality compares each member with its default comparer, so the ObservableCollection members
/// compare by reference, and two sections built with separate but identical collections are not
/// equal. A with-expression copies the collection references, not their items, so the copy and the
/// original share the same collections.
/// </summary>
public sealed record WorkspaceSectionViewModel(
    string Title,
    string Heading,
    string Description,
    string InspectorTitle,
    ObservableCollection<StatusCardViewModel> Cards,
    ObservableCollection<WorkItemRowViewModel> Rows,
    ObservableCollection<DetailMetricViewModel> DetailMetrics,
    ObservableCollection<InspectorEventViewModel> InspectorEvents,
    string Module = "",
    string SurfaceKey = "",
    WorkspaceHarnessKind DeclaredWorkspaceHarness = WorkspaceHarnessKind.Unspecified,
    OperationsRailHarnessKind DeclaredRailHarness = OperationsRailHarnessKind.Unspecified,
    ListHarnessKind DeclaredListHarness = ListHarnessKind.Unspecified,
    RowOpenBehaviorKind DeclaredRowOpenBehavior = RowOpenBehaviorKind.Unspecified,
    string DeclaredEmptyState = "",
    BulkActionModelKind DeclaredBulkActionModel = BulkActionModelKind.Unspecified)
{
    /// <summary>
    /// Matches on Title alone, ordinal and case-sensitive. A section titled "dashboard", or one
    /// whose SurfaceKey names the dashboard under a different Title, is not treated as the
    /// dashboard.
    /// </summary>
    public bool IsDashboard => string.Equals(this.Title, "Dashboard", StringComparison.Ordinal);

    /// <summary>
    /// Falls back to Title when Module is null, empty or whitespace. Title "Sales" with Module ""
    /// gives "Sales", and Title "Quotes" with Module "Sales" also gives "Sales". The module checks
    /// below (IsSales, IsProjectSurface, IsPayrollSurface and others) read this value, so a section
    /// with no declared module is classified by its title.
    /// </summary>
    public string ModuleName => string.IsNullOrWhiteSpace(this.Module) ? this.Title : this.Module;

    /// <summary>
    /// Uses the same fallback as ModuleName, applied to SurfaceKey. Keys in a "Module:Page" form,
    /// such as "Sales:Invoices" or "Settings:Storage", drive IsSettingsSurface, ShowsWorkItemList
    /// and the invoice and bill surface checks. A section with no SurfaceKey uses its bare title as
    /// its key.
    /// </summary>
    public string WorkspaceKey => string.IsNullOrWhiteSpace(this.SurfaceKey) ? this.Title : this.SurfaceKey;

    /// <summary>
    /// The harness properties pass the declared values straight through, with Unspecified meaning
    /// nothing was declared; no default harness is substituted.
    /// </summary>
    public WorkspaceHarnessKind WorkspaceHarness => this.DeclaredWorkspaceHarness;

    public OperationsRailHarnessKind RailHarness => this.DeclaredRailHarness;

    public ListHarnessKind ListHarness => this.DeclaredListHarness;

    public RowOpenBehaviorKind RowOpenBehavior => this.DeclaredRowOpenBehavior;

    /// <summary>
    /// An empty or whitespace-only declaration falls back to the generic sentence, so this property
    /// never returns a blank message.
    /// </summary>
    public string EmptyState => string.IsNullOrWhiteSpace(this.DeclaredEmptyState) ? "No records are available for this list." : this.DeclaredEmptyState;

    /// <summary>
    /// Passes the value through like the harness properties; Unspecified is returned as is, with no
    /// fallback.
    /// </summary>
    public BulkActionModelKind BulkActionModel => this.DeclaredBulkActionModel;

    /// <summary>
    /// True only when both the workspace harness and the rail harness are declared; either one
    /// alone leaves this false.
    /// </summary>
    public bool HasDeclaredHarnessPair => this.WorkspaceHarness != WorkspaceHarnessKind.Unspecified
                                          && this.RailHarness != OperationsRailHarnessKind.Unspecified;

    public bool HasDeclaredListHarness => this.ListHarness != ListHarnessKind.Unspecified;

    /// <summary>
    /// Keys are taken from the catalogs for whatever value is declared, including Unspecified;
    /// these properties do not check HasDeclaredHarnessPair or HasDeclaredListHarness first.
    /// </summary>
    public string WorkspaceHarnessKey => WorkspaceHarnessCatalog.Key(this.WorkspaceHarness);

    public string RailHarnessKey => OperationsRailHarnessCatalog.Key(this.RailHarness);

    public string ListHarnessKey => ListHarnessCatalog.Key(this.ListHarness);

    /// <summary>
    /// The lookup runs on every read. HasListRendererContract performs a second lookup of its own
    /// and reports whether that lookup returned non-null.
    /// </summary>
    public ListHarnessRendererContract? ListRendererContract => ListHarnessRendererCatalog.Find(this.ListHarness);

    public bool HasListRendererContract => this.ListRendererContract is not null;

    /// <summary>
    /// IsSales and IsPurchases test ModuleName, so a sub-section such as "Quotes" counts when its
    /// Module is "Sales". IsContacts below tests Title instead.
    /// </summary>
    public bool IsSales => string.Equals(this.ModuleName, "Sales", StringComparison.Ordinal);

    public bool IsPurchases => string.Equals(this.ModuleName, "Purchases", StringComparison.Ordinal);

    public bool IsContacts => string.Equals(this.Title, "Contacts", StringComparison.Ordinal);

    /// <summary>
    /// A title-only test, independent of ModuleName, so "Contacts", "Customers" and "Suppliers"
    /// sections count whatever module they declare.
    /// </summary>
    public bool IsContactSurface => this.IsContacts
        || string.Equals(this.Title, "Customers", StringComparison.Ordinal)
        || string.Equals(this.Title, "Suppliers", StringComparison.Ordinal);

    /// <summary>
    /// Mixes one module test with five title tests. Any section whose ModuleName is "Items"
    /// qualifies, and so do the listed titles in any module.
    /// </summary>
    public bool IsItemMasterSurface => string.Equals(this.ModuleName, "Items", StringComparison.Ordinal)
        || string.Equals(this.Title, "Products & Services", StringComparison.Ordinal)
        || string.Equals(this.Title, "Inventory", StringComparison.Ordinal)
        || string.Equals(this.Title, "Price Lists", StringComparison.Ordinal)
        || string.Equals(this.Title, "Categories", StringComparison.Ordinal)
        || string.Equals(this.Title, "Units of Measure", StringComparison.Ordinal);

    /// <summary>
    /// This flag guards the project-title arms in the switches below. A "Tasks" or "Projects"
    /// section outside the "Projects" module skips those arms and falls through to later ones.
    /// </summary>
    public bool IsProjectSurface => string.Equals(this.ModuleName, "Projects", StringComparison.Ordinal);

    public bool IsFixedAssetSurface => string.Equals(this.ModuleName, "Fixed Assets", StringComparison.Ordinal);

    /// <summary>
    /// Payroll sections are recognised by module only. Titles such as "Employees" or "Overview"
    /// reach the payroll arms of the switches, which match any title once this flag is true.
    /// </summary>
    public bool IsPayrollSurface => string.Equals(this.ModuleName, "Payroll", StringComparison.Ordinal);

    /// <summary>
    /// A module-only test. A section titled "Ledger" with another declared module does not count
    /// here, although the "Ledger" arms of the title switches still match it.
    /// </summary>
    public bool IsLedgerReferenceSurface =>
        string.Equals(this.ModuleName, "Ledger", StringComparison.Ordinal);

    /// <summary>
    /// Requires the colon-separated prefix. A section whose key is the plain "Settings" is not a
    /// settings surface, and it falls through to the "Settings" title arms that sit after the
    /// settings-surface arms in each switch.
    /// </summary>
    public bool IsSettingsSurface => this.WorkspaceKey.StartsWith("Settings:", StringComparison.Ordinal);

    /// <summary>
    /// Besides the dashboard, the payroll overview is the only surface that shows cards.
    /// ShowsWorkItemList excludes that same key, so that page shows cards in place of the list.
    /// </summary>
    public bool ShowsWorkspaceCards =>
        this.IsDashboard ||
        string.Equals(this.WorkspaceKey, "Payroll:Overview", StringComparison.Ordinal);

    /// <summary>
    /// Settings surfaces show neither cards nor the list, because ShowsWorkspaceCards admits only
    /// the dashboard and the payroll overview. Every other section, the dashboard included, shows
    /// the list.
    /// </summary>
    public bool ShowsWorkItemList => !string.Equals(this.WorkspaceKey, "Payroll:Overview", StringComparison.Ordinal) && !this.IsSettingsSurface;

    /// <summary>
    /// In CapabilityState this guards the "Sales" arm. Take Title "Sales" with key "Sales:Quotes"
    /// and module "Sales": it fails this check, skips that arm and matches no later title arm.
    /// Unless it is also a payroll or settings surface, it ends at "Planned".
    /// </summary>
    public bool IsSalesInvoiceSurface =>
        string.Equals(this.WorkspaceKey, "Sales", StringComparison.Ordinal) ||
        string.Equals(this.WorkspaceKey, "Sales:Invoices", StringComparison.Ordinal);

    /// <summary>
    /// The purchase-bill counterpart, guarding the "Purchases" arm of CapabilityState in the same
    /// way. DataLayer, IconPath and the label switches match "Purchases" on Title without this
    /// check.
    /// </summary>
    public bool IsPurchaseBillSurface =>
        string.Equals(this.WorkspaceKey, "Purchases", StringComparison.Ordinal) ||
        string.Equals(this.WorkspaceKey, "Purchases:Bills", StringComparison.Ordinal);

    /// <summary>
    /// Arms are tried top to bottom and the first match wins, so their order matters. Title arms
    /// placed before the payroll arm beat it, so a payroll-module section titled "Banking" reports
    /// "Read-only". In the project arm, the when clause covers all five titles together. For
    /// example, Title "Storage" with key "Settings:Storage" matches no title arm, reaches the
    /// settings-surface arm and gets "Configuration status + Planned actions" from
    /// SettingsCapabilityState.
    /// </summary>
    public string CapabilityState => this.Title switch
    {
        "Dashboard" => "Projection",
        "Ledger" => "Projection + Overlay prototype",
        "Sales" when this.IsSalesInvoiceSurface => "Read-only + Overlay",
        "Purchases" when this.IsPurchaseBillSurface => "Read-only + Overlay",
        "Customers" or "Suppliers" => "Projection + Overlay",
        "Credit Notes" => "Read-only",
        "Payments Received" or "Payments Made" or "Recurring Bills" => "Projection + Planned action",
        "Quotes" => "Planned import surface",
        "Supplier Credits" => "Read-only + Planned action",
        "Purchase Orders" => "Read-only + Overlay",
        "Recurring Invoices" => "Projection + Planned action",
        "Sales Reports" or "Purchase Reports" => "Projection + Planned actions",
        "Banking" => "Read-only",
        "Contacts" => "Read-only + Overlay",
        "Items" or "Products & Services" => "Read-only + Overlay",
        "Inventory" => "Projection + Unsupported stock workflow",
        "Price Lists" => "Projection + Overlay",
        "Categories" => "Projection + Planned overlays",
        "Units of Measure" => "Projection + Planned overlays",
        "Tasks" or "Time Entries" or "Project Reports" or "Project Invoices" or "Projects" when this.IsProjectSurface => "Projection + Planned workflow",
        "Fixed Assets" => "Projection",
        _ when this.IsPayrollSurface => "Projection + Planned workflow",
        "Evidence" => "Temporal Evidence",
        "Reports" => "Projection",
        "Sync" => "Mock / Requires sync",
        _ when this.IsSettingsSurface => SettingsCapabilityState(this.Title),
        "Settings" => "Projection + Planned",
        _ => "Planned"
    };

    /// <summary>
    /// Keeps the same arm order as CapabilityState, but the "Sales" and "Purchases" arms have no
    /// key guard. Title "Sales" under key "Sales:Quotes" still gets the three-layer text here,
    /// while its capability falls to "Planned". Unmatched titles default to "Local Accounting
    /// Projection", the same layer as "Dashboard" and "Reports".
    /// </summary>
    public string DataLayer => this.Title switch
    {
        "Dashboard" => "Local Accounting Projection",
        "Ledger" => "Source Evidence + Local Accounting Projection + Local Workflow Overlay",
        "Customers" or "Quotes" or "Sales" or "Credit Notes" or "Payments Received" or "Recurring Invoices" or "Sales Reports"
            => "Source Evidence + Local Accounting Projection + Local Workflow Overlay",
        "Purchases" or "Suppliers" or "Payments Made" or "Purchase Orders" or "Recurring Bills" or "Supplier Credits" or "Purchase Reports"
            => "Source Evidence + Local Accounting Projection + Local Workflow Overlay",
        "Banking" => "Source Evidence + Local Accounting Projection",
        "Contacts" => "Source Evidence + Local Accounting Projection + Local Workflow Overlay",
        "Inventory" or "Items" or "Units of Measure" or "Products & Services" or "Price Lists" or "Categories"
            => "Source Evidence + Local Accounting Projection + Local Workflow Overlay",
        "Tasks" or "Time Entries" or "Project Reports" or "Project Invoices" or "Projects" when this.IsProjectSurface
            => "Source Evidence + Local Accounting Projection + Local Workflow Overlay boundary",
        "Fixed Assets" => "Source Evidence + Local Accounting Projection",
        _ when this.IsPayrollSurface => "Source Evidence + Payroll Projection + Local Review Overlay boundary + Sensitive Reveal Audit",
        "Evidence" => "Temporal Evidence + Source Evidence + Audit",
        "Reports" => "Local Accounting Projection",
        "Sync" => "Remote Synchronisation",
        _ when this.IsSettingsSurface => "Local Configuration + Security/Storage State + Future Hosted Configuration",
        "Settings" => "Local Workflow Overlay + Remote Synchronisation",
        _ => "Local Accounting Projection"
    };

    /// <summary>
    /// Payroll sections get a fixed sentence. Every other section joins CapabilityState and
    /// DataLayer: Title "Dashboard" gives "Capability: Projection. Layer: Local Accounting
    /// Projection."
    /// </summary>
    public string CapabilityDisclosure => this.IsPayrollSurface
        ? "Capability: read-only payroll review. Layer: payroll workspace with masked sensitive data; editing and write-back are not available in this phase."
        : this.IsSettingsSurface
            ? $"Capability: {this.CapabilityState}. Layer: {this.DataLayer}."
            : $"Capability: {this.CapabilityState}. Layer: {this.DataLayer}.";

    /// <summary>
    /// A three-way choice by surface. The payroll check runs first, so a section that is both a
    /// payroll and a settings surface gets the payroll text.
    /// </summary>
    public string InspectorHelpText => this.IsPayrollSurface
        ? "Payroll review, missing essentials, privacy, and available next steps."
        : this.IsSettingsSurface
            ? "Configuration status, planned actions, and local/hosted authority boundaries."
            : "Source history, audit trail, sync mapping, and validation notes";

    /// <summary>
    /// avares URIs load assets embedded in the Jalsavo.App assembly, so renaming the assembly
    /// or moving the files breaks these paths. Payroll surfaces reuse the contacts icon, and
    /// unmatched titles get the dashboard icon.
    /// </summary>
    public string IconPath => this.Title switch
    {
        "Dashboard" => "avares://Jalsavo.App/Assets/OperationalIcons/dashboard.png",
        "Ledger" => "avares://Jalsavo.App/Assets/OperationalIcons/ledger.png",
        "Customers" or "Quotes" or "Sales" or "Credit Notes" or "Payments Received" or "Recurring Invoices" or "Sales Reports" => "avares://Jalsavo.App/Assets/OperationalIcons/sales.png",
        "Purchases" or "Suppliers" or "Payments Made" or "Purchase Orders" or "Recurring Bills" or "Supplier Credits" or "Purchase Reports" => "avares://Jalsavo.App/Assets/OperationalIcons/purchases.png",
        "Banking" => "avares://Jalsavo.App/Assets/OperationalIcons/banking.png",
        "Contacts" => "avares://Jalsavo.App/Assets/OperationalIcons/contacts.png",
        "Inventory" or "Items" or "Units of Measure" or "Products & Services" or "Price Lists" or "Categories" => "avares://Jalsavo.App/Assets/OperationalIcons/items.png",
        "Tasks" or "Time Entries" or "Project Reports" or "Project Invoices" or "Projects" when this.IsProjectSurface => "avares://Jalsavo.App/Assets/OperationalIcons/projects.png",
        "Fixed Assets" => "avares://Jalsavo.App/Assets/OperationalIcons/fixed-assets.png",
        _ when this.IsPayrollSurface => "avares://Jalsavo.App/Assets/OperationalIcons/contacts.png",
        "Evidence" or "Reports" => "avares://Jalsavo.App/Assets/OperationalIcons/reports.png",
        "Sync" => "avares://Jalsavo.App/Assets/OperationalIcons/sync.png",
        _ when this.IsSettingsSurface => "avares://Jalsavo.App/Assets/OperationalIcons/settings.png",
        "Settings" => "avares://Jalsavo.App/Assets/OperationalIcons/settings.png",
        _ => "avares://Jalsavo.App/Assets/OperationalIcons/dashboard.png"
    };

    /// <summary>
    /// Ordered like the other title switches. Project titles need IsProjectSurface, and payroll
    /// sections go to PayrollPrimaryActionLabel. Keys under "Settings:" go to
    /// SettingsPrimaryActionLabel, which matches on Title. A "Settings:Backups" section titled
    /// "Backups" gets "Backup Now - Planned", while a section keyed plain "Settings" gets "Backup -
    /// Not wired". Titles matching no arm get "Create - Not implemented".
    /// </summary>
    public string PrimaryActionLabel => this.Title switch
    {
        "Sales" => "New Invoice",
        "Purchases" => "New Bill",
        "Customers" => "New Customer",
        "Quotes" => "New Quote",
        "Credit Notes" => "New Credit Note",
        "Payments Received" => "Record Payment",
        "Recurring Invoices" => "New Recurring Invoice",
        "Sales Reports" => "Run Report",
        "Suppliers" => "New Supplier",
        "Purchase Orders" => "New PO",
        "Supplier Credits" => "New Supplier Credit",
        "Payments Made" => "Record Payment",
        "Recurring Bills" => "New Recurring Bill",
        "Purchase Reports" => "Run Report",
        "Ledger" => "New Journal",
        "Banking" => "Reconcile - Not implemented",
        "Contacts" => "New Contact",
        "Items" or "Products & Services" => "New Item",
        "Inventory" => "Stock Adjustment - Planned",
        "Price Lists" => "Import Price List - Planned",
        "Categories" => "New Local Category - Planned",
        "Units of Measure" => "New Unit - Planned",
        "Projects" when this.IsProjectSurface => "New Project - Planned",
        "Tasks" when this.IsProjectSurface => "New Task - Planned",
        "Time Entries" when this.IsProjectSurface => "New Time Entry - Planned",
        "Project Invoices" when this.IsProjectSurface => "Create Project Invoice - Planned",
        "Project Reports" when this.IsProjectSurface => "Run Project Report",
        "Fixed Assets" => "New Asset - Not implemented",
        _ when this.IsPayrollSurface => PayrollPrimaryActionLabel(this.Title),
        "Reports" => "Run Report - Not implemented",
        "Sync" => "Run Sync - Demo only",
        _ when this.IsSettingsSurface => SettingsPrimaryActionLabel(this.Title),
        "Settings" => "Backup - Not wired",
        _ => "Create - Not implemented"
    };

    /// <summary>
    /// This title list is separate from PrimaryActionLabel, so a new action needs an entry in both.
    /// Titles that have a label but no entry here, such as "Sales Reports" with "Run Report", stay
    /// disabled. The GardeVo entry compares the whole WorkspaceKey ordinally, so a section titled
    /// "GardeVo Connection" under any other key shows "Connect &amp; Download" but stays
    /// disabled.
    /// </summary>
    public bool IsPrimaryActionEnabled => this.WorkspaceKey == "Settings:GardeVo Connection" || this.Title is "Sales" or "Items" or "Purchases" or "Customers" or "Suppliers" or "Quotes" or "Ledger" or "Credit Notes" or "Payments Received" or "Purchase Orders" or "Recurring Bills" or "Supplier Credits" or "Payments Made" or "Recurring Invoices" or "Contacts" or "Products & Services";

    /// <summary>
    /// For titles that IsPrimaryActionEnabled turns on, this text describes what the action does,
    /// as with "Sales" and its overlay editor, rather than why it is unavailable. Settings text is
    /// chosen by Title, so the GardeVo description follows the title even where the full-key check
    /// in IsPrimaryActionEnabled fails.
    /// </summary>
    public string PrimaryActionUnavailableReason => this.Title switch
    {
        "Sales" => "Opens a local sales invoice overlay editor without mutating imported source evidence.",
        "Purchases" => "Opens a local supplier bill overlay editor without mutating imported source evidence.",
        "Customers" => "Creates a local customer overlay without mutating imported contact evidence.",
        "Quotes" => "Opens a local quote overlay editor without mutating imported quote evidence.",
        "Credit Notes" => "Creates a local customer credit-note intent overlay. Posting and allocation remain Phase 6 workflows.",
        "Payments Received" => "Creates a local payment-received intent overlay. Allocation and posting remain Phase 6 workflows.",
        "Recurring Invoices" => "Opens a local recurring invoice template overlay editor without mutating imported template evidence.",
        "Sales Reports" => "Select a sales report row to open a completed harness route or an explicit harness-pending dialog. Export/date filters remain planned where the harness has not implemented them.",
        "Suppliers" => "Creates a local supplier overlay without mutating imported contact evidence.",
        "Purchase Orders" => "Opens a local purchase order overlay editor without mutating imported purchase order evidence. Conversion to bill remains planned.",
        "Supplier Credits" => "Creates a local supplier-credit intent overlay. Posting and allocation remain Phase 6 workflows.",
        "Payments Made" => "Creates a local payment-made intent overlay. Allocation and posting remain Phase 6 workflows.",
        "Recurring Bills" => "Opens a local recurring bill template overlay editor without mutating imported template evidence.",
        "Purchase Reports" => "Unavailable purchase reports explain their missing report support.",
        "Ledger" => "Opens a local balanced manual journal editor. Posting writes immutable ledger entries.",
        "Banking" => "Payment allocation and reconciliation are not implemented yet.",
        "Contacts" => "Creates a local contact overlay. Imported contacts can be edited only through local overlay revisions.",
        "Items" or "Products & Services" => "Creates local item overlays and editable item default revisions without mutating imported item evidence.",
        "Inventory" => "Stock adjustment is planned; this surface only projects item catalogue stock-tracking evidence and usage.",
        "Price Lists" => "Price-list import/export and pricing history are planned; current defaults and local price overlays are visible.",
        "Categories" => "Local category overlays are planned; this surface shows honest source/projection classification only.",
        "Units of Measure" => "Formal unit management is planned; this surface derives unit hints from available item and line projections.",
        "Projects" when this.IsProjectSurface => "Local project creation is planned; this surface shows imported project/job-costing evidence and projections.",
        "Tasks" when this.IsProjectSurface => "Local task management is planned; imported project tasks remain read-only evidence.",
        "Time Entries" when this.IsProjectSurface => "Local time capture is planned; imported time entries remain read-only evidence.",
        "Project Invoices" when this.IsProjectSurface => "Project invoice creation waits for billing workflow, posting support, and invoice allocation rules.",
        "Project Reports" when this.IsProjectSurface => "Unavailable project reports explain missing data or missing report support.",
        _ when this.IsPayrollSurface => "Payroll workflows are planned. Imported payroll evidence is browse-only, sensitive fields are masked by default, and local notes/review are overlay-only boundaries until Jalsavo payroll commands exist.",
        "Reports" => "Report rows open harness routes, pending dialogs, or unavailable dialogs. Export, date filters, and rich statements are implemented only by completed harnesses.",
        "Sync" => "The current sync controls use fake clients only; live Xero sync is not implemented yet.",
        _ when this.IsSettingsSurface => SettingsPrimaryActionUnavailableReason(this.Title),
        "Settings" => "Backup/restore services exist, but the desktop settings workflow is not wired yet.",
        _ => "This workflow is not implemented yet."
    };

    /// <summary>
    /// One status line per title, in the same arm order as the other switches. The five project
    /// titles share one sentence under the IsProjectSurface guard. Every settings-surface title
    /// shares a single sentence, with no per-title helper.
    /// </summary>
    public string SurfaceStatus => this.Title switch
    {
        "Dashboard" => "Dashboard is read-only and operational for imported demo status.",
        "Sales" => "Imported finalised invoices open in the read-only invoice viewer. New Invoice and draft/submitted source rows open a local overlay draft editor with explicit source/local/sync state.",
        "Purchases" => "Imported supplier bills are browse-only. New Bill opens a local overlay draft editor with explicit source/local/sync state.",
        "Customers" => "Customer rows are projections from imported contacts and sales activity. New Customer creates a local overlay row.",
        "Quotes" => "Quote import surface is present. Empty source snapshots are explained without creating fake quote workflows.",
        "Credit Notes" => "Imported customer credit notes are read-only evidence. New credit-note creation waits for local lifecycle and posting support.",
        "Payments Received" => "Imported received payments and invoice allocations are projections. Recording payments waits for payment allocation/posting.",
        "Recurring Invoices" => "Imported repeating invoice templates are browsable when present; new recurring invoices are planned.",
        "Sales Reports" => "Sales report cards open completed harness routes or explicit harness-pending dialogs. Export/date filters and posted-ledger desktop binding remain planned where the harness has not implemented them.",
        "Suppliers" => "Supplier rows are projections from imported contacts and purchase activity. New Supplier creates a local overlay row.",
        "Purchase Orders" => "Imported purchase orders open in the read-only purchase order viewer. New PO opens a local overlay draft editor; conversion to bill remains planned.",
        "Supplier Credits" => "Supplier credit surface is present; explicit payable-credit workflow is planned unless source evidence exists.",
        "Payments Made" => "Imported outgoing payments and bill allocations are projections. Recording payments waits for payment allocation/posting.",
        "Recurring Bills" => "Recurring bill import surface is present and explains absent source data.",
        "Purchase Reports" => "Purchase report cards disclose available projection or planned state.",
        "Ledger" => "Imported ledger browse is real. New Journal opens a balanced local manual journal overlay editor.",
        "Banking" => "Imported bank evidence remains read-only. Local review, classification, match, unmatch, transfer, split, and reconciliation decisions are stored as auditable overlays.",
        "Contacts" => "Imported contacts are read-only source evidence. Edit Contact and New Contact create local overlay revisions beside source evidence.",
        "Items" or "Products & Services" => "Imported items are read-only source evidence. Local notes, review state, and editable default drafts persist as item overlays; description-only invoice and bill lines remain valid.",
        "Inventory" => "No stock quantity data is present in this source snapshot. Items may still be used as products/services on invoices and bills.",
        "Price Lists" => "Current item price defaults are projections from source items plus local editable default overlays. Full price-list management is planned.",
        "Categories" => "No source item categories were imported as a first-class model. Local item categories can be added once category overlays are enabled.",
        "Units of Measure" => "No formal units of measure were imported. Units shown here are derived from transaction line usage where available.",
        "Tasks" or "Time Entries" or "Project Reports" or "Project Invoices" or "Projects" when this.IsProjectSurface => "Projects is a project/job-costing projection surface. Imported projects, tasks, time entries, and explicit invoice links are read-only; local project workflows, billing, posting, and sync push remain planned.",
        _ when this.IsPayrollSurface => "Payroll is a locked-down evidence-first workspace. Imported payroll evidence is read-only; sensitive identifiers, pay, bank, tax, address, and payslip fields are masked by default and reveals are audited.",
        "Reports" => "Report rows open harness routes, pending dialogs, or unavailable dialogs. Export, date filters, and rich statements remain planned where a harness has not implemented them.",
        "Sync" => "Sync uses fake clients only. No live Xero tenant connection is active.",
        _ when this.IsSettingsSurface => "Settings balustrade is route-complete. This page is a capability-honest configuration stub; editable persistence and destructive actions remain disabled until their owning slice lands.",
        "Settings" => "Settings are browse-only. Backup/restore services are tested but not wired into this shell.",
        _ => "This surface is browse-only until its workflow milestone."
    };

    /// <summary>
    /// Here the "Ledger", "Sync" and "Reports" arms sit after the payroll arm, so a payroll-module
    /// section titled "Ledger" gets the payroll summary. "Dashboard" has no arm; unless it is a
    /// payroll or settings surface, it falls to the default "Open validation" text. The five
    /// project arms return identical text, each with its own IsProjectSurface guard.
    /// </summary>
    public string ValidationSummary => this.Title switch
    {
        "Sales" => "Sales validation: invoice account, tax rate, payment allocation, sent state, source evidence, and customer mapping checks.",
        "Purchases" => "Purchase validation: supplier bill account, tax rate, due date, and payment allocation checks.",
        "Customers" => "Customer validation: source contact identity, sales activity, open invoices, overdue amounts, and duplicate-name safety.",
        "Suppliers" => "Supplier validation: source contact identity, purchase activity, open bills, overdue amounts, and duplicate-name safety.",
        "Credit Notes" or "Supplier Credits" => "Credit validation: allocations, remaining credit, source evidence, and planned lifecycle rules.",
        "Payments Received" or "Payments Made" => "Payment validation: imported allocation evidence is view-only until local posting exists.",
        "Purchase Orders" => "Purchase order validation: supplier, order date, delivery date, line/tax/totals, source evidence, and planned conversion-to-bill boundaries.",
        "Recurring Bills" or "Quotes" or "Recurring Invoices" => "Import-surface validation: absent source data is shown honestly.",
        "Sales Reports" => "Report validation: sales report cards must disclose imported-source projection basis, workflow boundary, and planned export/posting-ledger binding.",
        "Purchase Reports" => "Report validation: cards must disclose projection/planned state before opening.",
        "Banking" => "Banking validation: unreconciled rows, duplicate references, and allocation mismatches.",
        "Contacts" => "Contact validation: duplicate names allowed; identity matching must use source ids and evidence.",
        "Items" or "Products & Services" => "Item validation: source item codes are not accounting truth; account/tax defaults can be overlaid locally and description-only lines stay valid.",
        "Inventory" => "Inventory validation: stock quantities and stock adjustments require a future inventory posting model.",
        "Price Lists" => "Pricing validation: current source defaults are visible; price-list import/history workflows are planned.",
        "Categories" => "Category validation: source categories are absent; projected classification is not a posted accounting dimension.",
        "Units of Measure" => "Unit validation: derived units are projections and do not create formal unit records.",
        "Projects" when this.IsProjectSurface => "Project validation: source identity, project-task-time links, billing availability, mapping state, and local overlay capability are explicit boundaries.",
        "Tasks" when this.IsProjectSurface => "Project validation: source identity, project-task-time links, billing availability, mapping state, and local overlay capability are explicit boundaries.",
        "Time Entries" when this.IsProjectSurface => "Project validation: source identity, project-task-time links, billing availability, mapping state, and local overlay capability are explicit boundaries.",
        "Project Invoices" when this.IsProjectSurface => "Project validation: source identity, project-task-time links, billing availability, mapping state, and local overlay capability are explicit boundaries.",
        "Project Reports" when this.IsProjectSurface => "Project validation: source identity, project-task-time links, billing availability, mapping state, and local overlay capability are explicit boundaries.",
        _ when this.IsPayrollSurface => "Payroll validation: source evidence, snapshot/import batch, employee identity, bank/tax/pay-template evidence, masking, reveal audit, local review overlay, mapping state, and planned payroll commands are explicit boundaries.",
        "Ledger" => "Ledger validation: journals must balance before posting and report projection.",
        "Sync" => "Sync validation: Xero mapping and conflict checks stay in the sidecar module.",
        "Reports" => "Report validation: reports read from ledger projections, not screen totals.",
        _ when this.IsSettingsSurface => "Settings validation: configuration stubs must disclose planned actions, local override boundaries, and unavailable mode-specific behavior.",
        "Settings" => "Company-file validation: backups, local storage, and credentials remain explicit.",
        _ => "Open validation: tax mapping review, tracking option review, and source contact identity check."
    };

    /// <summary>
    /// Matches on Title, not on the key, and is called only from the settings-surface arm of
    /// CapabilityState. Titles not listed, such as "Currencies" or "Backups", get the generic stub
    /// text.
    /// </summary>
    private static string SettingsCapabilityState(string title) => title switch
    {
        "Storage" or "Diagnostics" => "Configuration status + Planned actions",
        "Security" => "Configuration stub + Planned security workflows",
        "Users & Access" => "Local role authority stub + Planned hosted access",
        "Company" => "Imported source + Local override stub",
        "Templates" or "Document Layouts" => "Document configuration stub + Planned persistence",
        _ => "Configuration stub + Planned workflow"
    };

    /// <summary>
    /// "GardeVo Connection" is the only label here without a "Planned" suffix, matching the one
    /// settings key that IsPrimaryActionEnabled turns on. The match here is by Title, but enabling
    /// checks the full key.
    /// </summary>
    private static string SettingsPrimaryActionLabel(string title) => title switch
    {
        "Company" => "Save Company Settings - Planned",
        "Users & Access" => "Add User - Planned",
        "Currencies" => "Refresh Rates - Planned",
        "Tax Settings" => "Validate Tax Setup - Planned",
        "Numbering" => "Preview Numbers - Planned",
        "Templates" => "New Template - Planned",
        "Document Layouts" => "Preview Layout - Planned",
        "Security" => "Configure MFA - Planned",
        "GardeVo Connection" => "Connect & Download",
        "Backups" => "Backup Now - Planned",
        "Storage" => "Check Integrity - Planned",
        "Diagnostics" => "Run Diagnostics - Planned",
        _ => "Save Settings - Planned"
    };

    /// <summary>
    /// Supplies per-title reason text for settings surfaces and is called from
    /// PrimaryActionUnavailableReason. The "GardeVo Connection" entry describes the dialog that the
    /// enabled action opens rather than giving a reason. Unlisted titles get the generic
    /// persistence sentence.
    /// </summary>
    private static string SettingsPrimaryActionUnavailableReason(string title) => title switch
    {
        "Company" => "Company profile and accounting setting persistence are planned. Imported source identity remains read-only.",
        "Users & Access" => "Local user/role persistence and hosted invites are planned. Xero users are imported evidence only.",
        "Currencies" => "Exchange-rate provider integration and multi-currency posting support are planned.",
        "Tax Settings" => "Tax setup persistence and validation blockers land with posting/tax workflow slices.",
        "Numbering" => "Durable Jalsavo sequence allocation and collision validation land with posting and numbering slices.",
        "Templates" => "Template persistence and broader renderer binding are planned. Existing document renderers remain workflow-owned.",
        "Document Layouts" => "Layout profiles and renderer preview binding are planned.",
        "Security" => "MFA, passkeys, SSO modes, export passwords, and encryption are planned until platform support is wired.",
        "GardeVo Connection" => "Opens the GardeVo connection dialog to attach this company file and download the initial Jalsavo export.",
        "Backups" => "Backup/restore services are not wired into the desktop Settings workflow yet.",
        "Storage" => "Compact, integrity check, move location, cache clear, and manifest export are planned.",
        "Diagnostics" => "Diagnostics export waits for redaction-safe bundle generation.",
        _ => "Settings persistence is planned for a later slice."
    };

    /// <summary>
    /// Payroll labels are keyed by page title within the payroll module. "Bank Accounts" is the one
    /// label marked "Read-only" rather than "Planned", and unknown titles get "Payroll Action -
    /// Planned". None of the titles listed here appear in the title list of IsPrimaryActionEnabled.
    /// </summary>
    private static string PayrollPrimaryActionLabel(string title) => title switch
    {
        "Overview" => "Review Payroll Evidence - Planned",
        "Employees" => "New Employee - Planned",
        "Bank Accounts" => "Review Bank Details - Read-only",
        "Salary & Wages" => "Edit Wage - Planned",
        "Leave Applications" => "New Leave Request - Planned",
        "Pay Runs" => "New Pay Run - Planned",
        "Payslips" => "Create Payslip - Planned",
        "Pay Templates" => "Edit Pay Template - Planned",
        "Pay Items" => "New Pay Item - Planned",
        "Next Pay Day" => "Create Pay Run - Planned",
        "Timesheets" => "New Timesheet - Planned",
        "Calendars" => "Edit Payroll Calendar - Planned",
        "Super Funds" => "Manage Super Fund - Planned",
        "Payroll Settings" => "Edit Payroll Settings - Planned",
        "Payroll Reports" => "Run Payroll Report - Planned",
        _ => "Payroll Action - Planned"
    };

    /// <summary>
    /// This title list is separate from the one in IsPrimaryActionEnabled. "Customers", "Contacts"
    /// and "Credit Notes", for example, have an enabled action but no draft workflow here. Matching
    /// is by Title only, with no key or module check.
    /// </summary>
    public bool HasDraftWorkflow => this.Title is "Sales" or "Purchases" or "Quotes" or "Ledger" or "Purchase Orders" or "Recurring Bills" or "Recurring Invoices";
}
