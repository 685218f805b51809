/*
 * Fills a shared section dictionary with the sub-pages of the Projects, Fixed Assets and Payroll
 * menus. Each page is stored under a "Module:Page" key, and that same key is written as the
 * section's SurfaceKey. Each of the three methods first derives the module's first sub-page from
 * the module's own entry with a record `with` copy, so that entry must already be in the
 * dictionary. It then builds the remaining pages with the WorkspaceSectionViewModel constructor or
 * the PayrollEvidenceSection helper. Cards, rows, metrics and inspector events come from builder
 * helpers fed the same import result, and indexer writes replace any entry already under a key, so
 * calling a method again overwrites its pages.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// Adds five Projects sub-pages. Only Projects:Projects copies the base "Projects" section. The
    /// other four are built from scratch, so none of the base record's values reach them unless
    /// passed explicitly.
    /// </summary>
    private static void AddProjectSubmenuSections(IDictionary<string, WorkspaceSectionViewModel> sections, global::Jalsavo.Import.GardeVo.GardeVoImportResult result, ObservableCollection<StatusCardViewModel> cards)
    {
        // With a Dictionary, reading sections["Projects"] throws KeyNotFoundException when the
        // base entry is missing, so the top-level section must be added before this call. Title is
        // not overridden here, unlike the Fixed Assets and Payroll copies, so this page keeps the
        // base section's title.
        sections["Projects:Projects"] = sections["Projects"] with
        {
            Heading = "Projects",
            Description = "Project and job-costing records imported from source evidence.",
            Cards = BuildProjectCards(result),
            Rows = BuildProjectRows(result),
            DetailMetrics = ProjectMetrics(result, "New Project planned"),
            InspectorEvents = StandardInspector("Project", "Imported project rows remain read-only source evidence; operational state is a projection.", "Project creation, billing, and posting workflows are planned."),
            Module = "Projects",
            SurfaceKey = "Projects:Projects"
        };
        // Constructor-built pages pass the module name and the dictionary key as the last two
        // arguments. This keeps SurfaceKey identical to the key the page is stored under, matching
        // what the with-based page sets explicitly.
        sections["Projects:Tasks"] = new WorkspaceSectionViewModel("Tasks", "Project Tasks", "Task records linked to projects where present. Local task management is planned.", "Task inspector", BuildProjectCards(result), BuildProjectTaskRows(result), ProjectMetrics(result, "New Task planned"), StandardInspector("Project task", "Imported task records are read-only source evidence.", "Task create/edit is planned until local project workflow exists."), "Projects", "Projects:Tasks");
        // Projects, Tasks and Time Entries share the card builder and differ in their row builder
        // and the label handed to ProjectMetrics, here "New Time Entry planned".
        sections["Projects:Time Entries"] = new WorkspaceSectionViewModel("Time Entries", "Project time entries", "Imported time entry evidence and billable-time projection. Time capture is planned.", "Time entry inspector", BuildProjectCards(result), BuildProjectTimeEntryRows(result), ProjectMetrics(result, "New Time Entry planned"), StandardInspector("Project time entry", "Imported time entries are read-only source evidence.", "Time capture, approval, and billing are planned."), "Projects", "Projects:Time Entries");
        // Metrics are built inline instead of through ProjectMetrics. The link count is formatted
        // with N0, so 1234 links shows as "1,234" under a culture that groups with commas, and
        // zero shows as "0".
        sections["Projects:Project Invoices"] = new WorkspaceSectionViewModel("Project Invoices", "Project invoices", "Project invoice linking is a planned projection over invoice lines and future project billing.", "Project invoice inspector", BuildProjectCards(result), BuildProjectInvoiceRows(result), new ObservableCollection<DetailMetricViewModel> { new("Project invoices", $"{ProjectInvoiceLinkCount(result):N0}"), new("Invoice linkage", "Only explicit project/task/time links"), new("Billing workflow", "Planned") }, StandardInspector("Project invoice", "Invoice lines preserve tracking evidence where available.", "Project billing and invoice conversion are planned."), "Projects", "Projects:Project Invoices");
        // Each tuple holds a report code, title, report type, an evidence value, a state of
        // "Planned" or "Projection", and an upper-case tag. Projection rows put a SectionCount
        // over the matching import section in the evidence slot, while Planned rows put fixed
        // requirement text there. The "7 cards" metric is a literal matching the seven tuples, so
        // adding or removing a tuple means changing that text too.
        sections["Projects:Project Reports"] = new WorkspaceSectionViewModel("Project Reports", "Project reports", "Project report cards with projection/planned capability state.", "Project report capability", BuildProjectCards(result), BuildReportCardRows([("RPT-PROJ-PNL", "Project Profitability", "Project report", "Costs/revenue required", "Planned", "RANKING"), ("RPT-PROJ-TIME", "Time by Project", "Time report", SectionCount(result, "ProjectTimeEntries"), "Projection", "RANKING"), ("RPT-PROJ-TASK", "Time by Task", "Time report", SectionCount(result, "ProjectTasks"), "Projection", "RANKING"), ("RPT-PROJ-UNBILLED", "Unbilled Time", "Work in progress", "Billing support required", "Planned", "ACTIVITY"), ("RPT-PROJ-BILLING", "Project Billing Summary", "Invoice report", "Project invoice links required", "Planned", "DASHBOARD"), ("RPT-PROJ-ACTIVITY", "Project Activity Evidence", "Evidence report", SectionCount(result, "Projects"), "Projection", "EVIDENCE"), ("RPT-PROJ-SNAP", "Project Snapshot History", "Temporal report", "Reconstruct at... planned", "Planned", "TEMPORAL")]), new ObservableCollection<DetailMetricViewModel> { new("Reports", "7 cards"), new("Projection", "Only where imported project evidence supports the view"), new("Export", "Planned") }, StandardInspector("Project reports", "Project reports are projection/planned cards until project accounting lands.", "Unavailable project reports explain missing workflow support."), "Projects", "Projects:Project Reports");
    }

    /// <summary>
    /// Adds five Fixed Assets sub-pages with the same copy-then-construct pattern as the Projects
    /// method.
    /// </summary>
    private static void AddFixedAssetSubmenuSections(IDictionary<string, WorkspaceSectionViewModel> sections, global::Jalsavo.Import.GardeVo.GardeVoImportResult result, ObservableCollection<StatusCardViewModel> cards)
    {
        // Requires a "Fixed Assets" entry already in the dictionary. The copy also overrides
        // Title, so the register page is labelled "Asset Register" instead of inheriting the base
        // title.
        sections["Fixed Assets:Asset Register"] = sections["Fixed Assets"] with
        {
            Title = "Asset Register",
            Heading = "Asset register",
            Description = "Fixed asset master-data register from imported asset snapshots/details. Depreciation posting remains planned.",
            Cards = BuildFixedAssetCards(result),
            Rows = BuildFixedAssetRegisterRows(result),
            DetailMetrics = FixedAssetMetrics(result, "Asset register"),
            InspectorEvents = StandardInspector("Fixed asset", "Imported fixed asset snapshots/details remain read-only source evidence.", "Asset creation and depreciation posting are planned."),
            Module = "Fixed Assets",
            SurfaceKey = "Fixed Assets:Asset Register"
        };
        // FixedAssetMetrics receives a per-page label, here "Depreciation planned", and the rows
        // come from BuildDepreciationRows. Only section view models are built here; nothing is
        // written to a ledger.
        sections["Fixed Assets:Depreciation"] = new WorkspaceSectionViewModel("Depreciation", "Depreciation", "Depreciation schedule surface. Posting depreciation journals is planned and unavailable.", "Depreciation inspector", BuildFixedAssetCards(result), BuildDepreciationRows(result), FixedAssetMetrics(result, "Depreciation planned"), StandardInspector("Depreciation", "Source asset details may include depreciation hints, but no depreciation ledger is posted here.", "Depreciation posting requires ledger workflow support."), "Fixed Assets", "Fixed Assets:Depreciation");
        // Unlike the other asset pages, the metrics here are three fixed strings that never read
        // the import result, so they look the same whatever was imported.
        sections["Fixed Assets:Asset Categories"] = new WorkspaceSectionViewModel("Asset Categories", "Asset categories", "Asset category grouping from source detail where available, otherwise planned local categories.", "Asset category inspector", BuildFixedAssetCards(result), BuildAssetCategoryRows(result), new ObservableCollection<DetailMetricViewModel> { new("Source categories", "Projected from asset detail where present"), new("Local categories", "Planned"), new("Source rule", "No fake category records are created") }, StandardInspector("Asset category", "Category rows are source projections or planned local groups.", "Category create/assign is planned."), "Fixed Assets", "Fixed Assets:Asset Categories");
        // The disposal page draws its cards from BuildFixedAssetCards with the same result as
        // every other asset page, and only its row builder and metric label are specific to
        // disposals.
        sections["Fixed Assets:Disposals"] = new WorkspaceSectionViewModel("Disposals", "Asset disposals", "Disposal evidence and future disposal workflow. No disposal posting is performed here.", "Disposal inspector", BuildFixedAssetCards(result), BuildDisposalRows(result), FixedAssetMetrics(result, "Disposal workflow planned"), StandardInspector("Asset disposal", "Imported disposal-like fields are evidence only when present.", "Disposal posting and gain/loss journals are planned."), "Fixed Assets", "Fixed Assets:Disposals");
        // Only RPT-FA-REG carries a SectionCount, over FixedAssetSnapshots. The other four rows
        // repeat "Planned" in both the evidence and state slots. The "5 cards" literal must track
        // the number of tuples.
        sections["Fixed Assets:Asset Reports"] = new WorkspaceSectionViewModel("Asset Reports", "Asset reports", "Fixed asset report cards with projection/planned capability state.", "Asset report capability", BuildFixedAssetCards(result), BuildReportCardRows([("RPT-FA-REG", "Asset Register Summary", "Asset report", SectionCount(result, "FixedAssetSnapshots"), "Projection", "REGISTER"), ("RPT-FA-DEP", "Depreciation Schedule", "Depreciation report", "Planned", "Planned", "ACTIVITY"), ("RPT-FA-DISP", "Disposals and Gain/Loss", "Disposal report", "Planned", "Planned", "ACTIVITY"), ("RPT-FA-TAX", "Tax Depreciation", "Tax report", "Planned", "Planned", "RECONCILIATION"), ("RPT-FA-REC", "Asset Reconciliation", "Ledger report", "Planned", "Planned", "RECONCILIATION")]), new ObservableCollection<DetailMetricViewModel> { new("Reports", "5 cards"), new("Projection", "Register summary only where source rows exist"), new("Posting boundary", "No depreciation or disposal journals yet") }, StandardInspector("Asset reports", "Asset reports are projection/planned cards until fixed-asset accounting lands.", "Unavailable asset reports explain missing depreciation/disposal support."), "Fixed Assets", "Fixed Assets:Asset Reports");
    }

    /// <summary>
    /// Adds the Payroll overview, thirteen evidence pages and a reports page. The evidence pages go
    /// through PayrollEvidenceSection as plain strings: titles, description, a source-name array,
    /// an upper-case code such as PAYEMP, an entity label, an empty-state message, two inspector
    /// notes and the surface key.
    /// </summary>
    private static void AddPayrollSubmenuSections(IDictionary<string, WorkspaceSectionViewModel> sections, global::Jalsavo.Import.GardeVo.GardeVoImportResult result, ObservableCollection<StatusCardViewModel> cards)
    {
        // Requires the base "Payroll" entry. Rows is set to an empty collection expression, so the
        // overview has no grid rows and depends on the cards, metrics and PayrollOverviewInspector
        // built from the result.
        sections["Payroll:Overview"] = sections["Payroll"] with
        {
            Title = "Overview",
            Heading = "Payroll workbench",
            Description = "A read-only payroll review desk for what can be paid, what is missing, what is due next, and what needs accountant review.",
            Cards = BuildPayrollCards(result),
            Rows = [],
            DetailMetrics = PayrollMetrics(result, "Payroll overview"),
            InspectorEvents = PayrollOverviewInspector(result),
            Module = "Payroll",
            SurfaceKey = "Payroll:Overview"
        };
        // The source-name array here lists two names, PayrollEmployees then Employees, while most
        // pages pass one. The notes say sensitive fields stay masked by default, but any masking
        // happens outside this method.
        sections["Payroll:Employees"] = PayrollEvidenceSection(result, "Employees", "Payroll employees", "Employee identity, employment, pay-template, tax, leave, payment, payslip, note, activity, source evidence, and local overlay review surface.", "Payroll employee inspector", ["PayrollEmployees", "Employees"], "PAYEMP", "Payroll employee", "No employees are available for payroll review yet.", "Employees", "Imported payroll employee rows are read-only evidence when present. DOB, TFN/tax ID, address, pay rates, payslips, and payment information stay masked by default.", "Employee creation/editing is planned; local notes and review state are overlays.", "Payroll:Employees");
        // Bank Accounts passes only PayrollEmployeeBankAccounts. Its notes mention masked
        // BSB/account identifiers and a PayrollSensitiveFieldReveal record, neither of which is
        // produced in this method.
        sections["Payroll:Bank Accounts"] = PayrollEvidenceSection(result, "Bank Accounts", "Payroll bank accounts", "Payroll payment evidence by employee. Account numbers are masked by default and Reveal is audited.", "Payroll bank account inspector", ["PayrollEmployeeBankAccounts"], "PAYBANK", "Payroll bank account", "No employee bank details are available for payroll payment review.", "Bank accounts", "Imported bank-account payment evidence is read-only. Full BSB/account identifiers are never shown in lists.", "Bank account editing and payment changes are planned; Reveal records PayrollSensitiveFieldReveal.", "Payroll:Bank Accounts");
        sections["Payroll:Salary & Wages"] = PayrollEvidenceSection(result, "Salary & Wages", "Payroll salary and wages", "Current and historical salary/wage evidence, effective dates, earnings rates, and pay frequency where imported.", "Salary and wages inspector", ["PayrollSalaryAndWages"], "PAYWAGE", "Payroll salary/wage", "No salary or wage records are available to review.", "Salary & Wages", "Imported wage evidence is read-only and pay rates are sensitive.", "Wage editing and pay-template mutation are planned.", "Payroll:Salary & Wages");
        sections["Payroll:Leave Applications"] = PayrollEvidenceSection(result, "Leave Applications", "Payroll leave applications", "Leave applications, leave types, periods, units/hours, status, pay-run link, and source evidence.", "Leave application inspector", ["PayrollLeaveApplications"], "PAYLEAVE", "Payroll leave application", "No leave applications are available to review.", "Leave applications", "Imported leave applications are read-only evidence when present.", "Leave request, approval, and balance workflows are planned.", "Payroll:Leave Applications");
        sections["Payroll:Pay Runs"] = PayrollEvidenceSection(result, "Pay Runs", "Payroll pay runs", "Pay-run evidence, period dates, payment date, employee counts, gross/tax/super/net totals, payslip links, and source history.", "Pay run inspector", ["PayrollPayRuns"], "PAYRUN", "Payroll pay run", "No pay runs are available for payroll review.", "Pay runs", "Imported pay-run rows are read-only evidence when present.", "Pay-run creation, approval, ledger posting, and sync/write-back are planned.", "Payroll:Pay Runs");
        sections["Payroll:Payslips"] = PayrollEvidenceSection(result, "Payslips", "Payroll payslips", "Payslip detail evidence by employee/pay run including earnings, tax, deductions, reimbursements, super, leave, and net pay where imported.", "Payslip inspector", ["PayrollPayslips"], "PAYSLIP", "Payroll payslip", "No payslips are available to review.", "Payslips", "Imported payslips are read-only evidence when present. Payslip amounts are sensitive.", "Payslip generation, editing, and approval are planned/unsupported.", "Payroll:Payslips");
        sections["Payroll:Pay Templates"] = PayrollEvidenceSection(result, "Pay Templates", "Payroll pay templates", "Employee pay-template evidence including earnings, deductions, reimbursements, superannuation, leave accrual, and default payment state.", "Pay template inspector", ["PayrollPayTemplates"], "PAYTPL", "Payroll pay template", "No employee pay templates are available to review.", "Pay templates", "Imported pay templates are read-only evidence when present.", "Template editing and employee default-pay changes are planned.", "Payroll:Pay Templates");
        sections["Payroll:Pay Items"] = PayrollEvidenceSection(result, "Pay Items", "Payroll pay items", "Pay item name, type, earnings/deduction/leave/super category, rate/type/code, and tax/super flags where imported.", "Pay item inspector", ["PayrollPayItems"], "PAYITEM", "Payroll pay item", "No payroll pay items are available to review.", "Pay items", "Imported pay item settings are read-only evidence when present.", "Pay item management is planned.", "Payroll:Pay Items");
        // Next Pay Day draws on both calendars and pay runs. Its empty-state text covers the case
        // where no date can be calculated from them.
        sections["Payroll:Next Pay Day"] = PayrollEvidenceSection(result, "Next Pay Day", "Payroll next pay day", "Next pay date, calendar, related pay run, employees affected, and read-only projection state where source supports it.", "Next pay day inspector", ["PayrollCalendars", "PayrollPayRuns"], "PAYNEXT", "Payroll next pay day", "No next pay day can be calculated from the available payroll data.", "Next pay day", "Next pay day is shown only when source evidence supports it.", "Pay-run creation remains planned/unsupported.", "Payroll:Next Pay Day");
        sections["Payroll:Timesheets"] = PayrollEvidenceSection(result, "Timesheets", "Payroll timesheets", "Employee, period, status, hours, pay-run link, and source state for timesheet evidence.", "Timesheet inspector", ["PayrollTimesheets", "PayrollTimesheetLines"], "PAYTIME", "Payroll timesheet", "No payroll timesheets are available to review.", "Timesheets", "Imported timesheets are read-only evidence when present.", "Timesheet entry and approval are planned.", "Payroll:Timesheets");
        sections["Payroll:Calendars"] = PayrollEvidenceSection(result, "Calendars", "Payroll calendars", "Calendar name, pay frequency, next pay date, employee usage, and source state where imported.", "Payroll calendar inspector", ["PayrollCalendars"], "PAYCAL", "Payroll calendar", "No payroll calendars are available to review.", "Calendars", "Imported payroll calendars are read-only evidence when present.", "Calendar editing and employee reassignment are planned.", "Payroll:Calendars");
        // Super Funds names three sources: fund rows, pay templates and employees. Payroll
        // Settings below likewise combines settings, calendars and pay items.
        sections["Payroll:Super Funds"] = PayrollEvidenceSection(result, "Super Funds", "Payroll super funds", "Super fund name, ABN/USI where present, employee usage, source state, and sensitive handling.", "Super fund inspector", ["PayrollSuperFunds", "PayrollPayTemplates", "PayrollEmployees"], "PAYSUPER", "Payroll super fund", "No super fund setup is available to review.", "Super funds", "Superannuation-related fields are read-only source evidence where imported.", "Super fund management and payroll write-back are planned.", "Payroll:Super Funds");
        sections["Payroll:Payroll Settings"] = PayrollEvidenceSection(result, "Payroll Settings", "Payroll settings", "Organisation payroll settings, calendars, pay item configuration, tax/super summary, and source evidence.", "Payroll settings inspector", ["PayrollSettings", "PayrollCalendars", "PayrollPayItems"], "PAYSET", "Payroll setting", "No payroll settings are available to review.", "Payroll settings", "Imported payroll settings are read-only evidence when present.", "Settings management and payroll sync/write-back are planned.", "Payroll:Payroll Settings");
        // The reports page bypasses PayrollEvidenceSection. Its rows come from
        // BuildPayrollReportRows instead of a source-name list, while it shares the payroll card
        // and metric builders with the overview.
        sections["Payroll:Payroll Reports"] = new WorkspaceSectionViewModel("Payroll Reports", "Payroll reports", "Payroll summary, employee earnings, leave liability, superannuation, pay-run history, payslip evidence, employee snapshot history, and audit trail report cards.", "Payroll report inspector", BuildPayrollCards(result), BuildPayrollReportRows(result), PayrollMetrics(result, "Payroll reports"), StandardInspector("Payroll report", "Reports are available only when a projection exists; otherwise they are disabled with a reason.", "Payroll report export/drilldown is planned."), "Payroll", "Payroll:Payroll Reports");
    }
}
