/*
 * Friendly-style templates for five document types. The invoice variant hands its work to
 * InvoiceDocumentRenderer's core builders, the same ones the classic invoice uses. The other four
 * each start from the matching compact template's BuildSpec result, change only panels or context
 * blocks, and give the spec to FriendlyDocumentRenderingPrimitives for both HTML and PDF. The spec
 * is rebuilt inside every render call, so HTML and PDF for the same model and template come from
 * identical specs, and nothing is cached between calls.
 */
namespace Jalsavo.Application.DocumentRendering;

using static CompactDocumentRenderingPrimitives;

internal sealed class InvoiceFriendlyDocumentTemplate : IInvoiceDocumentCompositionRenderer
{
    /// <summary>
    /// This identity is the key InvoiceDocumentCompositionRegistry stores this renderer under.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.Invoice, DocumentStyle.Friendly),
        "Invoice / Friendly",
        Version: 1,
        IsImplemented: true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(InvoiceRenderModel model, InvoiceLayoutTemplate template) => InvoiceDocumentRenderer.BuildHtmlCore(model, template);

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(InvoiceRenderModel model, InvoiceLayoutTemplate template) => InvoiceDocumentRenderer.BuildPdfPagesCore(model, template);
}

internal sealed class QuoteFriendlyDocumentTemplate : IQuoteDocumentCompositionRenderer
{
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.Quote, DocumentStyle.Friendly),
        "Quote / Friendly",
        Version: 1,
        IsImplemented: true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(QuoteRenderModel model, QuoteLayoutTemplate template)
        => FriendlyDocumentRenderingPrimitives.RenderHtml(FriendlyQuoteSpec(model, template));

    /// <summary>
    /// PDF pages use the invoice renderer's PdfPageContent type, which every template here shares.
    /// </summary>
    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(QuoteRenderModel model, QuoteLayoutTemplate template)
        => FriendlyDocumentRenderingPrimitives.RenderPdfPages(FriendlyQuoteSpec(model, template));

    /// <summary>
    /// Keeps everything the compact quote spec built except the bottom panels, which are fully
    /// replaced, so no compact bottom panel survives.
    /// </summary>
    private static CompactDocumentSpec FriendlyQuoteSpec(QuoteRenderModel model, QuoteLayoutTemplate template)
    {
        var spec = QuoteCompactDocumentTemplate.BuildSpec(model, template);
        // The fixed greeting comes first, then payment terms and deposit terms; together they form
        // the Next Steps body.
        var nextSteps = Lines(new[] { "We'd love to work with you.", model.PaymentTerms, model.DepositTerms });
        // Three cards in display order: acceptance instructions with signature and date fields,
        // next steps, then notes and footer text as the thank-you.
        var panels = new ModernDocumentCard[]
        {
            new("Acceptance", model.AcceptanceInstructions, new[]
            {
                Field("Signature", model.SignatureNameLine),
                Field("Date", model.SignatureDateLine)
            }),
            new("Next Steps", nextSteps),
            new("Thank You", Lines(new[] { model.Notes, model.FooterText }))
        };
        return spec with { BottomPanels = panels };
    }
}

internal sealed class CreditNoteFriendlyDocumentTemplate : ICreditNoteDocumentCompositionRenderer
{
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.CreditNote, DocumentStyle.Friendly),
        "Credit Note / Friendly",
        Version: 1,
        IsImplemented: true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
        => FriendlyDocumentRenderingPrimitives.RenderHtml(FriendlyCreditSpec(model, template));

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
        => FriendlyDocumentRenderingPrimitives.RenderPdfPages(FriendlyCreditSpec(model, template));

    private static CompactDocumentSpec FriendlyCreditSpec(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
    {
        // Starts from the compact credit note spec; only the bottom panels change.
        var spec = CreditNoteCompactDocumentTemplate.BuildSpec(model, template);
        // If the compact spec has three bottom panels, the first two stay and the third is
        // replaced by the friendly note; with one panel, that panel plus the note remain.
        var panels = spec.BottomPanels.Take(2).Append(new ModernDocumentCard("Friendly Note", Lines(new[] { model.Notes, "This credit has been issued to keep the account clear and accurate.", "Thank you for your understanding." }))).ToArray();
        return spec with { BottomPanels = panels };
    }
}

internal sealed class PurchaseRequestFriendlyDocumentTemplate : IPurchaseRequestDocumentCompositionRenderer
{
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.PurchaseRequest, DocumentStyle.Friendly),
        "Purchase Request / Friendly",
        Version: 1,
        IsImplemented: true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template)
        => FriendlyDocumentRenderingPrimitives.RenderHtml(FriendlyRequestSpec(model, template));

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template)
        => FriendlyDocumentRenderingPrimitives.RenderPdfPages(FriendlyRequestSpec(model, template));

    private static CompactDocumentSpec FriendlyRequestSpec(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template)
    {
        // Keeps the compact bottom panels and changes only the context blocks.
        var spec = PurchaseRequestCompactDocumentTemplate.BuildSpec(model, template);
        // The Estimated Cost card has no body text, shows subtotal, GST and estimated total in the
        // model's currency, and passes the estimated total again as its last argument.
        var total = new ModernDocumentCard(
            "Estimated Cost",
            null,
            new[]
            {
                Field("Estimated Subtotal", Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                Field("GST", Money(model.Totals.TaxTotal, model.CurrencyCode)),
                Field("Estimated Total", Money(model.Totals.EstimatedTotalIncTax, model.CurrencyCode))
            },
            Money(model.Totals.EstimatedTotalIncTax, model.CurrencyCode));
        // Appended after the compact context blocks, so it is always last; the original blocks
        // keep their order.
        return spec with { ContextBlocks = spec.ContextBlocks.Append(total).ToArray() };
    }
}

internal sealed class PurchaseOrderFriendlyDocumentTemplate : IPurchaseOrderDocumentCompositionRenderer
{
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.PurchaseOrder, DocumentStyle.Friendly),
        "Purchase Order / Friendly",
        Version: 1,
        IsImplemented: true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(PurchaseOrderRenderModel model, PurchaseOrderLayoutTemplate template)
        => FriendlyDocumentRenderingPrimitives.RenderHtml(FriendlyOrderSpec(model, template));

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(PurchaseOrderRenderModel model, PurchaseOrderLayoutTemplate template)
        => FriendlyDocumentRenderingPrimitives.RenderPdfPages(FriendlyOrderSpec(model, template));

    private static CompactDocumentSpec FriendlyOrderSpec(PurchaseOrderRenderModel model, PurchaseOrderLayoutTemplate template)
    {
        // Only one panel's body can change here; every other part of the spec and the panel count
        // stay as the compact template built them.
        var spec = PurchaseOrderCompactDocumentTemplate.BuildSpec(model, template);
        // Only a panel whose title equals "Supplier Instructions" exactly (ordinal,
        // case-sensitive) gets the contact sentence added to its body; the rest pass through
        // unchanged in the same order. If no panel has that title, the panels keep their content.
        var panels = spec.BottomPanels.Select(panel => panel.Title == "Supplier Instructions"
            ? panel with { Body = Lines(new[] { panel.Body, "Please contact us if anything is unavailable." }) }
            : panel).ToArray();
        return spec with { BottomPanels = panels };
    }
}
