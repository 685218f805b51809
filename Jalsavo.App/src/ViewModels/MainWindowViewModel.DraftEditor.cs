/*
 * Drives a modal editor for a sales invoice or purchase bill. NewInvoiceDraft resets every field
 * from the open company's catalog, and the add and remove commands edit the line list. Each change
 * recomputes the shown totals through InvoiceLineAmounts. Preview, save and post all run
 * IsInvoiceDraftValid first, which also sets the validation and posting flags. Saving renders the
 * PDF and passes its bytes to a handler the window supplies. Posting creates or updates the stored
 * draft, posts it, rereads it and pushes the journal into the ledger sections, with _invoiceDraft
 * carrying the stored record between these steps.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.Application.Accounting;
using Jalsavo.Application.Common;
using Jalsavo.Application.DocumentRendering;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// The invoice and bill draft editor: lines with an account and a tax rate, totals, the rendered
/// PDF previewed and saved through the window's save handler, and posting through the company
/// file's accounting client.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// Compared by value with SelectedLineAmountType to choose the tax-inclusive split, so it must
    /// stay equal to the second entry of LineAmountTypeOptions.
    /// </summary>
    private const string TaxInclusive = "Tax inclusive";

    /// <summary>
    /// Null until the first post saves the draft, so the next save creates rather than updates;
    /// rendering uses its number and status when present.
    /// </summary>
    private DraftAccountingDocumentRecord? _invoiceDraft;

    /// <summary>
    /// The setter is private and plain, so NewInvoiceDraft raises the change notification for it
    /// explicitly.
    /// </summary>
    public InvoiceDraftCatalogViewModel InvoiceDraftCatalog { get; private set; } = InvoiceDraftCatalogViewModel.Fallback();

    /// <summary>
    /// The first entry, tax exclusive, is the default that NewInvoiceDraft selects.
    /// </summary>
    public IReadOnlyList<string> LineAmountTypeOptions { get; } = ["Tax exclusive", TaxInclusive];

    /// <summary>
    /// Computed from SelectedDraftDocumentType, so code that changes the type must raise
    /// notifications for this and InvoiceContactLabel itself.
    /// </summary>
    public bool IsPurchaseBillDraft => SelectedDraftDocumentType?.DocumentType == FinancialDocumentKinds.PurchaseBill;

    public string InvoiceContactLabel => IsPurchaseBillDraft ? "Supplier" : "Customer";

    /// <summary>
    /// Opens an empty invoice or bill over the open company's contacts, accounts and tax rates.
    /// Lines default to the sales account and output tax, or for a bill the expense account and
    /// input tax.
    /// </summary>
    private void NewInvoiceDraft(string documentType)
    {
        // Without an import the fallback catalog is used, and the default account and tax lookups
        // below may then find nothing and leave those selections null.
        InvoiceDraftCatalog = RecordsImport() is { } result ? DemoAccountingWorkspace.BuildInvoiceDraftCatalog(result) : InvoiceDraftCatalogViewModel.Fallback();
        OnPropertyChanged(nameof(InvoiceDraftCatalog));
        var isBill = documentType == FinancialDocumentKinds.PurchaseBill;
        // The placeholder gives the default account code and tax type per document type: a bill
        // looks up its expense account and input tax, anything else the sales account and output
        // tax.
        var defaults = isBill ? InvoiceItemOptionViewModel.OptionalExpensePlaceholder : InvoiceItemOptionViewModel.OptionalSalesPlaceholder;
        // Dropping the stored record makes the next post create a new draft instead of updating
        // the previous one.
        _invoiceDraft = null;
        SelectedDraftDocumentType = new DraftDocumentTypeOptionViewModel(documentType, isBill ? "Bill" : "Invoice");
        InvoiceEditorTitle = isBill ? "New bill" : "New invoice";
        // Runs after SelectedDraftDocumentType is set, so the label already reads supplier or
        // customer.
        InvoiceEditorSubtitle = $"Choose the {InvoiceContactLabel.ToLowerInvariant()}, add lines with an account and a tax rate, then post to the ledger.";
        SelectedInvoiceCustomer = null;
        DraftReference = string.Empty;
        InvoiceDate = DateTime.Today.ToString(DocumentDateFormat, CultureInfo.InvariantCulture);
        // The due date defaults to fourteen days after the issue date of today.
        InvoiceDueDate = DateTime.Today.AddDays(14).ToString(DocumentDateFormat, CultureInfo.InvariantCulture);
        InvoiceCurrencyCode = "AUD";
        SelectedLineAmountType = LineAmountTypeOptions[0];
        SelectedInvoiceAccount = InvoiceDraftCatalog.Accounts.FirstOrDefault(account => account.Code == defaults.AccountCodeFor(documentType));
        SelectedInvoiceTaxRate = InvoiceDraftCatalog.TaxRates.FirstOrDefault(rate => rate.TaxType == defaults.TaxTypeFor(documentType));
        (DraftDescription, DraftQuantity, DraftUnitAmount) = (string.Empty, "1", string.Empty);
        // The totals are recomputed after clearing so the previous draft's amounts do not stay on
        // screen.
        InvoiceDraftLines.Clear();
        UpdateInvoiceDraftTotals();
        SelectedInvoiceRenderPreview = null;
        IsInvoiceRenderPreviewOpen = false;
        InvoiceRenderStatus = "Preview renders the draft as a PDF with the company's invoice template.";
        InvoiceDraftValidationStatus = string.Empty;
        InvoiceDraftPostingStripStatus = "Posting State: Not Posted";
        IsInvoiceEditorEditable = true;
        // Posting stays off until IsInvoiceDraftValid passes on this draft.
        CanPostInvoiceDraft = false;
        // Both are computed from the document type set above, so their notifications are raised by
        // hand.
        OnPropertyChanged(nameof(IsPurchaseBillDraft));
        OnPropertyChanged(nameof(InvoiceContactLabel));
        IsInvoiceDraftModalOpen = true;
    }

    [RelayCommand]
    private void AddInvoiceDraftLine()
    {
        // Quantity goes through the money parser, and any text that gives zero is rejected with
        // the blank fields below.
        var quantity = ParseMoneyText(DraftQuantity);
        // A selected catalog account wins; otherwise the free-text account code is used.
        var account = SelectedInvoiceAccount?.Code ?? DraftAccountCode;
        if (string.IsNullOrWhiteSpace(DraftDescription) || string.IsNullOrWhiteSpace(account) || quantity == 0m)
        {
            InvoiceDraftValidationStatus = "A line needs a description, an account and a quantity.";
            return;
        }

        // A line with no selected tax rate gets type NONE at rate zero and so adds no tax.
        var line = new InvoiceDraftLineViewModel
        {
            Description = DraftDescription.Trim(),
            Quantity = quantity,
            UnitPrice = ParseMoneyText(DraftUnitAmount),
            AccountCode = account,
            TaxType = SelectedInvoiceTaxRate?.TaxType ?? "NONE",
            TaxRate = SelectedInvoiceTaxRate?.Rate ?? 0m
        };
        InvoiceDraftLines.Add(line);
        // Selecting the new line and resetting the inputs to one unit leaves the form ready for
        // the next line.
        SelectedInvoiceDraftLine = line;
        (DraftDescription, DraftQuantity, DraftUnitAmount) = (string.Empty, "1", string.Empty);
        InvoiceDraftValidationStatus = string.Empty;
        UpdateInvoiceDraftTotals();
    }

    [RelayCommand]
    private void RemoveSelectedInvoiceDraftLine()
    {
        if (SelectedInvoiceDraftLine is { } line)
        {
            InvoiceDraftLines.Remove(line);
            // Selection falls back to the last remaining line, or to null once the list is empty.
            SelectedInvoiceDraftLine = InvoiceDraftLines.LastOrDefault();
            UpdateInvoiceDraftTotals();
        }
    }

    [RelayCommand]
    private void PreviewInvoiceDraft()
    {
        // Validation also refreshes the totals and status, so an invalid draft shows its problem
        // instead of rendering.
        if (IsInvoiceDraftValid())
        {
            RenderInvoiceDraftPdf();
        }
    }

    /// <summary>
    /// Renders the draft and hands the PDF to the window's save handler, which asks where to put it.
    /// </summary>
    [RelayCommand]
    private async Task SaveRenderedInvoiceFile()
    {
        if (!IsInvoiceDraftValid())
        {
            return;
        }

        // The PDF is rendered and the preview opened even when no save handler is set.
        var pdf = RenderInvoiceDraftPdf();
        if (SaveRenderedInvoiceFileHandlerAsync is null)
        {
            InvoiceRenderStatus = "Saving needs the desktop window's save dialog.";
            return;
        }

        // RenderInvoiceDraftPdf has just set the preview, and its number names the file, so a
        // draft without number or reference is offered as DRAFT.pdf.
        var number = SelectedInvoiceRenderPreview!.InvoiceNumber;
        // The request carries the suggested name, extension, filter label, patterns, MIME and
        // platform type identifiers with the bytes; the handler answers with whether it saved, a
        // path and a message.
        var result = await SaveRenderedInvoiceFileHandlerAsync(new RenderedInvoiceFileRequest(
            number, number + ".pdf", "pdf", "PDF document", ["*.pdf"], ["application/pdf"], ["com.adobe.pdf"], pdf.Bytes));
        InvoiceRenderStatus = result.Saved ? $"Saved {result.DisplayPath}. {result.Message}" : result.Message;
    }

    /// <summary>
    /// Saves the draft and posts it; the posted journal then shows in the ledger's journal entries
    /// and trial balance, and the document in its sales or purchases list.
    /// </summary>
    [RelayCommand]
    private async Task PostInvoiceDraft()
    {
        if (!IsInvoiceDraftValid())
        {
            return;
        }

        try
        {
            // Saving first yields the draft ID and revision that the post command sends back.
            var draft = await SaveInvoiceDraftAsync();
            var entry = await _accountingClient.PostDraftAsync(new PostDraftAccountingDocumentCommand(
                _accountingClient.OrganisationId, draft.DraftId, _accountingClient.ActorUserId, draft.Revision));
            // The draft is reread after posting so its status and document number reflect the
            // posted state.
            _invoiceDraft = await _accountingClient.GetDraftAsync(draft.DraftId);
            UpsertDraftRow(_invoiceDraft, true);
            InsertOrUpdateLocalOverlayWorkItem(_invoiceDraft, false);
            // The type here is Bill or Sales Invoice, so ShowPostedLedgerAsync puts the row in
            // Journal Entries only, not in Manual Journals.
            var row = PostedJournalRow(entry, _invoiceDraft.DocumentNumber, IsPurchaseBillDraft ? "Bill" : "Sales Invoice");
            await ShowPostedLedgerAsync([row]);
            // Locking the editor also keeps posting off through IsInvoiceDraftValid, so the same
            // draft is not posted twice from here.
            IsInvoiceEditorEditable = false;
            CanPostInvoiceDraft = false;
            InvoiceDraftPostingStripStatus = "Posting State: Posted " + row.Reference;
            // One message goes to both the workflow status and the editor status.
            DraftWorkflowStatus = InvoiceDraftValidationStatus = $"Posted {_invoiceDraft.DocumentNumber} as {row.Reference}.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or ConcurrencyConflictException or EntityNotFoundException)
        {
            InvoiceDraftValidationStatus = exception.Message;
        }
    }

    [RelayCommand]
    private void CloseInvoiceDraftModal() => IsInvoiceDraftModalOpen = false;

    private async Task<DraftAccountingDocumentRecord> SaveInvoiceDraftAsync()
    {
        var lines = InvoiceDraftLines.Select(line =>
        {
            var (net, tax) = InvoiceLineAmounts(line);
            // The unit amount sent is net over quantity, a tax-exclusive price. For example, a
            // line amount of 220 with quantity 2 at 10% inclusive gives net 200, unit 100, tax 20.
            // AddInvoiceDraftLine keeps quantity non-zero.
            return new DraftAccountingDocumentLineCommand(line.Description, line.AccountCode, line.Quantity, net / line.Quantity, tax);
        }).ToList();
        // Unparseable dates are sent as null, while rendering falls back to today instead.
        DateOnly? date = TryParseReportDate(InvoiceDate, out var issued) ? DateOnly.FromDateTime(issued) : null;
        DateOnly? due = TryParseReportDate(InvoiceDueDate, out var dueDate) ? DateOnly.FromDateTime(dueDate) : null;
        var currency = SafeText(InvoiceCurrencyCode, "AUD");
        // Creates on the first save, and later saves update with the stored ID and revision; the
        // contact is read on the assumption that validation already required one.
        _invoiceDraft = _invoiceDraft is null
            ? await _accountingClient.CreateDraftAsync(new CreateDraftAccountingDocumentCommand(
                _accountingClient.OrganisationId, _accountingClient.ActorUserId, SelectedDraftDocumentType.DocumentType, SelectedInvoiceCustomer!.ContactId, DraftReference ?? string.Empty, currency, lines, date, due))
            : await _accountingClient.UpdateDraftAsync(new UpdateDraftAccountingDocumentCommand(
                _accountingClient.OrganisationId, _invoiceDraft.DraftId, _accountingClient.ActorUserId, _invoiceDraft.Revision, SelectedInvoiceCustomer!.ContactId, DraftReference ?? string.Empty, currency, lines, date, due));
        return _invoiceDraft;
    }

    /// <summary>
    /// A draft needs its customer or supplier and at least one line before it is previewed or posted.
    /// </summary>
    private bool IsInvoiceDraftValid()
    {
        // Totals are refreshed first so the shown amounts match the lines being checked.
        UpdateInvoiceDraftTotals();
        var kind = IsPurchaseBillDraft ? "bill" : "invoice";
        // The contact check comes first, so a draft missing both shows only the contact message,
        // and a placeholder contact counts as missing.
        string? problem =
            SelectedInvoiceCustomer is null or { IsPlaceholder: true } ? $"Select the {InvoiceContactLabel.ToLowerInvariant()} for this {kind}."
            : InvoiceDraftLines.Count == 0 ? $"Add at least one line to this {kind}."
            : null;
        InvoiceDraftValidationStatus = problem ?? $"The {kind} is ready to post.";
        IsInvoiceDraftValidationReady = problem is null;
        HasInvoiceDraftValidationIssues = problem is not null;
        // Posting also needs the editor to be editable, and a successful post sets that to false.
        CanPostInvoiceDraft = problem is null && IsInvoiceEditorEditable;
        return problem is null;
    }

    /// <summary>
    /// Tax per line at its rate, rounded to cents: added to the line amount when prices are tax
    /// exclusive, taken out of it when they include tax.
    /// </summary>
    private (decimal Net, decimal Tax) InvoiceLineAmounts(InvoiceDraftLineViewModel line)
    {
        // For example, 100 at 10% exclusive gives net 100 and tax 10, while 100 at 10% inclusive
        // gives tax 1000/110 = 9.0909, rounded to 9.09, and net 90.91.
        var amount = line.LineAmount;
        if (SelectedLineAmountType == TaxInclusive)
        {
            // Dividing by 100 plus the rate takes back the tax already inside the amount; halves
            // of a cent round away from zero.
            var included = Math.Round(amount * line.TaxRate / (100m + line.TaxRate), 2, MidpointRounding.AwayFromZero);
            return (amount - included, included);
        }

        return (amount, Math.Round(amount * line.TaxRate / 100m, 2, MidpointRounding.AwayFromZero));
    }

    private void UpdateInvoiceDraftTotals()
    {
        // Each total sums the rounded line amounts, so the tax total is the sum of per-line
        // rounded taxes rather than tax on the subtotal.
        var amounts = InvoiceDraftLines.Select(InvoiceLineAmounts).ToList();
        InvoiceDraftSubtotal = MoneyDisplay(amounts.Sum(amount => amount.Net));
        InvoiceDraftTaxTotal = MoneyDisplay(amounts.Sum(amount => amount.Tax));
        InvoiceDraftTotal = MoneyDisplay(amounts.Sum(amount => amount.Net + amount.Tax));
    }

    /// <summary>
    /// Renders the draft through the invoice renderer with the company's template and profile and
    /// shows what was rendered.
    /// </summary>
    private RenderedDocument RenderInvoiceDraftPdf()
    {
        var amounts = InvoiceDraftLines.Select(line => (Line: line, Amounts: InvoiceLineAmounts(line))).ToList();
        var (net, tax) = (amounts.Sum(item => item.Amounts.Net), amounts.Sum(item => item.Amounts.Tax));
        // Dates never stop rendering: a bad issue date falls back to today, and a bad due date to
        // the issue date.
        var issued = TryParseReportDate(InvoiceDate, out var date) ? DateOnly.FromDateTime(date) : DateOnly.FromDateTime(DateTime.Today);
        var due = TryParseReportDate(InvoiceDueDate, out var dueDate) ? DateOnly.FromDateTime(dueDate) : issued;
        // The stored document number comes first, then the typed reference, then DRAFT.
        var number = FirstNonEmpty(_invoiceDraft?.DocumentNumber, DraftReference, "DRAFT");
        // Only a posted record renders with AUTHORISED state and a TAX INVOICE watermark; anything
        // else renders as DRAFT.
        var posted = _invoiceDraft?.Status == "Posted";
        var model = new InvoiceRenderModel(
            number, issued, due, SafeText(InvoiceCurrencyCode, "AUD"), SelectedLineAmountType, CompanyRenderParty(),
            new RenderParty(SelectedInvoiceCustomer!.Name, []),
            amounts.Select(item => new InvoiceRenderLine(
                item.Line.Description, item.Line.AccountCode, item.Line.Quantity, item.Line.UnitPrice, item.Line.TaxType,
                item.Amounts.Tax, item.Amounts.Net + item.Amounts.Tax, string.Empty)).ToList(),
            new InvoiceRenderTotals(net, tax, net + tax, 0m, net + tax),
            [], string.Empty, string.Empty,
            new InvoiceRenderState(posted ? "AUTHORISED" : "DRAFT", "LocalDraft", "NotMapped", "Unpaid", "NotSent", posted ? "TAX INVOICE" : "DRAFT"));
        // The template comes from the company's current invoice template settings.
        var template = InvoiceTemplateCatalog.ToLayoutTemplate(CurrentInvoiceTemplateSettings());
        var pdf = new InvoiceDocumentRenderer().RenderPdf(model, template);
        // The preview repeats the rendered model; quantities show up to two decimals, so 1.50
        // reads 1.5 and 2 reads 2.
        SelectedInvoiceRenderPreview = new InvoiceRenderPreviewViewModel(
            number, model.Customer.Name, issued.ToString(DocumentDateFormat, CultureInfo.InvariantCulture), due.ToString(DocumentDateFormat, CultureInfo.InvariantCulture),
            model.State.Watermark, template.Name, template.TemplateId, template.Version, pdf.Channel, pdf.PageCount, pdf.ChecksumSha256,
            MoneyDisplay(net + tax), MoneyDisplay(net + tax),
            new(model.Lines.Select(line => new InvoiceRenderPreviewLineViewModel(
                line.Description, line.Account, line.Quantity.ToString("0.##", CultureInfo.InvariantCulture), MoneyDisplay(line.LineAmount)))));
        IsInvoiceRenderPreviewOpen = true;
        // The status reports the number, the template name and the rendered page count.
        InvoiceRenderStatus = $"Rendered {number} with the {template.Name} template: {pdf.PageCount} page(s).";
        return pdf;
    }
}
