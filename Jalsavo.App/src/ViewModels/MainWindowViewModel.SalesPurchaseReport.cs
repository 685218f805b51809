/*
 * Builds the aged receivables and payables reports and the customer and supplier statements from
 * one shared routine, AgeingDocuments, which turns the imported backup and the company file's
 * posted documents into open amounts as at a date. The ageing command groups those documents by
 * contact into four day buckets. It stores the result as a snapshot tied to the company file
 * location, then raises change notifications for every bound report member so the view rereads
 * them. Statements reuse the same documents through two lazily created providers, one per side, so
 * a statement's open balance matches the ageing of the same date. Money and dates are formatted
 * with the Australian English culture.
 */
using System.Globalization;
using System.Xml.Linq;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.Application.DocumentRendering;
using Jalsavo.Import.GardeVo;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Aged receivables and payables and the customer and supplier statements, computed from the open
/// company's imported documents and those posted in its file as at the date the user picks.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// Fixed to en-AU so currency amounts and "dd MMM yyyy" dates read the same whatever the
    /// machine's culture is.
    /// </summary>
    private static readonly CultureInfo ReportCulture = CultureInfo.GetCultureInfo("en-AU");

    /// <summary>
    /// Names raised one by one in NotifySalesPurchaseReportChanged. A new bound report property
    /// must be added here, or the view keeps showing its old value after a run or a section change.
    /// </summary>
    private static readonly string[] SalesPurchaseReportMembers =
    [
        nameof(IsSalesReport), nameof(IsPurchaseReport), nameof(IsSalesPurchaseReportWorkspaceVisible), nameof(SalesPurchaseReportTitle),
        nameof(SalesPurchaseReportDescription), nameof(ContactColumnLabel), nameof(SalesContactOptions), nameof(PurchaseContactOptions),
        nameof(SelectedSalesContact), nameof(SelectedPurchaseContact), nameof(ReportHeading), nameof(ReportSummary), nameof(ReportAsAtDateText),
        nameof(ReportGeneratedAtText), nameof(HasReportRows), nameof(ReportRows), nameof(ShowNoRowsMessage), nameof(NoRowsMessage),
        nameof(ShowReportNotRunMessage), nameof(ReportNotRunMessage), nameof(ReportRowCountText), nameof(ReportTotalText), nameof(Bucket1Header),
        nameof(Bucket2Header), nameof(Bucket3Header), nameof(Bucket4Header), nameof(Bucket5Header), nameof(IsEntityStatementVisible), nameof(EntityStatementSummary)
    ];

    /// <summary>
    /// Last run of each side, kept separately so switching between receivables and payables shows
    /// each side's own result without rerunning.
    /// </summary>
    private AgeingReport? _salesReport;
    private AgeingReport? _purchaseReport;
    /// <summary>
    /// Created on first use with the customer provider; NotifySalesPurchaseReportChanged swaps its
    /// provider when a supplier statement section is shown.
    /// </summary>
    private EntityStatementHarnessViewModel? _entityStatements;
    private IEntityStatementDataProvider? _customerStatementProvider;
    private IEntityStatementDataProvider? _supplierStatementProvider;

    /// <summary>
    /// Both sides offer the same choices. AgeingBounds reads only the first two numbers of each, so
    /// "14,28,42" ages as 14 and 28.
    /// </summary>
    public IReadOnlyList<string> SalesAgeingPeriods { get; } = [PerthFieldValidator.AgedReceivablesDefaultBuckets, "14,28,42", "7,14,21"];

    public IReadOnlyList<string> PurchaseAgeingPeriods => SalesAgeingPeriods;

    public bool IsSalesReport => CurrentSectionKey is "Reports:Aged Receivables" or "Reports:Aged Receivables Summary";

    public bool IsPurchaseReport => CurrentSectionKey is "Reports:Aged Payables" or "Reports:Aged Payables Summary";

    public bool IsSalesPurchaseReportWorkspaceVisible => IsSalesReport || IsPurchaseReport;

    public string SalesPurchaseReportTitle => CurrentSection?.Heading ?? string.Empty;

    public string SalesPurchaseReportDescription => CurrentSection?.Description ?? string.Empty;

    public string ContactColumnLabel => IsPurchaseReport ? "Supplier" : "Customer";

    /// <summary>
    /// Recomputed on every read, including each read of the first option by the selected-contact
    /// properties, so every access walks the import's contacts again.
    /// </summary>
    public IReadOnlyList<string> SalesContactOptions => ["All customers", .. AgeingContacts(true).Select(contact => contact.Name ?? string.Empty)];

    public IReadOnlyList<string> PurchaseContactOptions => ["All suppliers", .. AgeingContacts(false).Select(contact => contact.Name ?? string.Empty)];

    /// <summary>
    /// The first option stands for no filter, which the filter fields hold as an empty string.
    /// </summary>
    public string SelectedSalesContact
    {
        // The getter maps an empty filter back to the "All..." option, and the setter maps that
        // option or null back to empty. Picking "All customers" therefore clears the filter rather
        // than looking for a contact of that name.
        get => string.IsNullOrEmpty(AgedReceivablesContactFilter) ? SalesContactOptions[0] : AgedReceivablesContactFilter;
        set => AgedReceivablesContactFilter = value is null || value == SalesContactOptions[0] ? string.Empty : value;
    }

    public string SelectedPurchaseContact
    {
        get => string.IsNullOrEmpty(AgedPayablesSupplierFilter) ? PurchaseContactOptions[0] : AgedPayablesSupplierFilter;
        set => AgedPayablesSupplierFilter = value is null || value == PurchaseContactOptions[0] ? string.Empty : value;
    }

    public string ReportHeading => IsPurchaseReport ? "Aged Payables Summary" : "Aged Receivables Summary";

    /// <summary>
    /// Example: 1,200 overdue of 5,000 across 7 invoices reads "$1,200.00 overdue of $5,000.00
    /// outstanding across 7 invoices." followed by the basis text; with no report only the basis
    /// shows.
    /// </summary>
    public string ReportSummary => CurrentAgeingReport is { } report
        ? $"{ReportMoney(report.Overdue)} overdue of {ReportMoney(report.Total)} outstanding across {report.DocumentCount:N0} {AgeingDocumentNoun}. {AgeingBasis}"
        : AgeingBasis;

    /// <summary>
    /// Prefers the date the shown report was run for, so changing the picker afterwards doesn't
    /// relabel an existing report.
    /// </summary>
    public string ReportAsAtDateText => (CurrentAgeingReport?.AsAt ?? PickedAgeingDate?.Date ?? DateTime.Today).ToString("dd MMM yyyy", ReportCulture);

    public string ReportGeneratedAtText => CurrentAgeingReport is null ? "-" : IsPurchaseReport ? AgedPayablesGeneratedAt : AgedReceivablesGeneratedAt;

    public bool HasReportRows => CurrentAgeingReport is not null;

    public IReadOnlyList<OperationalAgeingReportRowViewModel> ReportRows => CurrentAgeingReport?.Rows ?? [];

    /// <summary>
    /// A run that found no contacts still holds its total row, so this checks the contact count
    /// rather than the rows.
    /// </summary>
    public bool ShowNoRowsMessage => CurrentAgeingReport is { ContactCount: 0 };

    public string NoRowsMessage => $"No outstanding {AgeingDocumentNoun} as at {ReportAsAtDateText}.";

    public bool ShowReportNotRunMessage => CurrentAgeingReport is null;

    public string ReportNotRunMessage => $"Pick an as at date and run the report to age the company's outstanding {AgeingDocumentNoun}.";

    /// <summary>
    /// Singular only for exactly one; zero and no report both read as "0 customers" or "0
    /// suppliers".
    /// </summary>
    public string ReportRowCountText => (CurrentAgeingReport?.ContactCount ?? 0) is var count && count == 1
        ? $"1 {ContactColumnLabel.ToLowerInvariant()}"
        : $"{count:N0} {ContactColumnLabel.ToLowerInvariant()}s";

    public string ReportTotalText => $"Total outstanding {ReportMoney(CurrentAgeingReport?.Total ?? 0m)}";

    /// <summary>
    /// Each header recomputes the bounds from the periods the shown report used, so the headers
    /// stay matched to its amounts even after the period setting changes.
    /// </summary>
    public string Bucket1Header => AgeingBucketHeaders(AgeingPeriodsInUse)[0];

    public string Bucket2Header => AgeingBucketHeaders(AgeingPeriodsInUse)[1];

    public string Bucket3Header => AgeingBucketHeaders(AgeingPeriodsInUse)[2];

    public string Bucket4Header => AgeingBucketHeaders(AgeingPeriodsInUse)[3];

    /// <summary>
    /// Labels the document count column, not an ageing bucket.
    /// </summary>
    public string Bucket5Header => IsPurchaseReport ? "Bills" : "Invoices";

    public EntityStatementHarnessViewModel EntityStatements => _entityStatements ??= new EntityStatementHarnessViewModel(StatementProvider(true));

    /// <summary>
    /// Either spelling of the section key counts, for customers here and for suppliers through
    /// IsSupplierStatementSection.
    /// </summary>
    public bool IsEntityStatementVisible => CurrentSectionKey is "Reports:Customer Statement" or "Reports:Customer Statements" || IsSupplierStatementSection;

    public string EntityStatementSummary => EntityStatements.SingleStatement is { } statement
        ? $"{statement.EntityName}: invoiced {ReportMoney(statement.Summary.TotalInvoiced)}, paid {ReportMoney(statement.Summary.TotalPayments)}, credited {ReportMoney(statement.Summary.TotalCredits)}, open {ReportMoney(statement.Summary.OpenBalance)}, overdue {ReportMoney(statement.Summary.OverdueBalance)} as at {statement.AsAtDate.ToString("dd MMM yyyy", ReportCulture)}"
        : EntityStatements.EmptySelectionMessage;

    private bool IsSupplierStatementSection => CurrentSectionKey is "Reports:Supplier Statement" or "Reports:Supplier Statements";

    /// <summary>
    /// A report built for a different company file location is treated as absent, so opening
    /// another company hides the previous company's figures until the report is run again.
    /// </summary>
    private AgeingReport? CurrentAgeingReport =>
        (IsSalesReport ? _salesReport : IsPurchaseReport ? _purchaseReport : null) is { } report && report.Location == CompanyFileLocation ? report : null;

    private DateTimeOffset? PickedAgeingDate => IsPurchaseReport ? AgedPayablesAsAtDatePickerDate : AgedReceivablesAsAtDatePickerDate;

    private string AgeingPeriodsInUse => CurrentAgeingReport?.Periods ?? (IsPurchaseReport ? AgedPayablesAgeingPeriods : AgedReceivablesAgeingPeriods);

    private string AgeingDocumentNoun => IsPurchaseReport ? "bills" : "invoices";

    private string AgeingBasis => IsPurchaseReport ? "As At Date / Excludes void or draft bills" : AgedReceivablesReportBasis;

    /// <summary>
    /// Ages the open documents of the current report's side as at the picked date (today when
    /// none is picked), one row per contact and a total row.
    /// </summary>
    [RelayCommand]
    private void RunSalesPurchaseReport()
    {
        // Any section other than aged payables is handled as the sales side.
        var sales = !IsPurchaseReport;
        // Defaults to today when nothing is picked. The date used is written back to the picker
        // below, so the view shows it.
        var picked = (sales ? AgedReceivablesAsAtDatePickerDate : AgedPayablesAsAtDatePickerDate) ?? new DateTimeOffset(DateTime.Today);
        var periods = sales ? AgedReceivablesAgeingPeriods : AgedPayablesAgeingPeriods;
        var filter = sales ? AgedReceivablesContactFilter : AgedPayablesSupplierFilter;
        var includeZero = sales ? AgedReceivablesIncludeZeroBalanceContacts : AgedPayablesIncludeZeroBalanceSuppliers;
        var asAt = picked.Date;
        var documents = RecordsImport() is { } result ? AgeingDocuments(result, sales, asAt) : [];
        var rows = new List<AgedReceivablesSummaryRowViewModel>();
        // The filter matches the contact name exactly; an empty filter keeps every contact of the
        // side.
        foreach (var contact in AgeingContacts(sales).Where(contact => string.IsNullOrEmpty(filter) || contact.Name == filter))
        {
            // Documents with nothing open are dropped, so a contact whose documents are all
            // settled has none here.
            var own = documents.Where(document => document.ContactId == contact.XeroId && document.Open != 0m).ToList();
            // Unapplied credits carry a negative open amount and a due date equal to the as at
            // date, so they land in the Current bucket and reduce it.
            var buckets = AgeingBucketAmounts(own, asAt, periods);
            // A contact with no open documents gets a row of zeros only when zero-balance contacts
            // are included.
            if (own.Count > 0 || includeZero)
            {
                var code = DemoAccountingWorkspace.ContactReference(contact);
                // The contact reference fills both the reference and code fields. The count leaves
                // out credit entries, and the last flag marks that at least one document was aged
                // from its document date because it has no due date.
                rows.Add(new(code, contact.Name ?? string.Empty, code, buckets[0], buckets[1], buckets[2], buckets[3],
                    own.Count(document => !document.IsCredit), "AUD", own.Any(document => document.DueDate is null)));
            }
        }

        // The total row sums each contact row's figures and is appended after them as the report's
        // last row.
        var total = new OperationalAgeingReportRowViewModel("Total", ReportMoney(rows.Sum(row => row.TotalOutstanding)), ReportMoney(rows.Sum(row => row.CurrentBucketAmount)),
            ReportMoney(rows.Sum(row => row.SecondBucketAmount)), ReportMoney(rows.Sum(row => row.ThirdBucketAmount)), ReportMoney(rows.Sum(row => row.FourthBucketAmount)),
            rows.Sum(row => row.InvoiceCount).ToString("N0", CultureInfo.InvariantCulture), IsTotal: true);
        // The snapshot records the company file location so CurrentAgeingReport can discard it
        // when another company is open. Rows are built as receivables rows for both sides and
        // converted through ToPayablesRow for payables. The document count again leaves out credit
        // entries.
        var report = new AgeingReport(
            CompanyFileLocation,
            asAt,
            periods,
            [.. rows.Select(row => sales ? OperationalAgeingReportRowViewModel.FromReceivables(row) : OperationalAgeingReportRowViewModel.FromPayables(ToPayablesRow(row))), total],
            rows.Count,
            rows.Sum(row => row.InvoiceCount),
            rows.Sum(row => row.TotalOutstanding),
            rows.Sum(row => row.OverdueAmount));
        var generated = DateTime.Now.ToString("dd MMM yyyy HH:mm", ReportCulture);
        if (sales)
        {
            AgedReceivablesAsAtDatePickerDate = picked;
            AgedReceivablesGeneratedAt = generated;
            _salesReport = report;
        }
        else
        {
            AgedPayablesAsAtDatePickerDate = picked;
            AgedPayablesGeneratedAt = generated;
            _purchaseReport = report;
        }

        // Raising the members last makes the view read the new snapshot, generated time and picker
        // date together.
        NotifySalesPurchaseReportChanged();
    }

    /// <summary>
    /// Builds the statement of the chosen customer or supplier as at the statement date.
    /// </summary>
    [RelayCommand]
    private void RunEntityStatement()
    {
        // StatementOptions also stores today as the statement date when none was picked.
        EntityStatements.BuildSingle(StatementOptions());
        CustomerStatementGeneratedAt = DateTime.Now.ToString("dd MMM yyyy HH:mm", ReportCulture);
        // A statement without a warning, or no statement at all, clears the previous warning.
        CustomerStatementWarning = EntityStatements.SingleStatement?.Warning ?? string.Empty;
        OnPropertyChanged(nameof(EntityStatementSummary));
    }

    /// <summary>
    /// Renders the built customer statement as a PDF and hands it to the save dialog.
    /// </summary>
    [RelayCommand]
    private async Task SaveEntityStatementPdf()
    {
        // Does nothing when no statement is built, the harness doesn't offer PDF, or no save
        // handler is attached.
        if (EntityStatements.SingleStatement is not { } statement || !EntityStatements.ActionAvailability.CanPdf || SaveRenderedInvoiceFileHandlerAsync is null)
        {
            return;
        }

        var document = new CustomerStatementDocumentRenderer().RenderPdf(StatementPdfModel(statement));
        // The suggested file name holds the entity name and the statement date written
        // year-month-day. The handler's message becomes the statement warning, whatever the
        // outcome.
        var saved = await SaveRenderedInvoiceFileHandlerAsync(new RenderedInvoiceFileRequest(
            statement.EntityCode,
            $"Statement {statement.EntityName} {statement.AsAtDate:yyyy-MM-dd}.pdf",
            "pdf",
            "PDF document",
            ["*.pdf"],
            ["application/pdf"],
            ["com.adobe.pdf"],
            document.Bytes));
        CustomerStatementWarning = saved.Message;
    }

    /// <summary>
    /// Called when the section changes: the report members follow the new section, and a statement
    /// section switches the harness to its party and refreshes the party list.
    /// </summary>
    private void NotifySalesPurchaseReportChanged()
    {
        // The provider is swapped before the entity list is refreshed, so the list is read from
        // the side the new section shows.
        if (IsEntityStatementVisible)
        {
            EntityStatements.SetProvider(StatementProvider(!IsSupplierStatementSection));
            EntityStatements.RefreshEntityOptions(StatementOptions());
        }

        foreach (var member in SalesPurchaseReportMembers)
        {
            OnPropertyChanged(member);
        }
    }

    /// <summary>
    /// The bucket a document falls in, by days past its due date: 0 while not yet due, then one
    /// bucket up to each of the first two ageing periods, and the last for anything older.
    /// </summary>
    private static int AgeingBucket(DateTime asAt, DateTime dueDate, string periods)
    {
        // Example with "30,60": 45 days past due is above 30 and at most 60, so bucket 2; a
        // document due on the as at date gives 0 days and bucket 0.
        var bounds = AgeingBounds(periods);
        var days = (asAt.Date - dueDate.Date).Days;
        return days <= 0 ? 0 : days <= bounds[0] ? 1 : days <= bounds[1] ? 2 : 3;
    }

    /// <summary>
    /// The open documents of one side as at a date: invoices or bills dated on or before it that
    /// are neither draft nor void, less the payments dated on or before it and the credits applied.
    /// The backup keeps no allocation dates, so a credit note's allocated amount is applied at its
    /// own date to the contact's credited documents, oldest first; what they don't take, and the
    /// credit still unallocated, stays open as a credit of the contact. The documents posted in the
    /// company file follow, less their own payments and corrections of on or before the date.
    /// </summary>
    private List<AgeingDocument> AgeingDocuments(GardeVoImportResult result, bool sales, DateTime asAt)
    {
        // Credit note types are the invoice type with "CREDIT" appended, so receivables use
        // ACCRECCREDIT and payables ACCPAYCREDIT.
        var invoiceType = sales ? "ACCREC" : "ACCPAY";
        var credits = result.CreditNotes
            .Where(credit => IsType(credit.Type, invoiceType + "CREDIT") && CountsAsPosted(credit.Status) && credit.ContactId.HasValue && credit.Date?.Date <= asAt)
            .ToList();
        // Per contact, the part of its credit notes already allocated: total less remaining
        // credit. A note with total 150 and 50 remaining adds 100 to the contact's pool.
        var allocated = credits.GroupBy(credit => credit.ContactId!.Value)
            .ToDictionary(group => group.Key, group => group.Sum(credit => (credit.Total ?? 0m) - (credit.RemainingCredit ?? 0m)));
        var documents = new List<AgeingDocument>();
        // Oldest invoices come first, so the contact's pool is drawn down in date order.
        foreach (var invoice in result.Invoices
                     .Where(invoice => IsType(invoice.Type, invoiceType) && CountsAsPosted(invoice.Status) && invoice.ContactId.HasValue && invoice.Date?.Date <= asAt)
                     .OrderBy(invoice => invoice.Date))
        {
            var contact = invoice.ContactId!.Value;
            // The HasValue check keeps payments without an invoice id from matching an invoice
            // that also has none.
            var paid = result.Payments
                .Where(payment => payment.InvoiceId == invoice.XeroId && payment.InvoiceId.HasValue && CountsAsPosted(payment.Status) && payment.Date?.Date <= asAt)
                .Sum(payment => payment.Amount ?? 0m);
            // An invoice takes at most its own credited amount and at most what is left in its
            // contact's pool. Example: with a pool of 100, invoice A credited 60 takes 60 and
            // leaves 40; invoice B credited 70 then takes only 40 and leaves 0.
            var credited = Math.Min(invoice.AmountCredited ?? 0m, allocated.GetValueOrDefault(contact));
            allocated[contact] = allocated.GetValueOrDefault(contact) - credited;
            documents.Add(new(contact, invoice.XeroId, invoice.Number ?? string.Empty, invoice.Reference ?? string.Empty, invoice.Date!.Value.Date,
                invoice.DueDate?.Date, invoice.Total ?? 0m, paid, credited, false));
        }

        // Every contact here also has a pool entry, since both come from the same credits list.
        // The leftover pool plus the remaining credit becomes one negative entry. Continuing the
        // example, 0 left plus 50 remaining gives an entry of -50.
        foreach (var group in credits.GroupBy(credit => credit.ContactId!.Value))
        {
            var open = allocated[group.Key] + group.Sum(credit => credit.RemainingCredit ?? 0m);
            // Dated and due on the as at date, with no invoice id, and marked as credit so
            // document counts and statement invoice rows skip it.
            documents.Add(new(group.Key, null, "Credit", "Unapplied credit", asAt, asAt, -open, 0m, 0m, true));
        }

        // Posted documents use their draft id as invoice id and bring their own paid and credited
        // amounts; their contact id is read as always present.
        documents.AddRange(PostedDocuments(sales, asAt).Select(posted => new AgeingDocument(posted.Draft.ContactId!.Value, posted.Draft.DraftId, posted.Draft.DocumentNumber,
            posted.Draft.Reference, posted.Date, posted.Draft.DueDate?.ToDateTime(TimeOnly.MinValue), posted.Draft.GrossTotal, posted.Paid, posted.Credited, false)));
        return documents;
    }

    private static decimal[] AgeingBucketAmounts(IEnumerable<AgeingDocument> documents, DateTime asAt, string periods)
    {
        var buckets = new decimal[4];
        foreach (var document in documents)
        {
            // Falls back to the document date when no due date is known; negative open amounts
            // subtract from their bucket.
            buckets[AgeingBucket(asAt, document.DueDate ?? document.Date, periods)] += document.Open;
        }

        return buckets;
    }

    private static int[] AgeingBounds(string periods)
    {
        // Parts that are not plain unsigned integers, signs included, become 0, which then fails
        // the checks below.
        var bounds = (periods ?? string.Empty).Split(',', StringSplitOptions.TrimEntries)
            .Select(part => int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var days) ? days : 0)
            .ToArray();
        // Needs at least two bounds, the first positive and the second larger; otherwise the 30
        // and 60 day defaults apply. "abc,60" parses to 0 and 60 and falls back, and so does
        // "60,30".
        return bounds.Length >= 2 && bounds[0] > 0 && bounds[1] > bounds[0] ? bounds : [30, 60];
    }

    private static string[] AgeingBucketHeaders(string periods)
    {
        var bounds = AgeingBounds(periods);
        // Example: "14,28" gives Current, 1-14 days, 15-28 days and Over 28 days; the four labels
        // line up with AgeingBucket's four indexes.
        return ["Current", $"1-{bounds[0]} days", $"{bounds[0] + 1}-{bounds[1]} days", $"Over {bounds[1]} days"];
    }

    /// <summary>
    /// Ordinal and case-insensitive; a null type matches no expected value.
    /// </summary>
    private static bool IsType(string? type, string expected) => string.Equals(type, expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null or unrecognised status counts as posted; only the four listed statuses are excluded.
    /// </summary>
    private static bool CountsAsPosted(string? status) =>
        !(IsType(status, "DRAFT") || IsType(status, "SUBMITTED") || IsType(status, "DELETED") || IsType(status, "VOIDED"));

    private static string ReportMoney(decimal value) => value.ToString("C", ReportCulture);

    /// <summary>
    /// A field-for-field copy, since the ageing rows for both sides are built as receivables rows.
    /// </summary>
    private static AgedPayablesSummaryRowViewModel ToPayablesRow(AgedReceivablesSummaryRowViewModel row) =>
        new(row.ContactReference, row.ContactName, row.ContactCode, row.CurrentBucketAmount, row.SecondBucketAmount, row.ThirdBucketAmount,
            row.FourthBucketAmount, row.InvoiceCount, row.CurrencyCode, row.UsedInvoiceDateFallback);

    /// <summary>
    /// Customers (or suppliers) of the open company: contacts flagged so, and contacts named on the
    /// side's documents, by name.
    /// </summary>
    private IReadOnlyList<GardeVoContactRecord> AgeingContacts(bool sales)
    {
        if (RecordsImport() is not { } result)
        {
            return [];
        }

        var invoiceType = sales ? "ACCREC" : "ACCPAY";
        // Takes names from every imported document of the type, whatever its status or date, and
        // from posted documents of any date. A contact used once therefore stays listed even
        // without the customer or supplier flag.
        var named = result.Invoices.Where(invoice => IsType(invoice.Type, invoiceType)).Select(invoice => invoice.ContactId)
            .Concat(PostedDocuments(sales, DateTime.MaxValue).Select(posted => posted.Draft.ContactId)).ToHashSet();
        // Contacts without an id are left out, since documents are matched to contacts by that id.
        return result.Contacts
            .Where(contact => contact.XeroId.HasValue && ((sales ? contact.IsCustomer : contact.IsSupplier) || named.Contains(contact.XeroId)))
            .OrderBy(contact => contact.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Each side's provider is created once and cached. Both delegate listing, single statements
    /// and batch runs back to this class with the side fixed.
    /// </summary>
    private IEntityStatementDataProvider StatementProvider(bool customers) => customers
        ? _customerStatementProvider ??= new EntityStatementDataProvider(
            "customer", "Customer", "Customers", "Customer Statement", "Reports / Customer Statement", "Invoices", "Unpaid invoices",
            "Zero-balance invoices", "Invoices, payments and credit notes", "Select a customer and run the statement.",
            "This customer has no transactions as at this date.", "customers", "Sales", new(false, true, false, false, true, true),
            options => StatementEntities(true, options), (id, options) => BuildStatement(true, id, options), options => BuildStatementRun(true, options))
        : _supplierStatementProvider ??= new EntityStatementDataProvider(
            "supplier", "Supplier", "Suppliers", "Supplier Statement", "Reports / Supplier Statement", "Bills", "Unpaid bills",
            "Zero-balance bills", "Bills, payments and supplier credits", "Select a supplier and run the statement.",
            "This supplier has no transactions as at this date.", "suppliers", "Purchases", new(false, false, false, false, true, true),
            options => StatementEntities(false, options), (id, options) => BuildStatement(false, id, options), options => BuildStatementRun(false, options));

    /// <summary>
    /// The customer statement settings serve both sides, so supplier statements share the customer
    /// date, periods, currency and include options. An empty date picker is filled with today here,
    /// so later reads see the same date.
    /// </summary>
    private EntityStatementOptions StatementOptions() =>
        new(
            EntityStatements.SelectedEntityId ?? string.Empty,
            (CustomerStatementAsAtDatePickerDate ??= new DateTimeOffset(DateTime.Today)).Date,
            CustomerStatementDateBasis ?? "Due date",
            CustomerStatementAgeingPeriods ?? PerthFieldValidator.AgedReceivablesDefaultBuckets,
            CustomerStatementCurrency ?? "AUD",
            CustomerStatementIncludeUnpaidInvoices,
            CustomerStatementIncludePartialPayments,
            CustomerStatementIncludeCreditNotes,
            CustomerStatementIncludeZeroBalanceInvoices,
            CustomerStatementGroupBy ?? string.Empty);

    private IReadOnlyList<EntityStatementEntityOption> StatementEntities(bool customers, EntityStatementOptions options)
    {
        // Documents are aged once for all contacts and then split by contact id.
        var documents = RecordsImport() is { } result ? AgeingDocuments(result, customers, options.AsAtDate) : [];
        return AgeingContacts(customers).Select(contact =>
        {
            var open = documents.Where(document => document.ContactId == contact.XeroId && document.Open != 0m).ToList();
            // The balance and count include the unapplied credit entry, so a contact with only
            // credit shows one open item and a negative balance.
            return new EntityStatementEntityOption(contact.XeroId!.Value.ToString(), contact.Name ?? string.Empty, DemoAccountingWorkspace.ContactReference(contact),
                ContactEmail(contact), string.Empty, open.Sum(document => document.Open), open.Count, $"{open.Count:N0} open, {ReportMoney(open.Sum(document => document.Open))}");
        }).ToList();
    }

    /// <summary>
    /// The contact's documents, payments and credits dated on or before the statement date, in date
    /// order with a running balance; the open balance is what the ageing of the same date shows.
    /// </summary>
    private EntityStatementReportModel BuildStatement(bool customers, string entityId, EntityStatementOptions options)
    {
        var result = RecordsImport();
        // Contact ids are compared as Guid strings, the form StatementEntities gives them.
        var contact = result?.Contacts.FirstOrDefault(candidate => candidate.XeroId?.ToString() == entityId);
        var asAt = options.AsAtDate.Date;
        var documents = result is null || contact is null ? [] : AgeingDocuments(result, customers, asAt).Where(document => document.ContactId == contact.XeroId).ToList();
        // Settlements of posted documents, looked up below by each document's id.
        var settled = PostedSettlements(asAt);
        var rows = new List<CustomerStatementTransactionRowViewModel>();
        foreach (var document in documents.Where(document => !document.IsCredit))
        {
            // Days run from the due date, or from the document date when no due date is known; a
            // positive count means overdue.
            var days = (asAt - (document.DueDate ?? document.Date)).Days;
            // An invoice row is flagged overdue only while something is still open and its days
            // are positive.
            rows.Add(new(document.Date, customers ? "Invoice" : "Bill", document.Number, document.Reference, document.DueDate, days > 0 ? $"{days} days overdue" : "Current",
                document.Total, 0m, 0m, document.Open, 0m, document.Open > 0m && days > 0, document.DueDate is null));
            rows.AddRange(result!.Payments
                .Where(payment => payment.InvoiceId == document.InvoiceId && payment.InvoiceId.HasValue && CountsAsPosted(payment.Status) && payment.Date?.Date <= asAt)
                .Select(payment => new CustomerStatementTransactionRowViewModel(payment.Date!.Value.Date, "Payment", payment.Reference ?? string.Empty, document.Number, null,
                    string.Empty, 0m, payment.Amount ?? 0m, 0m, 0m, 0m, false, false)));
            // Settlement rows take the document number as their description, as payment rows do.
            rows.AddRange(settled[document.InvoiceId ?? Guid.Empty].Select(row => row with { Description = document.Number }));
        }

        // Credit notes are listed only when asked for. The open balance below still counts
        // unapplied credit, because it comes from the aged documents.
        if (options.IncludeCredits && contact is not null)
        {
            // A credit row shows the note's total as credits and its remaining credit, negated, as
            // the open balance.
            rows.AddRange(result!.CreditNotes
                .Where(credit => credit.ContactId == contact.XeroId && IsType(credit.Type, (customers ? "ACCREC" : "ACCPAY") + "CREDIT") && CountsAsPosted(credit.Status) && credit.Date?.Date <= asAt)
                .Select(credit => new CustomerStatementTransactionRowViewModel(credit.Date!.Value.Date, customers ? "Credit note" : "Supplier credit", credit.Number ?? string.Empty,
                    credit.Reference ?? string.Empty, null, string.Empty, 0m, 0m, credit.Total ?? 0m, -(credit.RemainingCredit ?? 0m), 0m, false, false)));
        }

        // running is captured and added to as ToList walks the sorted rows, so each row holds the
        // balance after itself. Example: invoice 500, then payment 200, then credit 100 gives 500,
        // 300 and 200.
        var running = 0m;
        var ordered = rows.OrderBy(row => row.DateValue).ThenBy(row => row.SortOrder)
            .Select(row => row with { RunningBalance = running += row.OriginalAmountValue - row.PaymentsValue - row.CreditsValue })
            .ToList();
        // The open balance comes from the aged documents rather than the running balance, so it
        // equals the ageing of the same date; overdue sums only the rows flagged overdue.
        var summary = new CustomerStatementReportSummary(
            ordered.Sum(row => row.OriginalAmountValue),
            ordered.Sum(row => row.PaymentsValue),
            ordered.Sum(row => row.CreditsValue),
            documents.Sum(document => document.Open),
            ordered.Where(row => row.IsOverdueInvoice).Sum(row => row.OpenBalanceValue));
        // Zero-balance documents appear only when that option is set. Nothing open is Paid,
        // anything paid or credited but still open is Part paid, and otherwise Unpaid.
        var open = documents.Where(document => !document.IsCredit && (document.Open != 0m || options.IncludeZeroBalanceDocuments))
            .Select(document => new CustomerStatementInvoiceRowViewModel(document.Date.ToString("dd MMM yyyy", ReportCulture), document.Number,
                document.DueDate?.ToString("dd MMM yyyy", ReportCulture) ?? "-", ReportMoney(document.Total), ReportMoney(document.Open),
                document.Open == 0m ? "Paid" : document.Paid + document.Credited > 0m ? "Part paid" : "Unpaid"))
            .ToList();
        // The warning appears when any non-credit document has no due date and was aged from its
        // document date.
        return new EntityStatementReportModel(
            entityId,
            contact?.Name ?? string.Empty,
            contact is null ? string.Empty : DemoAccountingWorkspace.ContactReference(contact),
            customers ? "Customer" : "Supplier",
            contact is null ? null : ContactEmail(contact),
            null,
            null,
            asAt,
            "AUD",
            summary,
            ordered,
            open,
            documents.Any(document => !document.IsCredit && document.DueDate is null) ? "Due date missing on some documents; document date used." : string.Empty);
    }

    /// <summary>
    /// Every entity's statement ages the documents again, on top of the pass StatementEntities
    /// makes for the list.
    /// </summary>
    private EntityStatementRunResult BuildStatementRun(bool customers, EntityStatementOptions options) =>
        new(DateTime.Now, customers ? "Customer" : "Supplier", StatementEntities(customers, options).Select(entity =>
        {
            var statement = BuildStatement(customers, entity.EntityId, options);
            // Statuses are tried in order: no transactions, then zero open balance, then a blank
            // email. A contact with a balance but no email is therefore reported as missing email
            // rather than ready.
            var status = statement.Transactions.Count == 0 ? EntityStatementRunItemStatus.NoActivity
                : statement.Summary.OpenBalance == 0m ? EntityStatementRunItemStatus.NoBalance
                : string.IsNullOrWhiteSpace(entity.Email) ? EntityStatementRunItemStatus.MissingEmail
                : EntityStatementRunItemStatus.Ready;
            return new EntityStatementRunItem(entity, status, status.ToString(), statement);
        }).ToList());

    private CustomerStatementPdfRenderModel StatementPdfModel(EntityStatementReportModel statement)
    {
        var result = RecordsImport();
        // Documents are matched to the statement by contact id text. Buckets use the statement
        // ageing periods, and the four header labels are paired with the four amounts by index.
        var documents = result is null ? [] : AgeingDocuments(result, true, statement.AsAtDate).Where(document => document.ContactId.ToString() == statement.EntityId);
        var periods = CustomerStatementAgeingPeriods ?? PerthFieldValidator.AgedReceivablesDefaultBuckets;
        var buckets = AgeingBucketAmounts(documents, statement.AsAtDate, periods);
        // Falls back to the open file's name when the backup has no legal name.
        var company = result?.Organisation?.LegalName ?? CompanyFileName;
        // The PDF merges payments and credits into one column per transaction.
        return new CustomerStatementPdfRenderModel(
            new CustomerStatementCompany(company, [], null, null, null, null),
            new CustomerStatementCustomer(statement.EntityName, statement.EntityCode, [], string.Empty, statement.Email ?? string.Empty, string.Empty),
            new CustomerStatementMetadata(DateOnly.FromDateTime(statement.AsAtDate), null, null, "As invoiced", statement.CurrencyCode, DateTimeOffset.UtcNow),
            new CustomerStatementSummary(statement.Summary.TotalInvoiced, statement.Summary.TotalPayments, statement.Summary.TotalCredits,
                statement.Summary.OpenBalance, statement.Summary.OverdueBalance, statement.Summary.OpenBalance),
            AgeingBucketHeaders(periods).Select((label, index) => new CustomerStatementAgeingBucket(label, buckets[index])).ToList(),
            statement.Transactions.Select(row => new CustomerStatementTransaction(DateOnly.FromDateTime(row.DateValue), row.Type, row.Reference, row.Description,
                row.DueDateValue is { } due ? DateOnly.FromDateTime(due) : null, row.Ageing, row.OriginalAmountValue, row.PaymentsValue + row.CreditsValue, row.RunningBalance)).ToList(),
            new CustomerStatementPaymentInstructions(company, string.Empty, statement.EntityCode, "As invoiced", "Please pay the open balance by each invoice's due date."),
            [],
            new CustomerStatementBranding(company, "#2563EB"),
            new CustomerStatementFooter("Jalsavo", AgedReceivablesReportBasis));
    }

    private static string ContactEmail(GardeVoContactRecord contact)
    {
        try
        {
            // Reads the EmailAddress element from the contact's raw XML; malformed XML gives an
            // empty email instead of an exception.
            return XElement.Parse(contact.RawXml).Element("EmailAddress")?.Value ?? string.Empty;
        }
        catch (System.Xml.XmlException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Snapshot of one run; Location ties it to the company file it was computed for.
    /// </summary>
    private sealed record AgeingReport(
        string Location,
        DateTime AsAt,
        string Periods,
        IReadOnlyList<OperationalAgeingReportRowViewModel> Rows,
        int ContactCount,
        int DocumentCount,
        decimal Total,
        decimal Overdue);

    /// <summary>
    /// One aged item. For an unapplied credit entry, Total is negative and Paid and Credited are
    /// zero, so Open is negative.
    /// </summary>
    private sealed record AgeingDocument(
        Guid ContactId,
        Guid? InvoiceId,
        string Number,
        string Reference,
        DateTime Date,
        DateTime? DueDate,
        decimal Total,
        decimal Paid,
        decimal Credited,
        bool IsCredit)
    {
        public decimal Open => Total - Paid - Credited;
    }
}
