/*
 * Builds the Ledger sub-section view models for the demo accounting workspace from a GardeVo
 * import result and three precomputed reports (trial balance, general ledger, journal validation),
 * and turns contacts and quotes into register rows. AddLedgerSubmenuSections writes nine
 * "Ledger:…" entries into the caller's dictionary, and one of them is copied from the existing
 * "Ledger" entry, so that entry must be added first. Each row builder turns its results into an
 * array and falls back to an EmptyRows placeholder when nothing is left. SectionMetrics turns an
 * optional import-section summary into four display metrics.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Jalsavo.Contracts;
using Jalsavo.Import.GardeVo;
using Jalsavo.Reporting;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// Fills nine keys through the indexer, so calling it again replaces earlier entries instead of
    /// throwing. Each section gets its own BuildLedgerReferenceCards call from the same three
    /// inputs. Journal Entries, Manual Journals, General Ledger, Trial Balance, Audit Trail and
    /// Account Lines use the LedgerList harness with LedgerExport bulk actions. Chart of Accounts,
    /// Tax Rates and Tracking Categories use RegisterList with SelectionActions.
    /// </summary>
    private static void AddLedgerSubmenuSections(
        IDictionary<string, WorkspaceSectionViewModel> sections,
        GardeVoImportResult result,
        ObservableCollection<StatusCardViewModel> cards,
        TrialBalanceReport trialBalance,
        GeneralLedgerReport generalLedger,
        JournalBalanceValidationReport validation)
    {
        // Built with a `with` copy of sections["Ledger"], so this throws KeyNotFoundException if
        // "Ledger" is absent. Any property not set below keeps the Ledger section's value; the
        // other sections fill that slot through their fourth constructor argument. "Active
        // accounts" counts every account whose Status is not "ARCHIVED", ignoring case. A null
        // status also counts as active, so statuses "ACTIVE", "archived" and null give 2. The
        // variance is always shown as AUD.
        sections["Ledger:Chart of Accounts"] = sections["Ledger"] with
        {
            Title = "Chart of Accounts",
            Heading = "Chart of accounts",
            Description = "Imported account master data with trial-balance projection, tax defaults, reporting codes, and source evidence.",
            Cards = BuildLedgerReferenceCards(result, trialBalance, validation),
            Rows = BuildAccountRows(result, trialBalance),
            DetailMetrics = new ObservableCollection<DetailMetricViewModel>
            {
                new("Accounts", $"{result.Accounts.Count:N0} imported"),
                new("Active accounts", $"{result.Accounts.Count(account => !string.Equals(account.Status, "ARCHIVED", StringComparison.OrdinalIgnoreCase)):N0}"),
                new("Trial-balance variance", Money(trialBalance.Variance, "AUD")),
                new("Source rule", "Imported accounts are read-only evidence")
            },
            InspectorEvents = StandardInspector("Account", "Imported account payloads and trial-balance projections are source evidence.", "Account CRUD and remapping are planned."),
            Module = "Ledger",
            SurfaceKey = "Ledger:Chart of Accounts",
            DeclaredWorkspaceHarness = WorkspaceHarnessKind.Register,
            DeclaredRailHarness = OperationsRailHarnessKind.SelectionRail,
            DeclaredListHarness = ListHarnessKind.RegisterList,
            DeclaredRowOpenBehavior = RowOpenBehaviorKind.OpenEntityWorkspace,
            DeclaredEmptyState = "No chart of accounts records are available.",
            DeclaredBulkActionModel = BulkActionModelKind.SelectionActions
        };

        // The "Components" metric adds up component counts across all tax rates. For example, two
        // rates with 1 and 3 components show "4 imported". That total is formatted with N0, which
        // uses the current culture's group separator.
        sections["Ledger:Tax Rates"] = new WorkspaceSectionViewModel(
            "Tax Rates",
            "Tax rates",
            "Imported tax-rate reference data and component detail. Local mapping/review overlays are Phase 5 scope.",
            "Tax-rate inspector",
            BuildLedgerReferenceCards(result, trialBalance, validation),
            BuildTaxRateRows(result),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Tax rates", $"{result.TaxRates.Count:N0} imported"),
                new("Components", $"{result.TaxRates.Sum(taxRate => taxRate.Components.Count):N0} imported"),
                new("Source rule", "Imported tax rates are read-only evidence"),
                new("Local review", "Mapping/review overlays are Phase 5 durable records")
            },
            StandardInspector("Tax rate", "Imported tax rates and components remain source evidence.", "Tax mapping/review overlays are local Phase 5 records; tax calculation/posting is Phase 6."),
            "Ledger",
            "Ledger:Tax Rates",
                WorkspaceHarnessKind.Register,
                OperationsRailHarnessKind.SelectionRail,
                ListHarnessKind.RegisterList,
                RowOpenBehaviorKind.OpenEntityWorkspace,
            "No tax rates are available.",
            BulkActionModelKind.SelectionActions);

        // "Options" adds up option counts across all tracking categories, so an empty category
        // adds 0 but still counts in "Categories".
        sections["Ledger:Tracking Categories"] = new WorkspaceSectionViewModel(
            "Tracking Categories",
            "Tracking categories",
            "Imported tracking categories and options with local mapping/review overlay readiness.",
            "Tracking inspector",
            BuildLedgerReferenceCards(result, trialBalance, validation),
            BuildTrackingCategoryRows(result),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Categories", $"{result.TrackingCategories.Count:N0} imported"),
                new("Options", $"{result.TrackingCategories.Sum(category => category.Options.Count):N0} imported"),
                new("Source rule", "Imported tracking options are read-only evidence"),
                new("Local review", "Mapping/review overlays are Phase 5 durable records")
            },
            StandardInspector("Tracking", "Imported tracking categories and options remain source evidence.", "Tracking mapping/review overlays are local Phase 5 records; validation consumes them later."),
            "Ledger",
            "Ledger:Tracking Categories",
                WorkspaceHarnessKind.Register,
                OperationsRailHarnessKind.SelectionRail,
                ListHarnessKind.RegisterList,
                RowOpenBehaviorKind.OpenEntityWorkspace,
            "No tracking categories are available.",
            BulkActionModelKind.SelectionActions);

        // The journal counts come from the validation report, not from result.Journals. They
        // therefore match whatever set of journals that report checked.
        sections["Ledger:Journal Entries"] = new WorkspaceSectionViewModel(
            "Journal Entries",
            "Journal entries",
            "Imported journal evidence. Posted ledger entries remain append-only once Jalsavo posts them.",
            "Journal evidence",
            BuildLedgerReferenceCards(result, trialBalance, validation),
            BuildJournalRows(result),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Journals", $"{validation.TotalJournals:N0} imported"),
                new("Balanced", $"{validation.BalancedJournals:N0}"),
                new("Unbalanced", $"{validation.UnbalancedJournals:N0}"),
                new("Source rule", "Imported journals are read-only evidence")
            },
            StandardInspector("Journal", "Imported journal source payloads remain immutable.", "Reversal and adjustment workflows are planned."),
            "Ledger",
            "Ledger:Journal Entries",
                WorkspaceHarnessKind.LedgerExplorer,
                OperationsRailHarnessKind.FilterRail,
                ListHarnessKind.LedgerList,
                RowOpenBehaviorKind.OpenLedgerDetail,
            "No journal entries are available.",
            BulkActionModelKind.LedgerExport);

        // This section alone takes its metrics from SectionMetrics. It looks up the import section
        // named "ManualJournals" instead of counting records directly, so its metrics show
        // source-section presence and record count rather than manual-journal totals.
        sections["Ledger:Manual Journals"] = new WorkspaceSectionViewModel(
            "Manual Journals",
            "Manual journals",
            "Imported manual journals plus the local New Journal workflow available from the main Ledger surface.",
            "Manual journal inspector",
            BuildLedgerReferenceCards(result, trialBalance, validation),
            BuildManualJournalRows(result),
            SectionMetrics(result, "ManualJournals", "Use Ledger > New Journal for local drafts"),
            StandardInspector("Manual journal", "Imported manual journals are source evidence.", "Local manual journal drafts are available from the Ledger primary action."),
            "Ledger",
            "Ledger:Manual Journals",
                WorkspaceHarnessKind.LedgerExplorer,
                OperationsRailHarnessKind.FilterRail,
                ListHarnessKind.LedgerList,
                RowOpenBehaviorKind.OpenLedgerDetail,
            "No manual journals are available.",
            BulkActionModelKind.LedgerExport);

        // The Account metric joins code and name with a space and trims the result. A null or
        // empty code therefore shows just the name, and both empty shows an empty string. Debits
        // and credits are formatted as AUD whatever the ledger's own currency.
        sections["Ledger:General Ledger"] = new WorkspaceSectionViewModel(
            "General Ledger",
            "General ledger",
            "General ledger projection for the current account sample. Full account selector is planned.",
            "General ledger inspector",
            BuildLedgerReferenceCards(result, trialBalance, validation),
            BuildGeneralLedgerRows(generalLedger),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Account", $"{generalLedger.AccountCode} {generalLedger.AccountName}".Trim()),
                new("Rows", $"{generalLedger.Rows.Count:N0}"),
                new("Debits", Money(generalLedger.TotalDebits, "AUD")),
                new("Credits", Money(generalLedger.TotalCredits, "AUD"))
            },
            StandardInspector("General ledger", "Rows are projections from imported journal evidence.", "Account selection and export are planned."),
            "Ledger",
            "Ledger:General Ledger",
                WorkspaceHarnessKind.LedgerExplorer,
                OperationsRailHarnessKind.FilterRail,
                ListHarnessKind.LedgerList,
                RowOpenBehaviorKind.OpenLedgerDetail,
            "No general ledger rows are available.",
            BulkActionModelKind.LedgerExport);

        // Debits, credits and variance all come from the trial-balance report and are labelled
        // AUD, the same report the Chart of Accounts variance metric reads.
        sections["Ledger:Trial Balance"] = new WorkspaceSectionViewModel(
            "Trial Balance",
            "Trial balance",
            "Trial balance projection from imported journals.",
            "Trial balance inspector",
            BuildLedgerReferenceCards(result, trialBalance, validation),
            BuildTrialBalanceRows(trialBalance),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Accounts", $"{trialBalance.Rows.Count:N0}"),
                new("Debits", Money(trialBalance.TotalDebits, "AUD")),
                new("Credits", Money(trialBalance.TotalCredits, "AUD")),
                new("Variance", Money(trialBalance.Variance, "AUD"))
            },
            StandardInspector("Trial balance", "Trial balance is a projection from imported journal evidence.", "Report export and drilldown are planned."),
            "Ledger",
            "Ledger:Trial Balance",
                WorkspaceHarnessKind.LedgerExplorer,
                OperationsRailHarnessKind.FilterRail,
                ListHarnessKind.LedgerList,
                RowOpenBehaviorKind.OpenLedgerDetail,
            "No trial balance rows are available.",
            BulkActionModelKind.LedgerExport);

        // "Validation" reads "Balanced" only when UnbalancedJournals is exactly 0. An import with
        // no journals at all also shows "Balanced". "Remote IDs" counts only snapshots whose
        // XeroId has a value.
        sections["Ledger:Audit Trail"] = new WorkspaceSectionViewModel(
            "Audit Trail",
            "Ledger audit trail",
            "Import, validation, source mapping, and future local posting audit events.",
            "Ledger audit inspector",
            BuildLedgerReferenceCards(result, trialBalance, validation),
            BuildLedgerAuditRows(result, validation),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Source snapshots", $"{result.SourceSnapshots.Count:N0} preserved"),
                new("Remote IDs", $"{result.SourceSnapshots.Count(snapshot => snapshot.XeroId.HasValue):N0} mapped"),
                new("Validation", validation.UnbalancedJournals == 0 ? "Balanced" : "Review")
            },
            StandardInspector("Ledger audit", "Audit rows are evidence/projection events.", "Full audit export is planned."),
            "Ledger",
            "Ledger:Audit Trail",
                WorkspaceHarnessKind.ActivityTimeline,
                OperationsRailHarnessKind.FilterRail,
                ListHarnessKind.LedgerList,
                RowOpenBehaviorKind.OpenLedgerDetail,
            "No ledger audit rows are available.",
            BulkActionModelKind.LedgerExport);

        // The line metric skips lines whose AccountCode is null, empty or whitespace, so it can be
        // lower than the total line count across result.Journals.
        sections["Ledger:Account Lines"] = new WorkspaceSectionViewModel(
            "Account Lines",
            "Account lines",
            "All imported journal lines grouped by account for account-detail drilldown.",
            "Account line evidence",
            BuildLedgerReferenceCards(result, trialBalance, validation),
            BuildAllLedgerLineRows(result.Journals),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Journal lines", $"{result.Journals.SelectMany(journal => journal.Lines).Count(line => !string.IsNullOrWhiteSpace(line.AccountCode)):N0} imported"),
                new("Source rule", "Imported journal lines are read-only evidence")
            },
            StandardInspector("Account line", "Journal lines are imported evidence linked to account codes.", "Posting/editing workflows remain separate."),
            "Ledger",
            "Ledger:Account Lines",
                WorkspaceHarnessKind.LedgerExplorer,
                OperationsRailHarnessKind.FilterRail,
                ListHarnessKind.LedgerList,
                RowOpenBehaviorKind.OpenLedgerDetail,
            "No account lines are available.",
            BulkActionModelKind.LedgerExport);

    }

    /// <summary>
    /// Summarises one named import section. sectionName must match a key in result.Sections exactly
    /// as that dictionary compares keys, or every metric falls to its "missing" value.
    /// </summary>
    private static ObservableCollection<DetailMetricViewModel> SectionMetrics(
        GardeVoImportResult result,
        string sectionName,
        string primaryAction)
    {
        // A missing key gives null instead of throwing. The three expressions below test for null
        // before reading any member.
        var section = result.Sections.GetValueOrDefault(sectionName);
        // Tracing the cases: a missing section gives "Not modelled", "0", "Empty/planned". A
        // section with WasPresent true and RecordCount 1234 gives "Present", "1,234" in an en-US
        // culture, plus "Imported evidence" unless IsEmpty is true.
        return new ObservableCollection<DetailMetricViewModel>
        {
            new("Source section", section is null ? "Not modelled" : section.WasPresent ? "Present" : "Absent"),
            new("Rows", section is null ? "0" : $"{section.RecordCount:N0}"),
            new("State", section is null || section.IsEmpty ? "Empty/planned" : "Imported evidence"),
            new("Primary action", primaryAction)
        };
    }

    /// <summary>
    /// Lists customers or suppliers with their activity, one row per contact from
    /// BuildContactSourceDocuments, sorted by Name with the default string comparer.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildContactActivityRows(GardeVoImportResult result, string module)
    {
        // Only the exact, case-sensitive value "Sales" selects the customer view. Any other module
        // string, including "sales" or null, produces supplier rows.
        var isSales = string.Equals(module, "Sales", StringComparison.Ordinal);
        // A contact is kept if it has the role flag or any matching documents. A contact marked
        // neither customer nor supplier but with one sales invoice still appears under Sales.
        var rows = BuildContactSourceDocuments(result)
            .Values
            .Where(contact => isSales
                ? contact.IsCustomer || contact.SalesInvoiceCount > 0
                : contact.IsSupplier || contact.PurchaseBillCount > 0)
            .OrderBy(contact => contact.Name)
            .Select(contact =>
            {
                // The open count, overdue amount and total are chosen from receivable or payable
                // fields according to the module. Both amounts are formatted in the contact's
                // DefaultCurrency, not AUD.
                var openCount = isSales ? contact.OpenSalesInvoiceCount : contact.OpenPurchaseBillCount;
                var overdueAmount = isSales ? contact.OverdueReceivableAmount : contact.OverduePayableAmount;
                var totalAmount = isSales ? contact.TotalInvoiced : contact.TotalBilled;
                // Status is passed twice, once as the source status and once in the later status
                // slot, and StatusTone derives the display tone from it. A contact with no XeroId
                // is labelled "NotMapped".
                return new WorkItemRowViewModel(
                    contact.Reference,
                    contact.Name,
                    isSales ? "Customer" : "Supplier",
                    Money(totalAmount, contact.DefaultCurrency),
                    contact.Status,
                    StatusTone(contact.Status),
                    contact.Status,
                    "None",
                    contact.Email,
                    contact.Phone,
                    $"{openCount:N0} open",
                    Money(overdueAmount, contact.DefaultCurrency),
                    isSales ? "Sales activity" : "Purchase activity",
                    contact.XeroId.HasValue ? "Mapped source ID" : "NotMapped",
                    "Projection");
            })
            .ToArray();

        // When no contact passes the filter, the list gets a single placeholder row with a
        // CUSTOMERS or SUPPLIERS reference instead of being empty.
        return rows.Length == 0
            ? EmptyRows(
                isSales ? "CUSTOMERS" : "SUPPLIERS",
                isSales ? "No customer contacts or sales activity were present in this source snapshot." : "No supplier contacts or purchase activity were present in this source snapshot.",
                "Planned")
            : new ObservableCollection<WorkItemRowViewModel>(rows);
    }

    /// <summary>
    /// Gathers the IDs of contacts treated as customers: flagged customer contacts plus the
    /// ContactId of every invoice whose Type equals "ACCREC", ignoring case.
    /// </summary>
    private static HashSet<Guid> CustomerContactIds(GardeVoImportResult result)
    {
        // The Where clauses ensure a value exists before the `!.Value` reads. Contacts without
        // XeroId and invoices without ContactId are dropped, and ToHashSet removes IDs that come
        // from both sources.
        return result.Contacts
            .Where(contact => contact.IsCustomer && contact.XeroId.HasValue)
            .Select(contact => contact.XeroId!.Value)
            .Concat(result.Invoices
                .Where(invoice => string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase) && invoice.ContactId.HasValue)
                .Select(invoice => invoice.ContactId!.Value))
            .ToHashSet();
    }

    /// <summary>
    /// Same as CustomerContactIds, but for supplier-flagged contacts and invoices whose Type equals
    /// "ACCPAY", ignoring case.
    /// </summary>
    private static HashSet<Guid> SupplierContactIds(GardeVoImportResult result)
    {
        // An ID can appear in both this set and the customer set when a contact has invoices of
        // both types.
        return result.Contacts
            .Where(contact => contact.IsSupplier && contact.XeroId.HasValue)
            .Select(contact => contact.XeroId!.Value)
            .Concat(result.Invoices
                .Where(invoice => string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase) && invoice.ContactId.HasValue)
                .Select(invoice => invoice.ContactId!.Value))
            .ToHashSet();
    }

    /// <summary>
    /// Builds one quote row per entry from BuildQuoteSourceDocuments.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildQuoteRows(GardeVoImportResult result)
    {
        // Quotes sort newest first by QuoteDate, parsed with the invariant culture. Unparseable or
        // missing dates become DateTime.MinValue and sink to the end. Ties, including all the
        // unparsed ones, are ordered by Reference ignoring case. The row is marked "Mapped source
        // ID" unless XeroId is exactly the text "No Xero ID", and QuoteNumber is passed as the
        // display reference.
        var rows = BuildQuoteSourceDocuments(result)
            .Values
            .OrderByDescending(quote => DateTime.TryParse(quote.QuoteDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : DateTime.MinValue)
            .ThenBy(quote => quote.Reference, StringComparer.OrdinalIgnoreCase)
            .Select(quote => new WorkItemRowViewModel(
                quote.Reference,
                quote.ContactName,
                "Quote",
                quote.Total,
                quote.SourceStatus,
                StatusTone(quote.SourceStatus),
                "Imported",
                "None",
                quote.QuoteDate,
                quote.ExpiryDate,
                quote.SubTotal,
                quote.TotalTax,
                quote.LineCountText,
                quote.XeroId == "No Xero ID" ? "NotMapped" : "Mapped source ID",
                "Planned",
                0,
                DisplayReference: quote.QuoteNumber))
            .ToArray();
        // With no quotes, the list shows one "QUOTE" placeholder row instead of an empty
        // collection.
        return rows.Length == 0 ? EmptyRows("QUOTE", "No quotes were present in this source snapshot.", "Planned") : new ObservableCollection<WorkItemRowViewModel>(rows);
    }
}
