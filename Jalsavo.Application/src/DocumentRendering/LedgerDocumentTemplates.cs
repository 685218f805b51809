/*
 * Turns invoice, quote and credit note render models into one shared ledger-style layout. Each
 * class's BuildSpec fills a LedgerDocumentSpec, and LedgerDocumentRenderingPrimitives turns that
 * spec into HTML or PDF pages. The spec holds header fields, a status label, summary cards, a
 * line-item table, an account allocation table, a totals card, closing cards, a disclaimer, footer
 * text and a watermark. The spec is rebuilt on every render call and no instance state is kept.
 * Every class switches on the account, tax and discount line columns before building.
 */
using System.Globalization;

namespace Jalsavo.Application.DocumentRendering;

internal sealed class InvoiceLedgerDocumentTemplate : IInvoiceDocumentCompositionRenderer
{
    /// <summary>
    /// Built once for the type and keyed by the Invoice document type and the Ledger style; the
    /// display name and remaining arguments are passed through as given.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(new DocumentTemplateId(DocumentType.Invoice, DocumentStyle.Ledger), "Invoice / Ledger", 1, true);
    /// <summary>
    /// Forwards to the static registration, so the instance and the registration always report the
    /// same id.
    /// </summary>
    public DocumentTemplateId TemplateId => Registration.TemplateId;

    /// <summary>
    /// Both render methods build a fresh spec from the same model and template, so the HTML and PDF
    /// output differ only in how the primitives draw the same content.
    /// </summary>
    public string RenderHtml(InvoiceRenderModel model, InvoiceLayoutTemplate template)
        => LedgerDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));

    /// <summary>
    /// The PDF page type belongs to InvoiceDocumentRenderer even here, and the quote and credit
    /// note classes return it too.
    /// </summary>
    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(InvoiceRenderModel model, InvoiceLayoutTemplate template)
        => LedgerDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));

    private static LedgerDocumentSpec BuildSpec(InvoiceRenderModel model, InvoiceLayoutTemplate template)
    {
        // When the layout template carries no settings of its own, the catalog entry for its
        // template id is used instead. Either way the result passes through LedgerSettings, so the
        // ledger column flags override whatever the source says.
        var settings = LedgerSettings(template.Settings ?? InvoiceTemplateCatalog.Find(template.TemplateId));
        // Terms is the whole-day gap between issue and due dates, clamped at zero. A due date 30
        // days after issue gives "30 Days", and a due date before the issue date gives "0 Days"
        // rather than a negative count.
        var terms = $"{Math.Max(0, model.DueDate.DayNumber - model.IssueDate.DayNumber):0} Days";
        // Cells line up by position with the line-item headers after "#". Empty strings fill Unit,
        // Discount % and Tax Rate, which the invoice line does not supply, and GST takes the line
        // tax amount. Adding or removing a header needs a matching cell here.
        var lineRows = model.Lines.Select(line => new[] { line.Description, LedgerDocumentRenderingPrimitives.Number(line.Quantity), string.Empty, LedgerDocumentRenderingPrimitives.Money(line.UnitAmount, model.CurrencyCode), string.Empty, line.Account, line.TaxType, string.Empty, LedgerDocumentRenderingPrimitives.Money(line.TaxAmount, model.CurrencyCode), LedgerDocumentRenderingPrimitives.Money(line.LineAmount, model.CurrencyCode) }).ToArray();
        // Gives one allocation row per line, in line order, each labelled "Revenue / Sales". The
        // empty cell sits under the Tax Rate header.
        var accountRows = model.Lines.Select(line => new[] { line.Description, line.Account, "Revenue / Sales", line.TaxType, string.Empty, LedgerDocumentRenderingPrimitives.Money(line.LineAmount, model.CurrencyCode) }).ToArray();
        // The spec takes its parts by position: header fields, status, top cards, line table,
        // account table, totals card, bottom cards, then disclaimer, footer text and watermark.
        // Reordering arguments changes where content lands.
        return new LedgerDocumentSpec(template.DocumentTemplateId.ToString(), template.Version, "TAX INVOICE", model.InvoiceNumber, model.CurrencyCode, model.Company, settings,
            new[] { LedgerDocumentRenderingPrimitives.Field("Invoice Date", LedgerDocumentRenderingPrimitives.Date(model.IssueDate)), LedgerDocumentRenderingPrimitives.Field("Due Date", LedgerDocumentRenderingPrimitives.Date(model.DueDate)), LedgerDocumentRenderingPrimitives.Field("Terms", terms), LedgerDocumentRenderingPrimitives.Field("Reference", model.State.SourceStatus), LedgerDocumentRenderingPrimitives.Field("Source Ref", model.State.RemoteSyncStatus) },
            InvoiceStatus(model),
            new[] { new ModernDocumentCard("Customer", PartyBody(model.Customer, settings.ShowCustomerAddress),
                new[] { LedgerDocumentRenderingPrimitives.Field("Email", model.Customer.Email), LedgerDocumentRenderingPrimitives.Field("Tax Number", model.Customer.TaxNumber) }, model.Customer.Name),
                new ModernDocumentCard("Invoice Summary", model.Notes, new[] { LedgerDocumentRenderingPrimitives.Field("Currency", model.CurrencyCode), LedgerDocumentRenderingPrimitives.Field("Line Amounts", model.LineAmountType), LedgerDocumentRenderingPrimitives.Field("Posting Status", model.State.LocalOperationalStatus) }),
                new ModernDocumentCard("Ledger Information", null, new[]
                {
                    LedgerDocumentRenderingPrimitives.Field("GST Reporting Period", model.IssueDate.ToString("MMM yyyy", CultureInfo.InvariantCulture)),
                    LedgerDocumentRenderingPrimitives.Field("Revenue Account References", AccountEvidence(model.Lines.Select(line => line.Account))),
                    LedgerDocumentRenderingPrimitives.Field("Payment Terms", terms)
                })
            },
            new ModernDocumentTable(new[] { "#", "Description", "Qty", "Unit", "Unit Price", "Discount %", "Account", "Tax Code", "Tax Rate", "GST", "Line Total" }, lineRows),
            new ModernDocumentTable(new[] { "#", "Source Line", "Account Code", "Posting Classification", "Tax Code", "Tax Rate", "Amount" }, accountRows),
            new ModernDocumentCard("Totals", null, new[] { LedgerDocumentRenderingPrimitives.Field("Subtotal", LedgerDocumentRenderingPrimitives.Money(model.Totals.Subtotal, model.CurrencyCode)), LedgerDocumentRenderingPrimitives.Field("Tax Total", LedgerDocumentRenderingPrimitives.Money(model.Totals.Tax, model.CurrencyCode)), LedgerDocumentRenderingPrimitives.Field("Total", LedgerDocumentRenderingPrimitives.Money(model.Totals.Total, model.CurrencyCode)), LedgerDocumentRenderingPrimitives.Field("Amount Paid", LedgerDocumentRenderingPrimitives.Money(model.Totals.Paid, model.CurrencyCode)), LedgerDocumentRenderingPrimitives.Field("Amount Due", LedgerDocumentRenderingPrimitives.Money(model.Totals.Due, model.CurrencyCode)) }),
            new[] { new ModernDocumentCard("Payment Details", LedgerDocumentRenderingPrimitives.Lines(settings.PaymentInstructions, model.Remittance)), new ModernDocumentCard("Audit / Reference", null, new[] { LedgerDocumentRenderingPrimitives.Field("Source Status", model.State.SourceStatus), LedgerDocumentRenderingPrimitives.Field("Sync Status", model.State.RemoteSyncStatus), LedgerDocumentRenderingPrimitives.Field("Settlement", model.State.PaymentState) }), new ModernDocumentCard("Footer Notes", model.Notes) },
            "Ledger review copy of tax invoice.", settings.FooterText, model.State.Watermark);
    }

    /// <summary>
    /// Draft is tested before void, so a watermark or source status containing both words yields
    /// "Draft".
    /// </summary>
    private static string InvoiceStatus(InvoiceRenderModel model)
    {
        // Matches are case-insensitive substrings of either the watermark or the source status, so
        // "draft" or "Redrafted" also count.
        if (model.State.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase) || model.State.SourceStatus.Contains("DRAFT", StringComparison.OrdinalIgnoreCase)) return "Draft";
        if (model.State.Watermark.Contains("VOID", StringComparison.OrdinalIgnoreCase) || model.State.SourceStatus.Contains("VOID", StringComparison.OrdinalIgnoreCase)) return "Voided";
        // Reached only when neither marker is present. An invoice with nothing due, including one
        // with a zero total, reads "Paid". Otherwise any positive paid amount gives "Part Paid"
        // (due 50, paid 20), and no payment gives "Outstanding".
        return model.Totals.Due == 0 ? "Paid" : model.Totals.Paid > 0 ? "Part Paid" : "Outstanding";
    }

    /// <summary>
    /// Address lines are joined with newlines only when the settings allow it. Otherwise null goes
    /// in the address slot, and the tax number is always passed.
    /// </summary>
    private static string PartyBody(RenderParty party, bool showAddress) => LedgerDocumentRenderingPrimitives.Lines(showAddress ? string.Join("\n", party.AddressLines) : null, party.TaxNumber);

    /// <summary>
    /// Drops blank or whitespace-only account codes and removes case-insensitive duplicates,
    /// keeping first occurrences in line order. For example, "200", "", "sales", "SALES" becomes
    /// "200, sales". With no usable codes the result is an empty string.
    /// </summary>
    private static string AccountEvidence(IEnumerable<string> accounts)
        => string.Join(", ", accounts.Where(account => !string.IsNullOrWhiteSpace(account)).Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The with expression yields a copy with the three line-item column flags set, so the settings
    /// value passed in keeps its own flags.
    /// </summary>
    private static InvoiceTemplateSettings LedgerSettings(InvoiceTemplateSettings settings)
        => settings with { ShowLineItemAccount = true, ShowLineItemTax = true, ShowLineItemDiscount = true };
}

internal sealed class QuoteLedgerDocumentTemplate : IQuoteDocumentCompositionRenderer
{
    /// <summary>
    /// Keyed by the Quote document type and the Ledger style, with the other registration arguments
    /// matching the invoice entry's shape.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(new DocumentTemplateId(DocumentType.Quote, DocumentStyle.Ledger), "Quote / Ledger", 1, true);
    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(QuoteRenderModel model, QuoteLayoutTemplate template)
        => LedgerDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(QuoteRenderModel model, QuoteLayoutTemplate template)
        => LedgerDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));

    /// <summary>
    /// Follows the same flow as the invoice template, except that the status label comes straight
    /// from the model instead of being derived.
    /// </summary>
    private static LedgerDocumentSpec BuildSpec(QuoteRenderModel model, QuoteLayoutTemplate template)
    {
        // template.Settings is used directly with no catalog fallback, so it needs to be non-null
        // here for the with expression in LedgerSettings.
        var settings = LedgerSettings(template.Settings);
        // Nine cells match the headers after "#". An absent discount or account code becomes an
        // empty cell, the Tax Amount column is left empty, and the ex-tax line amount fills Line
        // Total.
        var rows = model.Lines.Select(line => new[] { line.Description, LedgerDocumentRenderingPrimitives.Number(line.Quantity), LedgerDocumentRenderingPrimitives.Money(line.UnitPrice, model.CurrencyCode), line.Discount.HasValue ? LedgerDocumentRenderingPrimitives.Money(line.Discount.Value, model.CurrencyCode) : string.Empty, line.AccountCode ?? string.Empty, line.TaxRateName, LedgerDocumentRenderingPrimitives.Percent(line.TaxPercent), string.Empty, LedgerDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode) }).ToArray();
        // Allocation rows repeat each line's account and tax details under a fixed "Projected
        // revenue allocation" label, with the ex-tax amount.
        var accountRows = model.Lines.Select(line => new[] { line.Description, line.AccountCode ?? string.Empty, "Projected revenue allocation", line.TaxRateName, LedgerDocumentRenderingPrimitives.Percent(line.TaxPercent), LedgerDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode) }).ToArray();
        // The quote's own Status and Watermark are used as given. An absent total discount reaches
        // Field as null rather than as a formatted amount.
        return new LedgerDocumentSpec(template.DocumentTemplateId.ToString(), template.Version, "QUOTE", model.QuoteNumber, model.CurrencyCode, model.Company, settings,
            new[] { LedgerDocumentRenderingPrimitives.Field("Quote Date", LedgerDocumentRenderingPrimitives.Date(model.QuoteDate)), LedgerDocumentRenderingPrimitives.Field("Valid Until", LedgerDocumentRenderingPrimitives.Date(model.ValidUntil)), LedgerDocumentRenderingPrimitives.Field("Reference", model.Reference), LedgerDocumentRenderingPrimitives.Field("Prepared By", model.PreparedBy) },
            model.Status,
            new[] { new ModernDocumentCard("Customer", PartyBody(model.Customer, settings.ShowCustomerAddress), new[] { LedgerDocumentRenderingPrimitives.Field("Attention", model.AttentionTo), LedgerDocumentRenderingPrimitives.Field("Email", model.CustomerEmail) }, model.Customer.Name), new ModernDocumentCard("Scope / Quote Summary", model.ProjectDescription, new[] { LedgerDocumentRenderingPrimitives.Field("Project", model.ProjectTitle), LedgerDocumentRenderingPrimitives.Field("Terms", model.Terms) }) },
            new ModernDocumentTable(new[] { "#", "Description", "Qty", "Unit Price", "Discount", "Account", "Tax Code", "Tax Rate", "Tax Amount", "Line Total" }, rows),
            new ModernDocumentTable(new[] { "#", "Source Line", "Account Code", "Ledger Classification", "Tax Code", "Tax Rate", "Amount" }, accountRows),
            new ModernDocumentCard("Quote Totals", null, new[] { LedgerDocumentRenderingPrimitives.Field("Subtotal", LedgerDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)), LedgerDocumentRenderingPrimitives.Field("Discount", model.Totals.DiscountTotal.HasValue ? LedgerDocumentRenderingPrimitives.Money(model.Totals.DiscountTotal.Value, model.CurrencyCode) : null), LedgerDocumentRenderingPrimitives.Field("Tax Total", LedgerDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)), LedgerDocumentRenderingPrimitives.Field("Quote Total", LedgerDocumentRenderingPrimitives.Money(model.Totals.TotalIncTax, model.CurrencyCode)) }),
            new[] { new ModernDocumentCard("Acceptance Instructions", model.AcceptanceInstructions, new[] { LedgerDocumentRenderingPrimitives.Field("Signature", model.SignatureNameLine), LedgerDocumentRenderingPrimitives.Field("Date", model.SignatureDateLine) }), new ModernDocumentCard("Commercial Terms", LedgerDocumentRenderingPrimitives.Lines(model.PaymentTerms, model.DepositTerms)), new ModernDocumentCard("Audit / Reference", model.Notes) },
            "This is a quote only and not a tax invoice.", settings.FooterText, model.Watermark);
    }

    /// <summary>
    /// PartyBody and LedgerSettings are identical copies of the invoice versions. A change to
    /// either belongs in all three classes if the ledger documents are to stay consistent.
    /// </summary>
    private static string PartyBody(RenderParty party, bool showAddress) => LedgerDocumentRenderingPrimitives.Lines(showAddress ? string.Join("\n", party.AddressLines) : null, party.TaxNumber);
    /// <summary>
    /// Quote templates use the invoice settings type, so the same three column flags are forced on
    /// here.
    /// </summary>
    private static InvoiceTemplateSettings LedgerSettings(InvoiceTemplateSettings settings) => settings with { ShowLineItemAccount = true, ShowLineItemTax = true, ShowLineItemDiscount = true };
}

internal sealed class CreditNoteLedgerDocumentTemplate : ICreditNoteDocumentCompositionRenderer
{
    /// <summary>
    /// Keyed by the CreditNote document type and the Ledger style.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(new DocumentTemplateId(DocumentType.CreditNote, DocumentStyle.Ledger), "Credit Note / Ledger", 1, true);
    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
        => LedgerDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
        => LedgerDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));

    /// <summary>
    /// Shares the quote's line layout but swaps the header fields and cards for credit-specific
    /// ones: original invoice, reason, allocations and refund.
    /// </summary>
    private static LedgerDocumentSpec BuildSpec(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
    {
        // As with quotes, template.Settings has no catalog fallback and needs to be non-null.
        var settings = LedgerSettings(template.Settings);
        // Uses the same cell order as the quote rows. Here the empty cell sits under Tax Reversal,
        // and the ex-tax amount fills Credit Total.
        var rows = model.Lines.Select(line => new[] { line.Description, LedgerDocumentRenderingPrimitives.Number(line.Quantity), LedgerDocumentRenderingPrimitives.Money(line.UnitPrice, model.CurrencyCode), line.Discount.HasValue ? LedgerDocumentRenderingPrimitives.Money(line.Discount.Value, model.CurrencyCode) : string.Empty, line.AccountCode ?? string.Empty, line.TaxRateName, LedgerDocumentRenderingPrimitives.Percent(line.TaxPercent), string.Empty, LedgerDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode) }).ToArray();
        // Allocation rows carry a fixed "Reversal posting" label. Amounts are taken from the model
        // as they are, with no sign change applied here.
        var accountRows = model.Lines.Select(line => new[] { line.Description, line.AccountCode ?? string.Empty, "Reversal posting", line.TaxRateName, LedgerDocumentRenderingPrimitives.Percent(line.TaxPercent), LedgerDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode) }).ToArray();
        // Each optional original-invoice, applied-date and balance value becomes null when absent,
        // and BankDetails may itself be null. Those Field calls therefore receive null instead of
        // a placeholder.
        return new LedgerDocumentSpec(template.DocumentTemplateId.ToString(), template.Version, "CREDIT NOTE", model.CreditNoteNumber, model.CurrencyCode, model.Company, settings,
            new[] { LedgerDocumentRenderingPrimitives.Field("Credit Note Date", LedgerDocumentRenderingPrimitives.Date(model.CreditNoteDate)), LedgerDocumentRenderingPrimitives.Field("Original Invoice", model.OriginalInvoiceNumber), LedgerDocumentRenderingPrimitives.Field("Reference", model.Reference), LedgerDocumentRenderingPrimitives.Field("Prepared By", model.PreparedBy) },
            model.Status,
            new[] { new ModernDocumentCard("Customer", PartyBody(model.Customer, settings.ShowCustomerAddress), new[] { LedgerDocumentRenderingPrimitives.Field("Attention", model.AttentionTo), LedgerDocumentRenderingPrimitives.Field("Email", model.CustomerEmail) }, model.Customer.Name), new ModernDocumentCard("Reason For Credit", LedgerDocumentRenderingPrimitives.Lines(model.ReasonDescription, model.AdjustmentReason), null, model.ReasonTitle), new ModernDocumentCard("Original Invoice Reference", null, new[] { LedgerDocumentRenderingPrimitives.Field("Invoice Number", model.OriginalInvoiceNumber), LedgerDocumentRenderingPrimitives.Field("Invoice Date", model.OriginalInvoiceDate.HasValue ? LedgerDocumentRenderingPrimitives.Date(model.OriginalInvoiceDate.Value) : null), LedgerDocumentRenderingPrimitives.Field("Original Amount", model.OriginalInvoiceAmount.HasValue ? LedgerDocumentRenderingPrimitives.Money(model.OriginalInvoiceAmount.Value, model.CurrencyCode) : null) }) },
            new ModernDocumentTable(new[] { "#", "Description", "Qty", "Unit Price", "Discount", "Account", "Tax Code", "Tax Rate", "Tax Reversal", "Credit Total" }, rows),
            new ModernDocumentTable(new[] { "#", "Source Line", "Account Code", "Ledger Classification", "Tax Code", "Tax Rate", "Amount" }, accountRows),
            new ModernDocumentCard("Credit Totals", null, new[] { LedgerDocumentRenderingPrimitives.Field("Credit Subtotal", LedgerDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)), LedgerDocumentRenderingPrimitives.Field("Discount", model.Totals.DiscountTotal.HasValue ? LedgerDocumentRenderingPrimitives.Money(model.Totals.DiscountTotal.Value, model.CurrencyCode) : null), LedgerDocumentRenderingPrimitives.Field("Tax Credit", LedgerDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)), LedgerDocumentRenderingPrimitives.Field("Credit Total", LedgerDocumentRenderingPrimitives.Money(model.Totals.TotalIncTax, model.CurrencyCode)) }),
            new[] { new ModernDocumentCard("Credit Allocations", null, new[] { LedgerDocumentRenderingPrimitives.Field("Applied To", model.AppliedToInvoiceNumber), LedgerDocumentRenderingPrimitives.Field("Applied Date", model.AppliedToInvoiceDate.HasValue ? LedgerDocumentRenderingPrimitives.Date(model.AppliedToInvoiceDate.Value) : null), LedgerDocumentRenderingPrimitives.Field("Remaining Balance", model.RemainingBalance.HasValue ? LedgerDocumentRenderingPrimitives.Money(model.RemainingBalance.Value, model.CurrencyCode) : null) }), new ModernDocumentCard("Refund Information", model.RefundInstructions, new[] { LedgerDocumentRenderingPrimitives.Field("Allocation", model.AllocationStatus), LedgerDocumentRenderingPrimitives.Field("Bank", model.BankDetails?.Bank) }), new ModernDocumentCard("Tax Adjustment Summary", model.Notes) },
            "This is a credit note and not a tax invoice.", settings.FooterText, model.Watermark);
    }

    /// <summary>
    /// Same address handling as the other two templates: address lines are joined only when the
    /// settings allow, and the tax number is always passed.
    /// </summary>
    private static string PartyBody(RenderParty party, bool showAddress) => LedgerDocumentRenderingPrimitives.Lines(showAddress ? string.Join("\n", party.AddressLines) : null, party.TaxNumber);
    /// <summary>
    /// Credit note templates also use the invoice settings type and get the same forced column
    /// flags.
    /// </summary>
    private static InvoiceTemplateSettings LedgerSettings(InvoiceTemplateSettings settings) => settings with { ShowLineItemAccount = true, ShowLineItemTax = true, ShowLineItemDiscount = true };
}
