/*
 * Builds the view models behind the Settings area: one workspace section per page named in
 * SubSectionNames, the subsection tabs for a page, and the grouped label/value items shown for the
 * chosen tab. AddSettingsSubmenuSections turns each hard-coded page profile from ProfileFor into a
 * WorkspaceSectionViewModel stored under "Settings:<page>", filling {CompanyName}-style
 * placeholders from the open company. BuildSubsections and BuildGroups are then called with a page
 * title and a selected tab. BuildGroups hands off by title to a per-page builder, or falls back to
 * GenericGroups, which reads the section's own rows. Nothing is cached: every call rebuilds its
 * result from literals plus the arguments passed in, so callers rebuild after the open company
 * changes.
 */
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jalsavo.Import.GardeVo;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// A static class with no mutable state. SubSectionNames is the only stored member, and it is
/// read-only. Each public method is a pure function of its arguments and the literal tables below,
/// so calling one twice with the same inputs gives equal content in fresh objects. The page titles
/// used as switch keys across these methods ("Company", "Users &amp; Access", and so on) are
/// matched ordinally and must be spelled identically everywhere. Renaming a page in one table
/// without the others silently routes it to a default arm.
/// </summary>
public static class SettingsWorkspaceFactory
{
    /// <summary>
    /// Lazily projects each page name to its dictionary key, for example "Company" becomes
    /// "Settings:Company". These are exactly the keys AddSettingsSubmenuSections writes and the key
    /// BuildSection stamps on each section, so the three stay in step as long as all of them use
    /// the same "Settings:" prefix. The sequence is re-evaluated on each enumeration, and it yields
    /// one key per entry in SubSectionNames, in list order.
    /// </summary>
    public static IEnumerable<string> SubSectionKeys() =>
        SubSectionNames.Select(name => $"Settings:{name}");

    /// <summary>
    /// Returns the ordered tab names for a page, matched ordinally and case-sensitively, so
    /// "company" falls to the default arm. Every arm, including the default ["Overview"], holds at
    /// least one name. BuildGroups relies on that when it takes element [0] for a blank selection.
    /// The first name in each list is therefore the tab shown when nothing is selected. For
    /// example, "Security" opens on "Identity" and an unknown page opens on "Overview".
    /// </summary>
    public static IReadOnlyList<string> SubsectionsFor(string settingsPage) =>
        settingsPage switch
        {
            "Company" => ["Overview", "Accounting", "Xero Relationship", "Local Overrides"],
            "Users & Access" => ["Users", "Roles & Permissions", "Access Overlays", "Access Audit"],
            "Currencies" => ["Currencies", "Exchange Rates", "Rounding", "Multi-currency (Planned)"],
            "Tax Settings" => ["Jurisdiction", "Filing", "Tax Rates", "Defaults"],
            "Numbering" => ["Invoices", "Purchases", "Payments", "Journals", "Assets", "Payroll"],
            "Templates" => ["Invoice", "Quote", "Purchase Order", "Credit Note", "Statements", "Email Templates"],
            "Document Layouts" => ["Page Setup", "Typography", "Tax Display", "Branding", "Output"],
            "Security" => ["Identity", "Authorisation", "Sessions", "Encryption", "Export Protection", "Audit"],
            "GardeVo Connection" => ["Connect", "Initial Download", "Sync Ownership", "Diagnostics"],
            "Backups" => ["Status", "Schedule", "Retention", "Restore", "Recovery Pack"],
            "Storage" => ["Company File", "Database", "Attachments", "Cache", "Logs", "Integrity"],
            "Diagnostics" => ["Runtime", "Health", "Logs", "Support Bundle"],
            _ => ["Overview"]
        };

    /// <summary>
    /// Produces one tab view model per name from SubsectionsFor, each paired with its one-line
    /// detail text and an IsSelected-style flag. The flag comes from an ordinal comparison with
    /// selectedSubsection. If that string matches no tab, for instance a blank value or a tab of a
    /// different page, every tab comes back unselected; there is no fallback to the first tab here,
    /// unlike BuildGroups.
    /// </summary>
    public static IReadOnlyList<SettingsWorkspaceSubsectionViewModel> BuildSubsections(
        string settingsPage,
        string selectedSubsection)
    {
        // ToArray materialises the projection immediately, so the selection flags and detail
        // strings are fixed at call time. A new selection needs a new call rather than mutating
        // the returned list. For an unknown page the result is a single "Overview" tab whose
        // detail is "<page> / Overview", taken from the fallback arm of SubsectionDetail.
        return SubsectionsFor(settingsPage)
            .Select(name => new SettingsWorkspaceSubsectionViewModel(
                name,
                SubsectionDetail(settingsPage, name),
                string.Equals(name, selectedSubsection, StringComparison.Ordinal)))
            .ToArray();
    }

    /// <summary>
    /// Returns the content groups for one tab of a settings section. header and import are optional
    /// and only the Company page reads them. With both null, Company shows its literal display
    /// values, and "-" wherever a value would come from the import. section.Title decides which
    /// builder runs. For sections produced by BuildSection that title is the profile title, which
    /// equals the page name in SubSectionNames.
    /// </summary>
    public static IReadOnlyList<SettingsWorkspaceGroupViewModel> BuildGroups(
        WorkspaceSectionViewModel section,
        string selectedSubsection,
        LocalCompanyFileHeader? header = null,
        GardeVoImportResult? import = null)
    {
        // IsNullOrWhiteSpace means an empty, null or all-space selection counts as no selection
        // and is replaced by the page's first tab. For example, ("Security", "  ") becomes
        // "Identity" and ("Tax Settings", "") becomes "Jurisdiction". A non-blank value is passed
        // through unchanged even if it names no tab of this page. Each builder's default arm then
        // decides what to show.
        var selected = string.IsNullOrWhiteSpace(selectedSubsection)
            ? SubsectionsFor(section.Title)[0]
            : selectedSubsection;

        // Seven pages have dedicated builders. "Tax Settings", "Numbering", "Document Layouts",
        // "Backups", "Storage" and any unknown title fall through to GenericGroups, which
        // summarises the section's rows. Inside the dedicated builders the last listed tab is
        // usually served by the default arm, for example Security's "Audit" or Diagnostics'
        // "Health" and "Logs". An unrecognised selection on those pages therefore shows that
        // default content rather than failing.
        return section.Title switch
        {
            "Security" => SecurityGroups(selected),
            "Templates" => TemplateGroups(selected),
            "Diagnostics" => DiagnosticsGroups(selected),
            "Company" => CompanyGroups(section, selected, header, import),
            "Users & Access" => UsersAccessGroups(selected),
            "Currencies" => CurrenciesGroups(selected),
            "GardeVo Connection" => GardeVoConnectionGroups(selected),
            _ => GenericGroups(section, selected)
        };
    }

    /// <summary>
    /// Writes through the indexer, so an existing "Settings:" entry is replaced rather than
    /// rejected. Calling this again after a company file opens or changes therefore refreshes the
    /// resolved placeholders. Only names in SubSectionNames get a section here. "GardeVo
    /// Connection" has subsections and groups but is not in that list, so no section is built for
    /// it by this method.
    /// </summary>
    public static void AddSettingsSubmenuSections(
        IDictionary<string, WorkspaceSectionViewModel> sections,
        string companyName,
        string companyFileLocation,
        string sourceFileName,
        string sourceChecksum)
    {
        // Iterates SubSectionNames in list order, building one complete section per page. Each
        // pass looks up the profile, resolves its placeholders against the four company strings
        // and stores the result. The same four strings are applied to every page, so all sections
        // reflect one consistent company state.
        foreach (var name in SubSectionNames)
        {
            // ProfileFor throws ArgumentOutOfRangeException for a name it has no arm for. Every
            // entry currently in SubSectionNames has a matching arm, so this loop does not throw.
            // Adding a name to that list requires adding a profile arm first.
            var profile = ProfileFor(name);
            // The key prefix here matches SubSectionKeys and the key BuildSection passes into the
            // view model, so lookups by either route find this entry.
            sections[$"Settings:{name}"] = BuildSection(
                profile,
                companyName,
                companyFileLocation,
                sourceFileName,
                sourceChecksum);
        }
    }

    /// <summary>
    /// Converts a static profile into a live section. Its cards, rows, metrics and events are
    /// copied into new ObservableCollection instances, so each call hands the UI its own
    /// collections. Only three kinds of text pass through Resolve: card values, row amounts and
    /// metric values. Placeholders written into any other field, such as a card's detail or an
    /// event description, would appear verbatim.
    /// </summary>
    private static WorkspaceSectionViewModel BuildSection(
        SettingsSectionProfile profile,
        string companyName,
        string companyFileLocation,
        string sourceFileName,
        string sourceChecksum)
    {
        // Card title, detail and tone are copied unchanged. Only the value is resolved, which is
        // how the Storage page's "Company file" card shows the actual file location or the "Open
        // or create a company file" fallback.
        var cards = new ObservableCollection<StatusCardViewModel>(profile.Cards.Select(card => new StatusCardViewModel(
            card.Title,
            Resolve(card.Value, companyName, companyFileLocation, sourceFileName, sourceChecksum),
            card.Detail,
            card.Tone)));

        // Copies all fifteen row fields in declaration order into the row view model. Only Amount
        // is resolved, which is why the profiles put {CompanyName}, {SourceFileName} and
        // {CompanyFileLocation} in the fourth Row argument. GenericGroups later reads Name,
        // Status, LocalOperationalStatus and Tone from these rows.
        var rows = new ObservableCollection<WorkItemRowViewModel>(profile.Rows.Select(row => new WorkItemRowViewModel(
            row.Reference,
            row.Name,
            row.Type,
            Resolve(row.Amount, companyName, companyFileLocation, sourceFileName, sourceChecksum),
            row.Status,
            row.Tone,
            row.SourceStatus,
            row.LocalOperationalStatus,
            row.SentState,
            row.PaymentState,
            row.AmountPaid,
            row.AmountDue,
            row.DueState,
            row.RemoteSyncStatus,
            row.CapabilityState)));

        // Metric labels are copied and values resolved. That is how the Backups and Storage
        // "Company file" metrics pick up the open file's location.
        var metrics = new ObservableCollection<DetailMetricViewModel>(profile.Metrics.Select(metric => new DetailMetricViewModel(
            metric.Label,
            Resolve(metric.Value, companyName, companyFileLocation, sourceFileName, sourceChecksum))));

        // Events are copied without resolution, so their text must not rely on placeholders.
        var events = new ObservableCollection<InspectorEventViewModel>(profile.Events.Select(item => new InspectorEventViewModel(
            item.Title,
            item.Description,
            item.Status)));

        // Positional arguments: the profile's title, heading, description and inspector title,
        // then the four new collections. The remaining values are fixed for every settings
        // section: the group name "Settings", the "Settings:<title>" key, the profile's workspace
        // and rail harness kinds, select-updates-rail row behaviour, the empty-state text and no
        // bulk actions. Because all of these are positional, reordering the constructor's
        // parameters would shift values silently if their types still lined up.
        return new WorkspaceSectionViewModel(
            profile.Title,
            profile.Heading,
            profile.Description,
            profile.InspectorTitle,
            cards,
            rows,
            metrics,
            events,
            "Settings",
            $"Settings:{profile.Title}",
            profile.WorkspaceHarness,
            profile.RailHarness,
            ListHarnessKind.Unspecified,
            RowOpenBehaviorKind.SelectUpdatesRail,
            profile.EmptyState,
            BulkActionModelKind.None);
    }

    /// <summary>
    /// Substitutes four placeholders with ordinal matching. Any blank or whitespace argument is
    /// replaced by a fixed fallback phrase, so a missing company never leaves a raw token on
    /// screen. For example, a row amount of "{CompanyName}" with companyName "" becomes "No company
    /// open". Text with no exact placeholder is untouched: the Templates metric "{{Company.Name}},
    /// {{Document.Number}}…" contains no "{CompanyName}" and passes through as is. The replacements
    /// run in sequence, so text inserted by an earlier one is scanned by the later ones.
    /// </summary>
    private static string Resolve(
        string value,
        string companyName,
        string companyFileLocation,
        string sourceFileName,
        string sourceChecksum) =>
        value
            .Replace("{CompanyName}", string.IsNullOrWhiteSpace(companyName) ? "No company open" : companyName, StringComparison.Ordinal)
            .Replace("{CompanyFileLocation}", string.IsNullOrWhiteSpace(companyFileLocation) ? "Open or create a company file" : companyFileLocation, StringComparison.Ordinal)
            .Replace("{SourceFileName}", string.IsNullOrWhiteSpace(sourceFileName) ? "No source import loaded" : sourceFileName, StringComparison.Ordinal)
            .Replace("{SourceChecksum}", string.IsNullOrWhiteSpace(sourceChecksum) ? "No checksum" : sourceChecksum, StringComparison.Ordinal);

    /// <summary>
    /// The eleven pages that get a workspace section, in the order AddSettingsSubmenuSections
    /// builds them and SubSectionKeys yields keys. Each name must have an arm in ProfileFor, or the
    /// build loop throws. Where a name is also a SubsectionsFor or BuildGroups key, it must be
    /// spelled the same way there to get the intended tabs and content.
    /// </summary>
    public static IReadOnlyList<string> SubSectionNames { get; } =
    [
        "Company",
        "Users & Access",
        "Currencies",
        "Tax Settings",
        "Numbering",
        "Templates",
        "Document Layouts",
        "Security",
        "Backups",
        "Storage",
        "Diagnostics"
    ];

    /// <summary>
    /// Returns a new profile for a page name. Its positional fields are title, heading,
    /// description, inspector title, the three harness kinds and the empty-state text, then the
    /// lists of cards, rows, metrics and events. The Card, Row, Metric and Event helpers keep the
    /// tables compact. A name without an arm throws ArgumentOutOfRangeException, which surfaces an
    /// unregistered page at build time instead of producing an empty section.
    /// </summary>
    private static SettingsSectionProfile ProfileFor(string name) =>
        name switch
        {
            "Company" => new SettingsSectionProfile(
                "Company",
                "Company settings",
                "Configure local company identity, accounting basis, and imported source relationship.",
                "Company configuration",
                WorkspaceHarnessKind.SettingsWorkspace,
                OperationsRailHarnessKind.SettingsRail,
                ListHarnessKind.RegisterList,
                "No company settings are available until a company file is open.",
                [
                    Card("Jurisdiction", "Australia", "Imported company context", "success"),
                    Card("Financial year end", "30 June", "Accounting setting persistence is planned", "info"),
                    Card("Authority mode", "Local Authoritative", "Jalsavo configuration owns local settings", "success")
                ],
                [
                    Row("CO-PROFILE", "Company profile", "Identity", "{CompanyName}", "Stub", "info", "Imported source", "Local overrides planned", "Legal/trading name", "Address/contact", "GST/VAT", "Registration", "Review source and overrides", "Local", "Planned"),
                    Row("CO-ACCOUNTING", "Accounting settings", "Basis", "Financial year / tax basis", "Stub", "warning", "Not configured", "Local settings planned", "Base currency", "Payment terms", "Lock dates", "Posting blockers", "Stage 2/3", "Local", "Planned"),
                    Row("CO-XERO", "Xero/import relationship", "Source", "{SourceFileName}", "Read-only", "success", "Imported", "No mutation", "Authority mode", "Last import", "Source identity", "Override boundary", "Xero is integration metadata", "Sidecar", "Read-only")
                ],
                [
                    Metric("Jurisdiction", "Australia"),
                    Metric("Financial year end", "30 June"),
                    Metric("Base currency", "AUD"),
                    Metric("Authority mode", "Local Authoritative")
                ],
                [
                    Event("Source values", "Imported company identity remains source evidence until local overrides are persisted.", "Boundary"),
                    Event("Posting settings", "Financial year, tax basis, and lock dates become posting blockers later.", "Planned")
                ]),
            "Users & Access" => new SettingsSectionProfile(
                "Users & Access",
                "Users and access",
                "Manage local users, imported identity evidence, local role authority, and future hosted invitations.",
                "Access configuration",
                WorkspaceHarnessKind.SettingsWorkspace,
                OperationsRailHarnessKind.SettingsRail,
                ListHarnessKind.RegisterList,
                "No users are configured yet.",
                [
                    Card("Local owner", "Enabled", "Local desktop mode starts with the owner context", "success"),
                    Card("Xero users", "Imported evidence", "Xero roles do not authorise Jalsavo actions", "info"),
                    Card("Hosted invites", "Planned", "Team invites wait for the server user service", "warning")
                ],
                [
                    Row("UA-OWNER", "Local owner", "Local", "Owner", "Active", "success", "Jalsavo", "Authoritative role", "Last active local", "Can configure settings", "MFA policy planned", "Access audit planned", "Review role", "Local", "Stub"),
                    Row("UA-XERO", "Imported Xero users", "Xero imported", "Evidence", "Stub", "info", "GardeVo/Xero backup", "Local role override planned", "Tenant user evidence", "No Xero mutation", "Map to local role", "Access audit planned", "Import users", "Sidecar", "Planned"),
                    Row("UA-HOSTED", "Hosted invitations", "Invited", "Team mode", "Planned", "warning", "No server connected", "Unavailable in local mode", "Owner/Admin invites", "Role assignment", "Disable access", "Access audit", "Invite user", "Hosted", "Planned")
                ],
                [
                    Metric("Total users", "5"),
                    Metric("Local users", "2"),
                    Metric("Xero imported", "2"),
                    Metric("Active users", "4")
                ],
                [
                    Event("Authorisation", "External identities may authenticate users; Jalsavo roles decide permissions and company-file access.", "Accepted"),
                    Event("Imported users", "Xero users are evidence and mapping inputs, not local permission authority.", "Boundary")
                ]),
            "Currencies" => new SettingsSectionProfile(
                "Currencies",
                "Currencies",
                "Configure base currency, enabled currencies, exchange-rate handling, and rounding readiness.",
                "Currency configuration",
                WorkspaceHarnessKind.SettingsWorkspace,
                OperationsRailHarnessKind.SettingsRail,
                ListHarnessKind.RegisterList,
                "No currencies are available.",
                [
                    Card("Base currency", "AUD", "Demo source currency", "success"),
                    Card("Rate refresh", "Planned", "No live exchange-rate provider is wired", "warning"),
                    Card("Posting support", "Later", "Multi-currency posting remains future work", "info")
                ],
                [
                    Row("CUR-AUD", "Australian Dollar", "Base currency", "AUD", "Enabled", "success", "GardeVo/Xero", "Local override planned", "Latest rate 1.0000", "Used by demo data", "Rounding default", "No refresh needed", "View transactions", "Local", "Read-only"),
                    Row("CUR-RATES", "Exchange-rate source", "Configuration", "Not connected", "Planned", "warning", "No provider", "Rate cache planned", "Last update unavailable", "Manual override later", "Rounding rules", "Posting dependency", "Refresh rates", "Provider", "Planned")
                ],
                [
                    Metric("Base currency", "AUD"),
                    Metric("Enabled currencies", "3"),
                    Metric("Rate source", "XE.com / imported rates"),
                    Metric("Last update", "7 Jun 2026, 09:00 AM")
                ],
                [
                    Event("Multi-currency", "Enabled currencies must not imply working multi-currency posting before the ledger supports it.", "Guardrail")
                ]),
            "Tax Settings" => new SettingsSectionProfile(
                "Tax Settings",
                "Tax settings",
                "Configure tax jurisdiction, filing basis, defaults, and links to tax rates and reports.",
                "Tax configuration",
                WorkspaceHarnessKind.SettingsWorkspace,
                OperationsRailHarnessKind.SettingsRail,
                ListHarnessKind.RegisterList,
                "No tax settings are configured.",
                [
                    Card("Jurisdiction", "Australia GST", "Current demo jurisdiction assumption", "success"),
                    Card("Tax rates", "Linked", "Detailed rates live under Ledger > Tax Rates", "info"),
                    Card("Filing defaults", "Planned", "Filing basis and periods become posting/report inputs later", "warning")
                ],
                [
                    Row("TAX-JURIS", "Tax jurisdiction", "GST/VAT", "Australia GST", "Stub", "success", "Imported defaults", "Local setup planned", "AU/NZ/UK/EU/Generic", "Filing frequency", "Cash/accrual", "Rounding", "Validate tax setup", "Local", "Planned"),
                    Row("TAX-RATES", "Tax rates", "Reference link", "Ledger > Tax Rates", "Available", "info", "Source rates", "Review overlays", "Sales defaults", "Purchase defaults", "Components", "Mapping", "Open tax rates", "Ledger", "Read-only"),
                    Row("TAX-REPORTS", "Tax reports", "Report link", "Reports > Tax Reports", "Available", "info", "Projection", "Filing pack planned", "Output/Input tax", "Exceptions", "Adjustments", "Report basis", "Open tax reports", "Reports", "Projection")
                ],
                [
                    Metric("Jurisdiction", "Australia GST"),
                    Metric("Filing basis", "Planned"),
                    Metric("Tax authority", "Jalsavo-owned calculation and posting rules")
                ],
                [
                    Event("Tax authority", "Xero tax rates are compatibility/source data; Jalsavo owns tax calculation rules.", "Rule")
                ]),
            "Numbering" => new SettingsSectionProfile(
                "Numbering",
                "Numbering",
                "Configure Jalsavo-owned document, payment, journal, asset, and payroll reference sequences.",
                "Numbering configuration",
                WorkspaceHarnessKind.SettingsWorkspace,
                OperationsRailHarnessKind.SettingsRail,
                ListHarnessKind.RegisterList,
                "No numbering sequences are configured.",
                [
                    Card("Sequence authority", "Jalsavo", "Local-authoritative numbering is not borrowed from Xero", "success"),
                    Card("Collision check", "Planned", "Imported numbers must be preserved and avoided", "warning"),
                    Card("Audit", "Required", "Sequence changes must be audited", "info")
                ],
                [
                    Row("NUM-INV", "Invoice numbers", "Sequence", "INV-0001", "Stub", "warning", "Imported numbers preserved", "Local sequence planned", "Prefix", "Next number", "Minimum digits", "Collision status", "Preview next", "Local", "Planned"),
                    Row("NUM-BILL", "Bill / purchase numbers", "Sequence", "BILL-0001 / PO-0001", "Stub", "warning", "Imported references preserved", "Local sequence planned", "Purchase orders", "Supplier credits", "Payments", "Reset rule", "Validate collisions", "Local", "Planned"),
                    Row("NUM-LEDGER", "Journal, asset, payroll references", "Sequence", "MJ-0001", "Stub", "warning", "Imported references preserved", "Local sequence planned", "Journal numbers", "Asset numbers", "Payroll refs", "Audit required", "Reserve number", "Local", "Planned")
                ],
                [
                    Metric("Owned by", "Jalsavo"),
                    Metric("Collision validation", "Planned"),
                    Metric("Audit", "Required before sequence changes")
                ],
                [
                    Event("Numbering rule", "Imported Xero numbers are source references; Jalsavo sequences allocate local numbers.", "Rule")
                ]),
            "Templates" => new SettingsSectionProfile(
                "Templates",
                "Templates",
                "Configure document and email templates for customer and supplier-facing outputs.",
                "Template configuration",
                WorkspaceHarnessKind.SettingsWorkspace,
                OperationsRailHarnessKind.SettingsRail,
                ListHarnessKind.RegisterList,
                "No templates are configured.",
                [
                    Card("Invoice template", "Default renderer", "Invoice rendering exists and needs settings binding", "info"),
                    Card("Statements", "Planned", "Customer/supplier statement templates share the document system", "warning"),
                    Card("Email templates", "Planned", "Delivery wording stays separate from page layout", "warning")
                ],
                [
                    Row("TPL-INVOICE", "Invoice", "Document template", "Default", "Stub", "info", "Jalsavo local", "Template persistence planned", "Header/logo", "Lines/tax summary", "Payment terms", "PDF preview", "Preview", "Local", "Partial"),
                    Row("TPL-STATEMENTS", "Customer and supplier statements", "Document template", "Planned", "Stub", "warning", "Jalsavo local", "Template persistence planned", "Statement body", "Ageing summary", "Remittance", "PDF preview", "Generate sample", "Local", "Planned"),
                    Row("TPL-EMAIL", "Email templates", "Delivery template", "Planned", "Stub", "warning", "Jalsavo local", "Delivery settings planned", "Payment reminder", "Remittance email", "Statement email", "Variables", "Edit template", "Local", "Planned")
                ],
                [
                    Metric("Template scope", "Invoice, quote, PO, receipt, statements, credit note, remittance, reminders, email"),
                    Metric("Variables", "{{Company.Name}}, {{Document.Number}}, {{Lines}}, {{Total}}"),
                    Metric("Persistence", "Planned")
                ],
                [
                    Event("Template rule", "Templates are local Jalsavo configuration; Xero templates are optional references only.", "Rule")
                ]),
            "Document Layouts" => new SettingsSectionProfile(
                "Document Layouts",
                "Document layouts",
                "Configure page formatting, branding, density, tax display, and output naming separately from content templates.",
                "Layout configuration",
                WorkspaceHarnessKind.SettingsWorkspace,
                OperationsRailHarnessKind.SettingsRail,
                ListHarnessKind.RegisterList,
                "No document layouts are configured.",
                [
                    Card("Default page", "A4", "AU demo default", "success"),
                    Card("Content vs layout", "Separated", "Templates own wording; layouts own presentation", "info"),
                    Card("Preview", "Planned", "Layout preview will connect to document renderers", "warning")
                ],
                [
                    Row("LAY-PAGE", "Page setup", "Layout", "A4", "Stub", "info", "Default", "Local layout planned", "Margins", "Font size", "Logo placement", "Table density", "Preview layout", "Local", "Planned"),
                    Row("LAY-TAX", "Tax display", "Layout", "Inclusive/exclusive options", "Stub", "warning", "Default", "Local layout planned", "Show tax per line", "Tax summary", "Footer style", "Brand colour", "Apply to template", "Local", "Planned"),
                    Row("LAY-OUTPUT", "Output naming", "PDF / print / email", "Planned", "Stub", "warning", "Default", "Local layout planned", "PDF", "Print", "Email attachment naming", "Reset default", "Save layout", "Local", "Planned")
                ],
                [
                    Metric("Page default", "A4"),
                    Metric("Template boundary", "Content templates separate from layout profiles"),
                    Metric("Renderer binding", "Planned")
                ],
                [
                    Event("Layout rule", "Document Layouts define presentation/page formatting, not document wording.", "Rule")
                ]),
            "Security" => new SettingsSectionProfile(
                "Security",
                "Security",
                "Configure identity, authentication, sessions, export protection, encryption readiness, and security audit readiness.",
                "Security configuration",
                WorkspaceHarnessKind.SettingsWorkspace,
                OperationsRailHarnessKind.SettingsRail,
                ListHarnessKind.RegisterList,
                "No security settings are configured.",
                [
                    Card("Identity & Authentication", "Local enabled", "Xero and GardeVo SSO are visibly planned providers", "success"),
                    Card("MFA / passkeys", "Planned", "Do not imply support until platform flows exist", "warning"),
                    Card("Authorisation summary", "Users & Access", "Roles, permissions, membership, invites, and overlays live in Users & Access", "info")
                ],
                [
                    Row("SEC-LOCAL", "Jalsavo local authentication", "Identity provider", "Enabled", "Stub", "success", "Local account", "Password/passkey/MFA planned", "Password login", "Passkeys", "MFA", "Sign-in history", "Configure MFA", "Local", "Partial"),
                    Row("SEC-XERO", "Xero SSO", "Planned identity provider", "Optional / Required modes planned", "Planned", "warning", "Xero OAuth is integration identity today", "No product login wired", "Connect/disconnect planned", "Require Xero login planned", "Allow local login planned", "Last login unavailable", "Connect Xero - Planned", "Sidecar", "Planned"),
                    Row("SEC-GARDEVO", "GardeVo / inControl SSO", "Identity provider", "Future hosted model", "Planned", "warning", "GardeVo identity", "Hosted sessions planned", "Connect/disconnect", "Manage sessions", "Optional/Required modes", "Role mapping", "Connect GardeVo", "Hosted", "Planned"),
                    Row("SEC-SESSIONS", "Session controls", "Session policy", "Timeout / auto-lock", "Stub", "info", "Local app", "Persistence planned", "Remember device", "MFA after inactivity", "Unlock on launch", "Security audit", "Manage sessions", "Local", "Planned"),
                    Row("SEC-EXPORT", "Export protection and encryption", "Data protection", "Company files encrypted; exports planned", "Partial", "info", "Local app", "Company key store wired", "Encrypted company file", "Encrypted attachments planned", "Diagnostics redaction", "One-time password", "Generate export password", "Local", "Partial")
                ],
                [
                    Metric("Providers", "Jalsavo Local enabled; Xero SSO and GardeVo / inControl SSO planned"),
                    Metric("Modes", "Jalsavo Only, Xero Optional, Xero Required, GardeVo Optional, GardeVo Required"),
                    Metric("Audit", "Last login, provider used, failed attempts, active sessions")
                ],
                [
                    Event("Identity rule", "External providers may authenticate users; Users & Access owns the roles and permissions workspace.", "Accepted"),
                    Event("Honest security", "Company-file encryption is implemented; MFA, passkeys, attachment encryption, and export passwords remain planned until implemented.", "Guardrail")
                ]),
            "GardeVo Connection" => new SettingsSectionProfile(
                "GardeVo Connection",
                "GardeVo connection",
                "Attach this Jalsavo company file to a specific GardeVo/Xero organisation and request the initial Jalsavo export.",
                "GardeVo bridge",
                WorkspaceHarnessKind.SettingsWorkspace,
                OperationsRailHarnessKind.SettingsRail,
                ListHarnessKind.RegisterList,
                "Open a company file before connecting to GardeVo.",
                [
                    Card("Browser authorization", "Ready", "OAuth authorization code with S256 PKCE; GardeVo owns password and MFA", "success"),
                    Card("Attachment identity", "Durable", "Locks this local company to one reviewed GardeVo/Xero organisation", "success"),
                    Card("Initial export", "Async FullLatest", "Polls, verifies SHA-256, previews, and imports through the Jalsavo evidence path", "info")
                ],
                [
                    Row("CC-LOGIN", "GardeVo authorization", "Authentication", "OIDC / OAuth PKCE", "Ready", "success", "System browser", "Loopback callback", "Password stays in GardeVo", "MFA supported", "Encrypted rotating refresh token", "Revocable", "Sign in / reauthenticate", "GardeVo", "Implemented"),
                    Row("CC-ATTACH", "Organisation attachment", "Identity", "AttachmentId", "Ready", "success", "GardeVo API", "Durable local client instance", "GardeVo org ID", "Xero tenant", "Fingerprint hash", "Mismatch blocked", "Review attachment", "GardeVo", "Implemented"),
                    Row("CC-EXPORT", "Initial Jalsavo export", "Evidence", "FullLatest", "Ready", "success", "Durable GardeVo job", "Verified local copy", "Datapack ZIP", "Cancellable polling", "SHA-256 and ZIP path checks", "Import guarded", "Export and import", "GardeVo", "Implemented")
                ],
                [
                    Metric("API host", "api.xb.v31.uk.gardevo.example"),
                    Metric("Export mode", "FullLatest"),
                    Metric("Attachment scope", "One GardeVo/Xero organisation"),
                    Metric("Credentials", "Encrypted locally; refresh token revocable")
                ],
                [
                    Event("Authority boundary", "GardeVo supplies source evidence; Jalsavo keeps local accounting authority.", "Boundary"),
                    Event("Org binding", "Bridge requests use AttachmentId so sync cannot drift to a different Xero organisation.", "Accepted"),
                    Event("Disconnect", "Refresh token is revoked and local credentials are cleared; imported evidence remains.", "Implemented")
                ]),
            "Backups" => new SettingsSectionProfile(
                "Backups",
                "Backups",
                "Configure local backups, restore points, recovery packs, retention, and future GardeVo/inControl backup.",
                "Backup configuration",
                WorkspaceHarnessKind.SettingsWorkspace,
                OperationsRailHarnessKind.SettingsRail,
                ListHarnessKind.RegisterList,
                "No backup configuration is available.",
                [
                    Card("Backup status", "Planned", "Manual backup workflow is not wired yet", "warning"),
                    Card("Restore safety", "Required", "Restore must create a safety copy first", "success"),
                    Card("Recovery pack", "Planned", "Export pack will support UAT and support handoff", "warning")
                ],
                [
                    Row("BKP-STATUS", "Backup status", "Continuity", "{SourceFileName}", "Stub", "warning", "Current import preserved", "Local backup planned", "Last backup", "Next scheduled", "Location", "Size", "Backup now", "Local", "Planned"),
                    Row("BKP-SCHEDULE", "Schedule and retention", "Policy", "Manual / daily / weekly", "Stub", "warning", "No schedule", "Retention planned", "Keep last N", "Monthly archives", "Verify latest", "Open folder", "Save schedule", "Local", "Planned"),
                    Row("BKP-RESTORE", "Restore and recovery pack", "Recovery", "Safety copy required", "Stub", "info", "No restore selected", "Confirmation required", "Restore backup", "Verify backup", "Export recovery pack", "Cloud backup future", "Restore backup", "Local", "Planned")
                ],
                [
                    Metric("Company file", "{CompanyFileLocation}"),
                    Metric("Restore rule", "Never overwrite active company file without confirmation"),
                    Metric("Safety copy", "Required")
                ],
                [
                    Event("Backup guardrail", "Backup and restore actions must never silently do nothing.", "Rule")
                ]),
            "Storage" => new SettingsSectionProfile(
                "Storage",
                "Storage",
                "Show local company file, database, attachments, cache, logs, migration, and integrity status.",
                "Storage diagnostics",
                WorkspaceHarnessKind.SettingsWorkspace,
                OperationsRailHarnessKind.SettingsRail,
                ListHarnessKind.RegisterList,
                "No storage information is available.",
                [
                    Card("Company file", "{CompanyFileLocation}", "Local SQLite-backed company package", "success"),
                    Card("Database", "SQLite", "Single-user local storage and test store", "success"),
                    Card("Integrity tools", "Planned", "Compact/check/move storage actions are not wired", "warning")
                ],
                [
                    Row("STO-FILE", "Company file path", "Local storage", "{CompanyFileLocation}", "Visible", "success", "Local company file", "Read-only display", "Open location", "Move planned", "Manifest planned", "No shared SQLite team mode", "Open folder", "Local", "Read-only"),
                    Row("STO-DB", "Database", "SQLite", "Local company file", "Visible", "success", "Local store", "Integrity planned", "Database size", "Migration version", "Compact", "Check integrity", "Run compact/check", "Local", "Planned"),
                    Row("STO-FILES", "Attachments, cache, and logs", "Local storage", "Locations planned", "Stub", "warning", "Local app", "Storage manifest planned", "Attachments", "Cache size", "Logs size", "Clear cache", "Export manifest", "Local", "Planned")
                ],
                [
                    Metric("Company file", "{CompanyFileLocation}"),
                    Metric("Database type", "SQLite"),
                    Metric("Team mode rule", "Do not share a SQLite file for multi-user mode")
                ],
                [
                    Event("Storage rule", "SQLite is for single-user mode, desktop cache, import staging, and tests.", "Rule")
                ]),
            "Diagnostics" => new SettingsSectionProfile(
                "Diagnostics",
                "Diagnostics",
                "Run support/admin diagnostics with redaction, health checks, logs, and support bundle readiness.",
                "Diagnostics",
                WorkspaceHarnessKind.SettingsWorkspace,
                OperationsRailHarnessKind.SettingsRail,
                ListHarnessKind.RegisterList,
                "No diagnostics are available.",
                [
                    Card("Redaction", "Required", "Support bundles must redact secrets and identifiers", "success"),
                    Card("Runtime health", ".NET / Avalonia", "App/runtime details are local diagnostics", "info"),
                    Card("Support bundle", "Planned", "Export remains unavailable until redaction is wired", "warning")
                ],
                [
                    Row("DIA-RUNTIME", "Runtime summary", "Diagnostics", ".NET / Avalonia", "Visible", "info", "Local app", "Read-only", "App version", "OS", "API endpoint", "Worker status", "Copy summary", "Local", "Read-only"),
                    Row("DIA-HEALTH", "Health checks", "Diagnostics", "Local mode", "Stub", "info", "Local app", "Run checks planned", "Database", "Recent errors", "Recent warnings", "Health check", "Run diagnostics", "Local", "Planned"),
                    Row("DIA-BUNDLE", "Redacted support bundle", "Diagnostics export", "Planned", "Unavailable", "warning", "Local app", "Redaction required", "Tokens", "Tenant IDs", "Bank/payroll identifiers", "Personal data", "Export bundle", "Local", "Planned")
                ],
                [
                    Metric("Redaction", "Required before support export"),
                    Metric("Export", "Planned"),
                    Metric("Sensitive fields", "Tokens, tenant IDs, bank identifiers, payroll identifiers, personal data")
                ],
                [
                    Event("Diagnostics boundary", "Diagnostics is the only Settings page where technical diagnostics are primary.", "Rule")
                ]),
            _ => throw new ArgumentOutOfRangeException(nameof(name), name, "Unknown Settings subsection.")
        };

    /// <summary>
    /// Supplies the one-line caption under each tab in BuildSubsections. Tuple patterns are tried
    /// top to bottom. The ("Templates", _) arm covers every Templates tab, so "Invoice" gives
    /// "Invoice template configuration." Pairs with no arm get "page / subsection", for example
    /// ("Backups", "Restore") becomes "Backups / Restore" and ("Security", "Encryption") becomes
    /// "Security / Encryption". Adding a specific caption for a Templates tab means placing its arm
    /// above the wildcard.
    /// </summary>
    private static string SubsectionDetail(string page, string subsection) => (page, subsection) switch
    {
        ("Company", "Overview") => "Company identity, source summary, and current local authority.",
        ("Company", "Accounting") => "Financial year, base currency, tax basis, payment terms, and lock dates.",
        ("Company", "Xero Relationship") => "Imported source tenant, source identity, and override boundary.",
        ("Company", "Local Overrides") => "Jalsavo-owned company profile overrides.",
        ("Users & Access", "Users") => "Local, imported, invited, and system users.",
        ("Users & Access", "Roles & Permissions") => "Jalsavo-owned role and permission model.",
        ("Users & Access", "Access Overlays") => "Local access scopes and future hosted overrides.",
        ("Users & Access", "Access Audit") => "Membership and permission-change audit readiness.",
        ("Currencies", "Currencies") => "Base and enabled currencies.",
        ("Currencies", "Exchange Rates") => "Rate source, imported rates, local cache, and refresh readiness.",
        ("Currencies", "Rounding") => "Currency rounding and commercial precision rules.",
        ("Currencies", "Multi-currency (Planned)") => "Visible readiness without implying posting support.",
        ("Templates", _) => subsection + " template configuration.",
        ("Security", "Identity") => "Local auth, passkeys, MFA, and planned external SSO.",
        ("Security", "Authorisation") => "Summary only; Users & Access owns permissions.",
        ("Security", "Sessions") => "Timeout, auto-lock, remembered device, and inactivity requirements.",
        ("Diagnostics", "Runtime") => "App/runtime/database/worker status.",
        ("Diagnostics", "Support Bundle") => "Redaction-safe support export readiness.",
        _ => page + " / " + subsection
    };

    /// <summary>
    /// Only the four Company subsections have fixed content here. Anything else falls through to
    /// GenericGroups, built from the section's rows. The name, country, tax mode, base currency and
    /// financial year end come from the open company file's header (the saved profile), the
    /// tenant, last import and imported name from its import; a value the file does not hold
    /// shows as "-". The rest is literal display text, as is the whole page with no company file
    /// open.
    /// </summary>
    private static IReadOnlyList<SettingsWorkspaceGroupViewModel> CompanyGroups(WorkspaceSectionViewModel section, string selected, LocalCompanyFileHeader? header, GardeVoImportResult? import) =>
        selected switch
        {
            "Overview" =>
            [
                Group("Company identity", "Imported source identity sits beside planned Jalsavo local overrides.",
                [
                    Item("Legal name", header?.CompanyName ?? "Harbourview Demo AU Company Pty Ltd", "Local override planned; source remains preserved.", "success"),
                    Item("Trading name", header?.CompanyName ?? "Harbourview Demo AU Company", "Imported source value with local override path.", "success"),
                    Item("Country / Jurisdiction", header?.CountryRegion ?? "Australia", "GST jurisdiction shown from current company context.", "success"),
                    Item("ABN / GST", "-", "Demo company tax identifier for setup reference.", "info"),
                    Item("Company reg. no.", "-", "Local override persistence is planned.", "info"),
                    Item("Address", "-", "Displayed as configuration, not source evidence row.", "info")
                ]),
                Group("Local override", "Jalsavo-owned company profile values will be edited and audited here.",
                [
                    Item("Legal name", header?.CompanyName ?? "Harbourview Demo AU Company Pty Ltd", "Local authority badge remains visible before editing lands.", "success"),
                    Item("Trading name", header?.CompanyName ?? "Harbourview Demo AU Company", "Save/discard/reset controls are planned until persistence exists.", "info"),
                    Item("Phone", "-", "Company contact field from the reference pattern.", "info"),
                    Item("Email", "-", "Company contact field from the reference pattern.", "info"),
                    Item("Website", "-", "Company contact field from the reference pattern.", "info")
                ]),
                Group("Source summary", "Imported data is read-only. Local overrides are applied on top.",
                [
                    Item("Authority mode", "Local Authoritative", "Jalsavo owns local configuration and future posting rules.", "success"),
                    Item("Source system", "Xero", "Xero remains integration/source context.", "info"),
                    Item("Connected tenant", import?.Organisation?.Name ?? "-", "Demo tenant shown for build-out reference.", "info"),
                    Item("Last import", LastImport(import), "Reference timestamp for the UI example.", "info"),
                    Item("Imported company name", import?.Metadata.CompanyName ?? "-", "Source value must remain distinct from local override.", "info")
                ]),
                Group("Company snapshot", "High-signal setup facts that also appear in the Settings rail summary.",
                [
                    Item("Jurisdiction", header is null ? "Australia (GST)" : $"{header.CountryRegion} ({header.TaxModeRegion})", "Company summary value.", "success"),
                    Item("Financial year end", header is null ? "30 June" : FinancialYearEnd(header.FinancialYearStartMonth), "Accounting setup value.", "info"),
                    Item("Base currency", header?.BaseCurrency ?? "AUD Australian Dollar", "Current base currency.", "success"),
                    Item("Tax basis", "Accrual", "Tax setup value.", "info"),
                    Item("Payment terms", "30 days", "Default terms are configuration, not ledger data.", "info"),
                    Item("Lock dates", "-", "Posting lock workflow is planned.", "warning")
                ])
            ],
            "Accounting" =>
            [
                Group("Accounting", "Financial year, base currency, tax basis, payment terms, and lock-date readiness.",
                [
                    Item("Financial year end", header is null ? "30 June" : FinancialYearEnd(header.FinancialYearStartMonth), "Shown from the reference company setup.", "info"),
                    Item("Base currency", header?.BaseCurrency ?? "AUD", "Imported source currency; local override persistence is planned.", "success"),
                    Item("Tax basis", "Accrual", "Tax basis feeds future tax/posting validation.", "info"),
                    Item("Payment terms", "30 days", "Default payment terms are configuration.", "info"),
                    Item("Lock dates", "-", "Posting blockers land with posting authority.", "warning")
                ])
            ],
            "Xero Relationship" =>
            [
                Group("Xero / Import Relationship", "Imported company identity is source evidence; Xero does not own local configuration.",
                [
                    Item("Source system", "Xero", "Xero is integration metadata and sync sidecar.", "info"),
                    Item("Connected tenant", import?.Organisation?.Name ?? "-", "Tenant display is contextual, not permission authority.", "info"),
                    Item("Last import", LastImport(import), "Displayed for source relationship clarity.", "success"),
                    Item("Imported company name", import?.Metadata.CompanyName ?? "-", "Source value remains read-only.", "info"),
                    Item("Imported ABN", "-", "Imported tax identifier remains source evidence.", "info"),
                    Item("Authority mode", "Local Authoritative", "Jalsavo local configuration is explicit.", "success")
                ])
            ],
            "Local Overrides" =>
            [
                Group("Local Overrides", "Local company identity changes will sit beside imported source identity.",
                [
                    Item("Legal/trading name override", "Planned", "Source values remain read-only until local overrides are saved.", "warning"),
                    Item("Address/contact overrides", "Planned", "Configuration events will be audited later.", "warning"),
                    Item("Company logo", "Planned", "PNG or SVG upload and size validation land with persistence.", "warning"),
                    Item("Discard changes", "Planned", "Visible page action, disabled until editable state exists.", "warning"),
                    Item("Save changes", "Planned", "Visible page action, disabled until persistence exists.", "warning")
                ])
            ],
            _ => GenericGroups(section, selected)
        };

    /// <summary>
    /// Builds the Users &amp; Access content from literal text only; it takes no company or import
    /// data. "Users" returns two groups: the membership list and its filter placeholders. "Roles
    /// &amp; Permissions" and "Access Overlays" return one group each. The default arm serves
    /// "Access Audit", and also any unrecognised selection, since BuildGroups passes non-blank
    /// values through unchanged.
    /// </summary>
    private static IReadOnlyList<SettingsWorkspaceGroupViewModel> UsersAccessGroups(string selected) =>
        selected switch
        {
            "Users" =>
            [
                Group("Users", "Membership rows stay in the workspace. Row actions are small actions, not detail modals.",
                [
                    Item("Alex Morgan (You)", "Owner / Active", "alex.morgan@owner-demo.example - Local - Full access - Today 09:12", "success"),
                    Item("Jane Accountant", "Accountant / Active", "jane.accountant@demo.com.au - Xero imported - Financial + Reports - Yesterday 16:45", "success"),
                    Item("Bookkeeper User", "Bookkeeper / Active", "bookkeeper@demo.com.au - Local - Day to day + Contacts - 2 Jun 2026", "success"),
                    Item("Read Only User", "Read-only / Active", "readonly@demo.com.au - Local - Reports only - 29 May 2026", "info"),
                    Item("Xero Sync Service", "System / Active", "xero-sync@demo.com.au - Xero imported - Integration user - Today 08:55", "info"),
                    Item("Amanda Smith", "Payroll admin / Invited", "amanda.smith@demo.com - Invited - Invite action remains planned.", "warning")
                ]),
                Group("Filters", "Search and filter controls appear above the table once interaction is wired.",
                [
                    Item("Search", "Planned", "Search users by name or email.", "warning"),
                    Item("Source filter", "All", "Local, Xero imported, invited, and system source filters.", "info"),
                    Item("Status filter", "All", "Active, invited, disabled, and planned states.", "info"),
                    Item("Role filter", "All", "Owner, Accountant, Bookkeeper, Payroll admin, Read-only, System.", "info")
                ])
            ],
            "Roles & Permissions" =>
            [
                Group("Roles & Permissions", "Users & Access owns Jalsavo roles, permissions, membership, invites, overlays, and company-file access.",
                [
                    Item("Owner", "Full access", "Can configure settings, users, and company file access.", "success"),
                    Item("Accountant", "Financial + Reports", "Accounting workflows and reports without security ownership.", "info"),
                    Item("Bookkeeper", "Day to day + Contacts", "Operational access for contacts, sales, purchases, and banking tasks.", "info"),
                    Item("Payroll admin", "Restricted", "Payroll access remains privacy-gated and planned.", "warning"),
                    Item("Read-only", "Reports only", "Cannot mutate accounting workflows or settings.", "info")
                ])
            ],
            "Access Overlays" =>
            [
                Group("Access Overlays", "Local access scopes prepare the hosted model without implying server enforcement today.",
                [
                    Item("Local owner", "Authoritative", "Current local company file owner context.", "success"),
                    Item("Xero imported users", "Evidence", "Imported identities do not grant Jalsavo permissions.", "info"),
                    Item("Hosted invitations", "Planned", "Invite flow waits for server user service.", "warning"),
                    Item("Company-file access", "Jalsavo-owned", "Local mode owns access locally; hosted mode server owns access.", "success")
                ])
            ],
            _ =>
            [
                Group("Access Audit", "Settings changes are configuration events and must eventually be audited.",
                [
                    Item("Role changes", "Planned", "Audit row required before durable role editing lands.", "warning"),
                    Item("User disables", "Planned", "Disable access is a small action with confirmation.", "warning"),
                    Item("Invites", "Hosted later", "Server-side invite audit waits for hosted identity.", "info"),
                    Item("Imported users", "Read-only evidence", "Xero import activity is source/sync evidence, not permission authority.", "info")
                ])
            ]
        };

    /// <summary>
    /// Builds the Currencies content from literal text only. "Currencies" returns two groups: the
    /// per-currency rows and the overall currency settings. "Exchange Rates" and "Rounding" return
    /// one group each. The default arm serves "Multi-currency (Planned)" and any other selection.
    /// The rates, sources and timestamps are fixed display strings, not values read from the
    /// company file or a rate provider.
    /// </summary>
    private static IReadOnlyList<SettingsWorkspaceGroupViewModel> CurrenciesGroups(string selected) =>
        selected switch
        {
            "Currencies" =>
            [
                Group("Enabled currencies", "Currency configuration stays in-place. Base currency is not a normal toggle.",
                [
                    Item("AUD - Australian Dollar", "Base / Enabled", "Latest rate to AUD 1.000000 - Base currency - Used on all documents.", "success"),
                    Item("USD - US Dollar", "Enabled", "Latest rate to AUD 0.654210 - XE.com/imported - Last updated 7 Jun 2026, 09:00 AM.", "info"),
                    Item("NZD - New Zealand Dollar", "Enabled", "Latest rate to AUD 1.085730 - XE.com/imported - Last updated 7 Jun 2026, 09:00 AM.", "info"),
                    Item("EUR - Euro", "Disabled", "Latest rate to AUD 0.614330 - Imported reference - Not used on documents.", "neutral")
                ]),
                Group("Currency settings", "Exchange rates are cached locally and refreshed from the selected source once that integration is wired.",
                [
                    Item("Base currency", "AUD Australian Dollar", "Base currency remains the company-file anchor.", "success"),
                    Item("Exchange-rate source", "XE.com / imported rates", "Provider integration remains planned.", "info"),
                    Item("Last rate update", "7 Jun 2026 09:10", "Reference timestamp for the build-out example.", "info"),
                    Item("Rounding method", "Commercial (0.01)", "Rounding rules are configuration.", "info"),
                    Item("Multi-currency support", "Planned", "Do not imply working posting support yet.", "warning")
                ])
            ],
            "Exchange Rates" =>
            [
                Group("Exchange Rates", "Rate source and local rate cache are configuration. Historical transaction rates are accounting data.",
                [
                    Item("Rate source", "XE.com / imported rates", "Manage source action remains planned.", "warning"),
                    Item("Import rates", "Planned", "No live rate-source service is wired.", "warning"),
                    Item("Refresh rates", "Planned", "Local cache refresh waits for provider integration.", "warning"),
                    Item("Rate cache", "Local", "Rates are cached locally once rate import exists.", "info")
                ])
            ],
            "Rounding" =>
            [
                Group("Rounding", "Rounding rules are configuration and must be respected by future posting/reporting workflows.",
                [
                    Item("Default precision", "0.01", "Commercial rounding for currency amounts.", "info"),
                    Item("Rate precision", "6 decimals", "Reference display for exchange-rate rows.", "info"),
                    Item("Tax/report rounding", "Planned", "Posting and reporting slices will enforce this.", "warning")
                ])
            ],
            _ =>
            [
                Group("Multi-currency (Planned)", "The UI can show readiness without pretending multi-currency posting is complete.",
                [
                    Item("Document display", "Visible", "Imported currency facts can be displayed.", "info"),
                    Item("Posting", "Planned", "Ledger posting rules for multi-currency are not implemented.", "warning"),
                    Item("Reports", "Planned", "Foreign currency report support waits for posting/reporting rules.", "warning"),
                    Item("Sync mapping", "Future", "Xero compatibility remains sidecar mapping, not local truth.", "info")
                ])
            ]
        };

    /// <summary>
    /// Builds the Security content, one group per tab, from literal text. The tab names here must
    /// match SubsectionsFor("Security"): "Identity", "Authorisation", "Sessions", "Encryption" and
    /// "Export Protection" have arms. The sixth tab, "Audit", reaches the default arm and shows the
    /// "Authentication Audit" group, as does any unrecognised selection.
    /// </summary>
    private static IReadOnlyList<SettingsWorkspaceGroupViewModel> SecurityGroups(string selected) =>
        selected switch
        {
            "Identity" =>
            [
                Group("Identity & Authentication", "Jalsavo local authentication is visible; external login providers are planned until genuinely implemented.",
                [
                    Item("Local account", "Enabled", "Local desktop owner context is available.", "success"),
                    Item("Password login", "Planned", "Unlock/login persistence is not wired yet.", "warning"),
                    Item("Passkeys", "Planned", "No platform passkey flow is implemented yet.", "warning"),
                    Item("MFA", "Planned", "Configure MFA remains disabled until authenticator/passkey support exists.", "warning"),
                    Item("Xero SSO", "Planned", "Xero OAuth is integration identity today, not Jalsavo product login.", "warning"),
                    Item("GardeVo / inControl SSO", "Future", "Hosted identity model is planned.", "info")
                ])
            ],
            "Authorisation" =>
            [
                Group("Authorisation Summary", "Security links to Users & Access; it does not own roles, permissions, membership, invites, or overlays.",
                [
                    Item("Owning workspace", "Users & Access", "Jalsavo owns roles, permissions, and company-file access.", "success"),
                    Item("External identities", "Authentication only", "External SSO does not grant Jalsavo permissions.", "info")
                ])
            ],
            "Sessions" =>
            [
                Group("Session Controls", "Session timeout, auto-lock, remembered device, and inactivity MFA controls.",
                [
                    Item("Session timeout", "Planned", "Local session persistence is not implemented yet.", "warning"),
                    Item("Auto-lock", "Planned", "Desktop lock workflow is planned.", "warning"),
                    Item("Require MFA after inactivity", "Planned", "Depends on MFA support.", "warning")
                ])
            ],
            "Encryption" =>
            [
                Group("Encryption", "Company-file, attachment, token storage, and diagnostic redaction readiness.",
                [
                    Item("Company file encryption", "Implemented", "Local company files are encrypted at rest with SQLCipher.", "success"),
                    Item("Attachment encryption", "Planned", "Attachment encryption is planned.", "warning"),
                    Item("Secure token storage", "Future", "Credential store integration lands with live sync/login work.", "info")
                ])
            ],
            "Export Protection" =>
            [
                Group("Export Protection", "Sensitive exports require explicit protection and no plaintext password storage.",
                [
                    Item("Password-protected exports", "Planned", "Export password flow is not implemented.", "warning"),
                    Item("One-time download password", "Planned", "Show-copy-once behavior is planned.", "warning")
                ])
            ],
            _ =>
            [
                Group("Authentication Audit", "Sign-in history, provider use, failed attempts, and active sessions.",
                [
                    Item("Last login", "Unavailable", "Product login is not implemented yet.", "warning"),
                    Item("Failed attempts", "Planned", "Audit events land with authentication persistence.", "warning"),
                    Item("Active sessions", "Planned", "Session management is future work.", "warning")
                ])
            ]
        };

    /// <summary>
    /// Returns one group for whichever Templates tab is selected. The title and description are
    /// built from the tab name itself, so any string works, including ones not in the Templates tab
    /// list. BuildGroups never passes a blank value here, because a blank selection is first
    /// replaced with "Invoice".
    /// </summary>
    private static IReadOnlyList<SettingsWorkspaceGroupViewModel> TemplateGroups(string selected)
    {
        // Only "Invoice", compared ordinally, gets "Default invoice renderer" with tone "info".
        // Every other tab, for example "Quote" or "Statements", shows "Planned" with tone
        // "warning". The other three items are the same for every tab.
        return
        [
            Group(selected, selected + " template configuration lives in-place. Persistence waits until document rendering is broader and stable.",
            [
                Item("Active template", selected == "Invoice" ? "Default invoice renderer" : "Planned", "No record modal; template editing will happen in this workspace.", selected == "Invoice" ? "info" : "warning"),
                Item("Preview", "Planned", "Preview opens as an in-workspace action once renderer binding exists.", "warning"),
                Item("Duplicate", "Planned", "Template duplication is planned.", "warning"),
                Item("Set default", "Planned", "Default template selection will be audited as configuration.", "warning")
            ])
        ];
    }

    /// <summary>
    /// Chooses the item list by tab and wraps it in one group titled with the tab name. "Runtime"
    /// and "Support Bundle" have their own items. "Health", "Logs" and any other value share the
    /// default pair of planned actions, so, for example, "Health" renders a group titled "Health"
    /// containing "Run diagnostics" and "Open logs".
    /// </summary>
    private static IReadOnlyList<SettingsWorkspaceGroupViewModel> DiagnosticsGroups(string selected)
    {
        // The group title is the raw selection, so an unrecognised tab name appears verbatim as
        // the heading above the default items.
        var title = selected;
        // Declared as the interface type so that each arm's collection expression converts to the
        // same target type.
        IReadOnlyList<SettingsWorkspaceItemViewModel> items = selected switch
        {
            "Runtime" =>
            [
                Item("App version", "Available", "Shown from the desktop shell build marker.", "info"),
                Item("Runtime", ".NET / Avalonia", "Runtime diagnostics are local-only.", "info"),
                Item("Database", "SQLite local mode", "Current local store status.", "success"),
                Item("Worker status", "Local mode", "No hosted worker connected.", "info")
            ],
            "Support Bundle" =>
            [
                Item("Export support bundle", "Planned", "Redaction-safe export is required before this action can run.", "warning"),
                Item("Redaction", "Required", "Tokens, tenant IDs, bank identifiers, payroll identifiers, and personal data must be removed.", "success")
            ],
            _ =>
            [
                Item("Run diagnostics", "Planned", "Diagnostics execution is not wired yet.", "warning"),
                Item("Open logs", "Planned", "Log browsing is planned.", "warning")
            ]
        };
        // Every Diagnostics tab shares this one description; only the title and items vary.
        return [Group(title, "Diagnostics are primary content here, but still render as an in-place Settings workspace, not a detail modal.", items)];
    }

    /// <summary>
    /// Like DiagnosticsGroups, returns a single group titled with the selected tab. Here both the
    /// description and the items are chosen by separate switches on the same value. The two
    /// switches must list the same tab names. A tab added to only one of them would pair its
    /// specific description with the default items, or the reverse.
    /// </summary>
    private static IReadOnlyList<SettingsWorkspaceGroupViewModel> GardeVoConnectionGroups(string selected)
    {
        var title = selected;
        // "Connect", "Initial Download" and "Sync Ownership" have their own descriptions.
        // "Diagnostics", which is the fourth tab in SubsectionsFor, and any other value use the
        // default text.
        var description = selected switch
        {
            "Connect" => "Use the primary action to authorize in the system browser, complete GardeVo MFA/consent, review an organisation, and attach this company file.",
            "Initial Download" => "The first pull creates a durable FullLatest job, polls to completion, verifies the artifact, and imports it after target-company checks.",
            "Sync Ownership" => "Every later bridge job must carry the attachment identity instead of selecting a Xero organisation directly.",
            _ => "Bridge diagnostics stay explicit so authentication, attachment, export, and download failures can be reviewed separately."
        };
        // Mirrors the description switch above: "Diagnostics" and unrecognised values fall to the
        // default arm, which lists the auth, export and disconnect items.
        IReadOnlyList<SettingsWorkspaceItemViewModel> items = selected switch
        {
            "Connect" =>
            [
                Item("Authorization", "System browser", "Authorization Code with S256 PKCE; Jalsavo never receives the GardeVo password or MFA code.", "success"),
                Item("Organisation", "Required", "Choose only from GardeVo organisations the signed-in user is entitled to access.", "warning"),
                Item("Attachment", "Durable", "The reviewed attachment and client instance survive restart and bind later export requests.", "success")
            ],
            "Initial Download" =>
            [
                Item("Mode", "FullLatest", "Downloads the latest complete Jalsavo export from GardeVo.", "info"),
                Item("Artifact", "Verified local file", "A bounded temporary download is SHA-256 checked and atomically promoted before import.", "success"),
                Item("Import", "Guarded", "ZIP paths, manifest hashes, current-file content, organisation, and tenant identity are checked before writing evidence.", "success")
            ],
            "Sync Ownership" =>
            [
                Item("Remote identity", "AttachmentId", "Sync jobs must use the attachment id, not a loose organisation selector.", "success"),
                Item("Tenant drift", "Blocked", "GardeVo rejects requests when the attachment does not match the organisation.", "success"),
                Item("Canonical truth", "Jalsavo", "Xero remains a sync target and source-evidence provider, not the ledger authority.", "info")
            ],
            _ =>
            [
                Item("Auth", "OIDC / OAuth", "Expiry refreshes silently when possible; revoked or invalid grants require browser reauthentication.", "info"),
                Item("Export", "Durable async job", "Pending/running/completed/failed states are polled with cancellation and a bounded timeout.", "info"),
                Item("Disconnect", "Revocation", "Revokes the refresh token and clears encrypted local credentials without deleting imported evidence.", "success")
            ]
        };

        // Wraps the chosen title, description and items into the page's only group.
        return [Group(title, description, items)];
    }

    /// <summary>
    /// Fallback content for pages without a dedicated builder, and for Company tabs other than its
    /// four named ones. It reads the section's live Rows at call time and takes at most the first
    /// four. Each becomes an item of Name, Status, LocalOperationalStatus and Tone. For example, a
    /// Tax Settings section built from its profile gives "Tax jurisdiction" / "Stub" / "Local setup
    /// planned" / "success" plus two more items, under the description "Tax Settings configuration
    /// for Jurisdiction. …". With no rows, one "Configuration" item shows the section's
    /// unavailable-reason text instead.
    /// </summary>
    private static IReadOnlyList<SettingsWorkspaceGroupViewModel> GenericGroups(WorkspaceSectionViewModel section, string selected) =>
        [
            Group(selected, section.Title + " configuration for " + selected + ". This is an in-place Settings workspace; persistence and destructive actions remain planned.",
                section.Rows.Count == 0
                    ? [Item("Configuration", "Planned", section.PrimaryActionUnavailableReason, "warning")]
                    : section.Rows.Take(4).Select(row => Item(row.Name, row.Status, row.LocalOperationalStatus, row.Tone)).ToArray())
        ];

    /// <summary>
    /// Thin factory so the group tables read as nested literals. Arguments are title, description
    /// and items, in that order.
    /// </summary>
    private static SettingsWorkspaceGroupViewModel Group(string title, string description, IReadOnlyList<SettingsWorkspaceItemViewModel> items) =>
        new(title, description, items);

    /// <summary>
    /// Thin factory for one displayed entry: label, value, detail and tone. The tones used in these
    /// tables are "success", "info", "warning" and "neutral". All four arguments are strings, so
    /// swapping two of them compiles and shows the wrong text silently.
    /// </summary>
    private static SettingsWorkspaceItemViewModel Item(string label, string value, string detail, string tone) =>
        new(label, value, detail, tone);

    /// <summary>
    /// The day before the financial year starts, for example "30 June" for a July start.
    /// </summary>
    private static string FinancialYearEnd(int startMonth) =>
        new DateTime(2001, startMonth, 1).AddDays(-1).ToString("d MMMM", CultureInfo.InvariantCulture);

    /// <summary>
    /// When the imported source was backed up, for example "27 May 2026, 02:04 AM"; "-" without one.
    /// </summary>
    private static string LastImport(GardeVoImportResult? import) =>
        import?.Metadata.BackupCompletedUtc?.ToString("d MMM yyyy, hh:mm tt", CultureInfo.InvariantCulture) ?? "-";

    /// <summary>
    /// The Company page's jurisdiction and financial year end badges as the open company's saved
    /// profile holds them; any other badge keeps its value.
    /// </summary>
    internal static string CompanyBadgeValue(StatusCardViewModel card, LocalCompanyFileHeader header) => card.Label switch
    {
        "Jurisdiction" => header.CountryRegion,
        "Financial year end" => FinancialYearEnd(header.FinancialYearStartMonth),
        _ => card.Value
    };

    /// <summary>
    /// Static description of one Settings page, consumed only by BuildSection. Title serves both as
    /// the page name shown and as the suffix of the "Settings:" key, so it must equal the name
    /// passed to ProfileFor. EmptyState is the text shown when the section has nothing to list. The
    /// four lists hold the raw cards, rows, metrics and events, whose placeholder-bearing fields
    /// BuildSection resolves.
    /// </summary>
    private sealed record SettingsSectionProfile(
        string Title,
        string Heading,
        string Description,
        string InspectorTitle,
        WorkspaceHarnessKind WorkspaceHarness,
        OperationsRailHarnessKind RailHarness,
        ListHarnessKind ListHarness,
        string EmptyState,
        IReadOnlyList<SettingsCard> Cards,
        IReadOnlyList<SettingsRow> Rows,
        IReadOnlyList<SettingsMetric> Metrics,
        IReadOnlyList<SettingsEvent> Events);

    /// <summary>
    /// Raw status badge. Value may contain placeholders, which BuildSection resolves; Title, Detail
    /// and Tone are shown as written.
    /// </summary>
    private sealed record SettingsCard(string Title, string Value, string Detail, string Tone);

    /// <summary>
    /// Raw row whose fifteen fields map one to one, in order, onto the WorkItemRowViewModel
    /// constructor in BuildSection. The field names come from that row model. The settings tables
    /// fill each slot with plain display text; for example, SentState holds captions such as
    /// "Legal/trading name" or "Prefix". Only Amount is placeholder-resolved.
    /// </summary>
    private sealed record SettingsRow(
        string Reference,
        string Name,
        string Type,
        string Amount,
        string Status,
        string Tone,
        string SourceStatus,
        string LocalOperationalStatus,
        string SentState,
        string PaymentState,
        string AmountPaid,
        string AmountDue,
        string DueState,
        string RemoteSyncStatus,
        string CapabilityState);

    /// <summary>
    /// Label/value pair for the inspector metrics. Value is placeholder-resolved, the label is not.
    /// </summary>
    private sealed record SettingsMetric(string Label, string Value);

    /// <summary>
    /// Inspector event entry, copied verbatim, with no placeholder resolution.
    /// </summary>
    private sealed record SettingsEvent(string Title, string Description, string Status);

    /// <summary>
    /// Shorthand constructor keeping profile tables on one line per card; arguments are title,
    /// value, detail and tone.
    /// </summary>
    private static SettingsCard Card(string title, string value, string detail, string tone) =>
        new(title, value, detail, tone);

    /// <summary>
    /// Fifteen positional strings, passed straight through in declaration order. Because every
    /// parameter is a string, a table row with two arguments swapped still compiles and simply
    /// displays the wrong column. When editing the tables, count positions against SettingsRow: the
    /// fourth is the resolved Amount and the eighth is the LocalOperationalStatus that
    /// GenericGroups shows as an item's detail.
    /// </summary>
    private static SettingsRow Row(
        string reference,
        string name,
        string type,
        string amount,
        string status,
        string tone,
        string sourceStatus,
        string localOperationalStatus,
        string sentState,
        string paymentState,
        string amountPaid,
        string amountDue,
        string dueState,
        string remoteSyncStatus,
        string capabilityState) =>
        new(reference, name, type, amount, status, tone, sourceStatus, localOperationalStatus, sentState, paymentState, amountPaid, amountDue, dueState, remoteSyncStatus, capabilityState);

    /// <summary>
    /// Shorthand for a metric. The value may carry placeholders such as {CompanyFileLocation}.
    /// </summary>
    private static SettingsMetric Metric(string label, string value) => new(label, value);

    /// <summary>
    /// Shorthand for an inspector event: title, description and status, shown exactly as written.
    /// </summary>
    private static SettingsEvent Event(string title, string description, string status) =>
        new(title, description, status);
}
