/*
 * Turns one GardeVo import result into the full set of workspace sections the app's navigation
 * shows, keyed by section title. BuildSections first derives shared ledger data (journal
 * validation, a trial balance and a single-account general ledger) and id-to-label lookups for
 * contacts and accounts. It then builds fourteen top-level sections whose rows, metrics and
 * inspector events read from the import and those derived values. Once that dictionary exists,
 * submenu helpers are handed it together with the same derived values, so every screen reads one
 * set of computed figures.
 */
using System.Collections.ObjectModel;
using Jalsavo.Import.GardeVo;
using Jalsavo.Reporting;

namespace Jalsavo.App.ViewModels;
public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// In this method the result is only read. Each call creates its own LedgerReportBuilder,
    /// lookups and dictionary, so two calls share no state created here.
    /// </summary>
    public static Dictionary<string, WorkspaceSectionViewModel> BuildSections(
        GardeVoImportResult result)
    {
        // One builder serves all three ledger computations below. Their outputs are computed once
        // and handed to the dashboard, ledger, report and submenu builders instead of being
        // recomputed for each section.
        var builder = new LedgerReportBuilder();
        // Journal validation sets the Ledger inspector status. It shows "OK" only when
        // UnbalancedJournals is zero and "Review" otherwise, while BalancedJournals and
        // TotalJournals give the "x of y journals balanced" text. It also feeds the dashboard
        // cards, dashboard rows, import inspector events and the ledger submenus.
        var journalValidation = builder.ValidateJournals(result.Journals);
        // The trial balance feeds the Ledger "Variance" metric and the Reports "Balanced"/"Review"
        // metric, which follows IsBalanced. It is also passed to the dashboard, account, report,
        // banking-submenu and ledger-submenu builders.
        var trialBalance = builder.BuildTrialBalance(result.Journals);
        // This general ledger is built for the receivable account code "610" only. The same result
        // is passed to the report and ledger submenus, so those drilldowns show the one account.
        var accountsReceivable = builder.BuildGeneralLedger(result.Journals, "610");

        // Maps a remote contact id to a display name for invoice and bank rows. Contacts with no
        // XeroId are left out, and grouping before ToDictionary keeps a repeated id from throwing.
        // The first contact in import order wins, so when two contacts share one id, the later
        // one's name is never shown. SafeText is given "Unknown contact" as its fallback label.
        var contactsByImportedXeroId = result.Contacts
            .Where(contact => contact.XeroId != null)
            .GroupBy(contact => contact.XeroId!.Value)
            .ToDictionary(
                group => group.Key,
                group => SafeText(group.First().Name, "Unknown contact"));

        // Maps a remote account id to a "code name" label for bank rows, taking the first account
        // per id as the contact lookup does. The name's fallback is an empty string, and Trim then
        // removes the joining space. For example, code "200" with an empty name part yields "200"
        // rather than "200 ", while code "200" with name "Sales" yields "200 Sales".
        var accountsByImportedXeroId = result.Accounts
            .Where(account => account.XeroId != null)
            .GroupBy(account => account.XeroId!.Value)
            .ToDictionary(
                group => group.Key,
                group =>
                    ($"{SafeText(group.First().Code, "Account")} " +
                    SafeText(group.First().Name, string.Empty)).Trim());

        // Payments are indexed by invoice id once here. The index is shared by the Sales and
        // Purchases rows and by their submenus, so every invoice list reads the same payment view.
        var invoicePayments = BuildAuthorisedPaymentsByInvoiceId(result.Payments);
        // The same cards value is passed to every top-level section except Payroll, which builds
        // its own cards from the result. It is also passed to each submenu helper below.
        var dashboardCards = BuildDashboardCards(result, trialBalance, journalValidation);
        // Only the Dashboard uses these events. Every other top-level section lists its own fixed
        // inspector events.
        var inspectorEvents = BuildImportInspectorEvents(result, journalValidation);

        // Each of the fourteen sections is built from a title, heading, description, inspector
        // title, cards, rows, metrics and inspector events. Ledger, Sales, Purchases, Banking,
        // Contacts and Items also name their workspace, rail and list harnesses, row-open
        // behavior, empty-state text and bulk-action model; the other eight omit these arguments
        // and take the constructor's defaults. Sales and Purchases filter invoices on Type
        // "ACCREC" or "ACCPAY", ignoring case, so an invoice of any other type shows in neither
        // list. Their amount metrics count a missing AmountDue as 0. ToDictionary keyed by Title
        // throws on a duplicate title, so any added section needs a unique one.
        var sections = new[]
        {
            new WorkspaceSectionViewModel(
            "Dashboard",
            "Local ledger workstation",
            "Current company file, ledger readiness, import evidence, validation tasks, and sync sidecar state.",
            "Source history and audit trail",
            dashboardCards,
            BuildDashboardRows(result, trialBalance, journalValidation),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Company file", SafeText(result.Metadata?.CompanyName ?? result.Organisation?.Name, "Demo Company (AU)")),
                new("Local status", "Imported and browsable"),
                new("Evidence", $"{result.SourceSnapshots.Count:N0} preserved source snapshots"),
                new("Xero role", "Optional sync sidecar")
            },
            inspectorEvents),
            new WorkspaceSectionViewModel(
            "Ledger",
            "Chart of accounts and trial balance",
            "Imported accounts with trial-balance balances, journal evidence, and balance validation.",
            "Ledger evidence",
            dashboardCards,
            BuildAccountRows(result, trialBalance),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Accounts", $"{result.Accounts.Count:N0} imported"),
                new("Journals", $"{journalValidation.TotalJournals:N0} imported"),
                new("Journal lines", $"{result.ImportedJournalLineCount:N0} imported"),
                new("Variance", Money(trialBalance.Variance))
            },
            new ObservableCollection<InspectorEventViewModel>
            {
                new("Validation", $"{journalValidation.BalancedJournals:N0} of {journalValidation.TotalJournals:N0} journals balanced", journalValidation.UnbalancedJournals == 0 ? "OK" : "Review"),
                new("Source", "Account and journal source payloads are preserved for drilldown", "Trace"),
                new("Audit", "Posted ledger records remain append-only once authorised", "Rule")
            },
            DeclaredWorkspaceHarness: WorkspaceHarnessKind.Register,
            DeclaredRailHarness: OperationsRailHarnessKind.SelectionRail,
            DeclaredListHarness: ListHarnessKind.RegisterList,
            DeclaredRowOpenBehavior: RowOpenBehaviorKind.OpenEntityWorkspace,
            DeclaredEmptyState: "No chart of accounts records are available.",
            DeclaredBulkActionModel: BulkActionModelKind.SelectionActions),
            new WorkspaceSectionViewModel(
            "Sales",
            "Sales invoice list",
            "Customer invoices, receipt state, authorisation, and Xero push readiness.",
            "Invoice inspector",
            dashboardCards,
            BuildInvoiceRows(result.Invoices.Where(invoice =>
                string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase)), contactsByImportedXeroId, invoicePayments, "INV"),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Sales invoices", $"{result.Invoices.Count(invoice => string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase)):N0} imported"),
                new("Open amount", Money(result.Invoices.Where(invoice => string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase)).Sum(invoice => invoice.AmountDue ?? 0))),
                new("Line evidence", "Account, tax, and tracking kept at line level"),
                new("Sync", "Push mapping appears only in sidecar surfaces")
            },
            new ObservableCollection<InspectorEventViewModel>
            {
                new("Source", "Invoice XML snapshot available for selected imported rows", "Trace"),
                new("Xero mapping", "Remote invoice ids are integration metadata, not local identity", "Boundary"),
                new("Validation", "Draft/post validation will block missing account and tax mapping", "Ready")
            },
            DeclaredWorkspaceHarness: WorkspaceHarnessKind.Register,
            DeclaredRailHarness: OperationsRailHarnessKind.SelectionRail,
            DeclaredListHarness: ListHarnessKind.DocumentList,
            DeclaredRowOpenBehavior: RowOpenBehaviorKind.OpenDocumentDetail,
            DeclaredEmptyState: "No sales invoices are available.",
            DeclaredBulkActionModel: BulkActionModelKind.SelectionActions),
            new WorkspaceSectionViewModel(
            "Purchases",
            "Bills list",
            "Supplier bills, due dates, allocations, and payment readiness.",
            "Bill inspector",
            dashboardCards,
            BuildInvoiceRows(result.Invoices.Where(invoice =>
                string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase)), contactsByImportedXeroId, invoicePayments, "BILL"),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Bills", $"{result.Invoices.Count(invoice => string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase)):N0} imported"),
                new("Amount due", Money(result.Invoices.Where(invoice => string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase)).Sum(invoice => invoice.AmountDue ?? 0))),
                new("Approvals", "Local workflow before posting"),
                new("Sync", "Pull before push")
            },
            new ObservableCollection<InspectorEventViewModel>
            {
                new("Source", "Supplier bill source payload preserved", "Trace"),
                new("Audit", "Bill edits preserve revision history before posting", "Rule")
            },
            DeclaredWorkspaceHarness: WorkspaceHarnessKind.Register,
            DeclaredRailHarness: OperationsRailHarnessKind.SelectionRail,
            DeclaredListHarness: ListHarnessKind.DocumentList,
            DeclaredRowOpenBehavior: RowOpenBehaviorKind.OpenDocumentDetail,
            DeclaredEmptyState: "No bills are available.",
            DeclaredBulkActionModel: BulkActionModelKind.SelectionActions),
            new WorkspaceSectionViewModel(
            "Banking",
            "Bank transactions",
            "Imported bank transactions, reconciliation state, source contacts, and evidence links.",
            "Bank transaction evidence",
            dashboardCards,
            BuildBankRows(result.BankTransactions, contactsByImportedXeroId, accountsByImportedXeroId),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Bank transactions", $"{result.BankTransactions.Count:N0} imported"),
                new("Reconciled", $"{result.BankTransactions.Count(transaction => transaction.IsReconciled):N0} marked reconciled"),
                new("Unreconciled", $"{result.BankTransactions.Count(transaction => !transaction.IsReconciled):N0} needs review"),
                new("Evidence", "Source row preserved")
            },
            new ObservableCollection<InspectorEventViewModel>
            {
                new("Source", "Bank transaction source payload preserved", "Trace"),
                new("Validation", "Unmatched bank rows become reconciliation tasks", "Queue")
            },
            DeclaredWorkspaceHarness: WorkspaceHarnessKind.ReviewQueue,
            DeclaredRailHarness: OperationsRailHarnessKind.QueueRail,
            DeclaredListHarness: ListHarnessKind.WorkQueueList,
            DeclaredRowOpenBehavior: RowOpenBehaviorKind.LoadReviewPane,
            DeclaredEmptyState: "No bank transactions are available.",
            DeclaredBulkActionModel: BulkActionModelKind.BatchWorkflow),
            new WorkspaceSectionViewModel(
            "Contacts",
            "Contact list",
            "Customers, suppliers, local revisions, and source-system identity.",
            "Contact history",
            dashboardCards,
            BuildContactRows(result),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Contacts", $"{result.Contacts.Count:N0} imported"),
                new("Customers", $"{result.Contacts.Count(contact => contact.IsCustomer):N0} marked customer"),
                new("Suppliers", $"{result.Contacts.Count(contact => contact.IsSupplier):N0} marked supplier"),
                new("Identity rule", "Never match on name alone")
            },
            new ObservableCollection<InspectorEventViewModel>
            {
                new("Audit", "Contact create/update workflows write audit events", "Ready"),
                new("Xero mapping", "ContactID is remote identity metadata", "Rule"),
                new("Validation", "Duplicate names are allowed", "OK")
            },
            DeclaredWorkspaceHarness: WorkspaceHarnessKind.Register,
            DeclaredRailHarness: OperationsRailHarnessKind.SelectionRail,
            DeclaredListHarness: ListHarnessKind.RegisterList,
            DeclaredRowOpenBehavior: RowOpenBehaviorKind.OpenEntityWorkspace,
            DeclaredEmptyState: "No contacts are available.",
            DeclaredBulkActionModel: BulkActionModelKind.SelectionActions),
            new WorkspaceSectionViewModel(
            "Items",
            "Items catalogue",
            "Products, service items, default accounts, tax defaults, usage, and local overlay drafts.",
            "Item inspector",
            dashboardCards,
            BuildItemRows(result),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Items", $"{result.Items.Count:N0} imported"),
                new("Purchase defaults", $"{result.Items.Count(item => !string.IsNullOrWhiteSpace(item.PurchaseAccountCode)):N0} with account"),
                new("Sales defaults", $"{result.Items.Count(item => !string.IsNullOrWhiteSpace(item.SalesAccountCode)):N0} with account"),
                new("Description-only lines", "Valid for invoices and bills")
            },
            new ObservableCollection<InspectorEventViewModel>
            {
                new("Source", "Item source fields are preserved", "Trace"),
                new("Overlay", "Notes, review state, and editable defaults persist locally", "Overlay"),
                new("Validation", "Default account and tax mapping drive document entry; description-only lines remain valid", "Ready")
            },
            DeclaredWorkspaceHarness: WorkspaceHarnessKind.Register,
            DeclaredRailHarness: OperationsRailHarnessKind.SelectionRail,
            DeclaredListHarness: ListHarnessKind.RegisterList,
            DeclaredRowOpenBehavior: RowOpenBehaviorKind.OpenEntityWorkspace,
            DeclaredEmptyState: "No items are available.",
            DeclaredBulkActionModel: BulkActionModelKind.SelectionActions),
            new WorkspaceSectionViewModel(
            "Projects",
            "Project workbench",
            "Project, task, and time-entry surfaces are reserved for local workflow modelling.",
            "Project inspector",
            dashboardCards,
            BuildSectionRows(result, "Projects", "PROJ", "Project"),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Source section", SectionCount(result, "Projects")),
                new("Tasks", SectionCount(result, "ProjectTasks")),
                new("Time entries", SectionCount(result, "ProjectTimeEntries"))
            },
            new ObservableCollection<InspectorEventViewModel>
            {
                new("Source", "Project source sections are detected before full typed models", "Staged"),
                new("Xero Projects", "Optional API surface after core accounting workflows", "Later")
            }),
            new WorkspaceSectionViewModel(
            "Fixed Assets",
            "Fixed asset register",
            "Asset snapshots, details, depreciation status, and source evidence.",
            "Asset inspector",
            dashboardCards,
            BuildSectionRows(result, "FixedAssetSnapshots", "FA", "Fixed asset"),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Asset snapshots", SectionCount(result, "FixedAssets")),
                new("Asset details", SectionCount(result, "FixedAssetDetails")),
                new("Depreciation", "Planning workspace")
            },
            new ObservableCollection<InspectorEventViewModel>
            {
                new("Source", "Fixed asset detail payload can be preserved from backup sections", "Trace"),
                new("Accounting", "Depreciation posts through ledger workflows later", "Rule")
            }),
            new WorkspaceSectionViewModel(
                "Payroll",
                "Payroll overview",
                "Locked-down payroll evidence, operational review state, and planned payroll authoring boundaries.",
                "Payroll inspector",
                BuildPayrollCards(result),
                BuildPayrollOverviewRows(result),
                PayrollMetrics(result, "Payroll overview"),
                StandardInspector(
                    "Payroll",
                    "Imported payroll rows are read-only source evidence when present; sensitive fields are masked by default.",
                    "Payroll creation, approval, posting, and sync are planned.")),
            new WorkspaceSectionViewModel(
            "Evidence",
            "Evidence workspace",
            "Snapshots, timelines, change events, audit history, attachments, evidence packs, and historical reconstruction.",
            "Temporal evidence",
            dashboardCards,
            new ObservableCollection<WorkItemRowViewModel>
            {
                new("SNAPSHOTS", "Source snapshots", "Temporal evidence", $"{result.SourceSnapshots.Count:N0} preserved", "Ready", "success"),
                new("TIMELINE", "Entity timeline", "History", "Current projection", "Planned", "sync"),
                new("PACKS", "Evidence packs", "Export", "Source + overlays", "Planned", "warning")
            },
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Snapshots", $"{result.SourceSnapshots.Count:N0} preserved"),
                new("Truth layer", "Temporal evidence graph"),
                new("Source rule", "Snapshots immutable"),
                new("Current view", "Projection from evidence and overlays")
            },
            new ObservableCollection<InspectorEventViewModel>
            {
                new("Rule", "Historical reconstruction resolves state as of the selected instant", "Truth"),
                new("Evidence packs", "Source snapshots, overlays, renders, and attachments stay linked", "Planned")
            }),
            new WorkspaceSectionViewModel(
            "Reports",
            "Reports overview",
            "Core accounting reports, ageing, tax, and statement reports read from ledger projections and shared report harnesses.",
            "Report evidence",
            dashboardCards,
            BuildReportRows(result, trialBalance, accountsReceivable),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Truth source", "Posted ledger"),
                new("Trial balance", trialBalance.IsBalanced ? "Balanced" : "Review"),
                new("Core accounting reports", "5 available harnesses"),
                new("Tax summary", $"{result.TaxRates.Count:N0} imported tax rates")
            },
            new ObservableCollection<InspectorEventViewModel>
            {
                new("Rule", "Reports never calculate from screens alone", "Accounting"),
                new("Source", "Report drilldown uses journal source evidence", "Trace")
            }),
            new WorkspaceSectionViewModel(
            "Sync",
            "Sync health",
            "Xero is a sidecar: connection, cursors, mappings, conflicts, retries, and webhooks.",
            "Sync sidecar",
            dashboardCards,
            BuildSyncRows(result),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Role", "Optional cloud sync"),
                new("Imported remote IDs", $"{result.SourceSnapshots.Count(snapshot => snapshot.XeroId != null):N0} source records"),
                new("Push outbox", "0 pending"),
                new("Conflicts", "Review inbox later")
            },
            new ObservableCollection<InspectorEventViewModel>
            {
                new("Xero", "Appears here, not as the product model", "Boundary"),
                new("Cursors", "Per-endpoint pull cursors protect incremental sync", "Rule"),
                new("Webhooks", "Need public HTTPS relay or hosted companion", "Later")
            }),
            new WorkspaceSectionViewModel(
            "Settings",
            "Settings and company file",
            "Local file operations, backup, restore, team connection, and preferences.",
            "Company file operations",
            dashboardCards,
            new ObservableCollection<WorkItemRowViewModel>
            {
                new("FILE", SafeText(result.Metadata?.CompanyName, "Demo Company (AU)"), "Local package", "Open", "Ready", "success"),
                new("BACKUP", result.SourceFileName, "Imported source", ShortChecksum(result.SourceChecksumSha256), "Preserved", "success"),
                new("USERS", "Users & Access", "Local owner", "Owner", "Local mode", "success"),
                new("TEAM", "Team server", "Networked mode", "Disconnected", "Requires server", "sync")
            },
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Storage", "Local-first company file"),
                new("Mode", "LocalSingleUser"),
                new("Users", "Local owner only"),
                new("Backups", "Local proxy deploy target active"),
                new("Secrets", "OS credential store later")
            },
            new ObservableCollection<InspectorEventViewModel>
            {
                new("Policy", "No secrets in plaintext config", "Required"),
                new("Company", "Company file switcher is shell-level context", "Ready"),
                new("Users & Access", "Team roles are planned: Owner, Admin, Accountant, Bookkeeper, ReadOnly, Auditor", "Planned"),
                new("Authority", "Team mode will route posting, numbering, audit, permissions, sync, and conflict resolution through Jalsavo Server/API", "Server-owned")
            })
        }.ToDictionary(section => section.Title);

        // Submenu sections are added only after the fourteen top-level sections are in the
        // dictionary. Each helper takes that same dictionary, along with the result and the shared
        // cards.
        AddContactSubmenuSections(sections, result, dashboardCards);
        // Item submenus take only the result and the cards, with no contact, payment or ledger
        // inputs.
        AddItemSubmenuSections(sections, result, dashboardCards);
        // Sales and purchase submenus reuse the contact-name lookup and the payment index built
        // above. Their rows therefore resolve names and payments the same way as the main Sales
        // and Purchases lists.
        AddSalesPurchaseSubmenuSections(sections, result, dashboardCards, contactsByImportedXeroId, invoicePayments);
        // Banking submenus get both id lookups plus the trial balance, so names and account labels
        // match those in the main Banking rows.
        AddBankingSubmenuSections(sections, result, dashboardCards, contactsByImportedXeroId, accountsByImportedXeroId, trialBalance);
        // Project submenus need only the result and the cards. The top-level Projects section
        // reads its rows and counts from named source sections of the result.
        AddProjectSubmenuSections(sections, result, dashboardCards);
        // Fixed asset submenus need only the result and the cards, like the top-level Fixed Assets
        // section, which reads its rows and counts from source sections.
        AddFixedAssetSubmenuSections(sections, result, dashboardCards);
        // Payroll submenus get the shared dashboard cards, although the top-level Payroll section
        // is built with its own payroll cards.
        AddPayrollSubmenuSections(sections, result, dashboardCards);
        // Settings submenus take plain strings rather than the result. The company name falls back
        // to "Demo Company (AU)" using Metadata alone, without the Organisation name the Dashboard
        // also tries. The same SourceFileName is passed twice with two different fallback labels,
        // and the checksum is shortened the same way as on the top-level Settings BACKUP row.
        SettingsWorkspaceFactory.AddSettingsSubmenuSections(
            sections,
            SafeText(result.Metadata?.CompanyName, "Demo Company (AU)"),
            SafeText(result.SourceFileName, "Local demo company file"),
            SafeText(result.SourceFileName, "GardeVo/Xero backup"),
            ShortChecksum(result.SourceChecksumSha256));
        // Report submenus get the same trial balance and receivable ledger as the top-level
        // Reports rows, so their drilldown figures agree with that section.
        AddReportSubmenuSections(
            sections,
            result,
            dashboardCards,
            trialBalance,
            accountsReceivable);
        // Ledger submenus are the only ones given the journal validation, alongside the trial
        // balance and the receivable ledger. They therefore show the same balanced and unbalanced
        // counts as the Ledger inspector.
        AddLedgerSubmenuSections(sections, result, dashboardCards, trialBalance, accountsReceivable, journalValidation);

        // Callers look sections up by title. The dictionary holds the fourteen top-level sections
        // plus any entries the submenu helpers above put in it.
        return sections;
    }
}
