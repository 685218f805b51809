/*
 * Renders invoices, quotes, credit notes, purchase requests and purchase orders in the formal
 * style, with one sealed class per document type. Each class asks the matching compact template's
 * BuildSpec for a spec, then hands that spec to FormalDocumentRenderingPrimitives to get either
 * HTML or PDF pages. The classes keep no instance state, and each one's identity comes from a
 * static Registration. The HTML and PDF outputs of a type therefore share one spec-building path
 * and differ only in the final primitive called.
 */
namespace Jalsavo.Application.DocumentRendering;

/// <summary>
/// The invoice spec comes from InvoiceCompactDocumentTemplate, so changes to compact invoice
/// content also appear in this formal output.
/// </summary>
internal sealed class InvoiceFormalDocumentTemplate : IInvoiceDocumentCompositionRenderer
{
    /// <summary>
    /// Built once per type. The type and style pair in the id is what TemplateId exposes. The
    /// display name and the other two arguments go to DocumentTemplateRegistration as they stand.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.Invoice, DocumentStyle.Formal),
        "Invoice / Formal",
        1,
        true);

    /// <summary>
    /// Reads from the static Registration, so every instance reports the same id without storing
    /// it.
    /// </summary>
    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(InvoiceRenderModel model, InvoiceLayoutTemplate template)
    {
        // The spec is rebuilt on every call, and nothing is cached between RenderHtml and
        // RenderPdfPages.
        return FormalDocumentRenderingPrimitives.RenderHtml(InvoiceCompactDocumentTemplate.BuildSpec(model, template));
    }

    /// <summary>
    /// The PDF page type is declared on InvoiceDocumentRenderer, and all five classes here return
    /// that same type.
    /// </summary>
    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(InvoiceRenderModel model, InvoiceLayoutTemplate template)
    {
        return FormalDocumentRenderingPrimitives.RenderPdfPages(InvoiceCompactDocumentTemplate.BuildSpec(model, template));
    }
}

internal sealed class QuoteFormalDocumentTemplate : IQuoteDocumentCompositionRenderer
{
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.Quote, DocumentStyle.Formal),
        "Quote / Formal",
        1,
        true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(QuoteRenderModel model, QuoteLayoutTemplate template)
    {
        // Quotes follow the same two steps, taking their spec from QuoteCompactDocumentTemplate.
        return FormalDocumentRenderingPrimitives.RenderHtml(QuoteCompactDocumentTemplate.BuildSpec(model, template));
    }

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(QuoteRenderModel model, QuoteLayoutTemplate template)
    {
        return FormalDocumentRenderingPrimitives.RenderPdfPages(QuoteCompactDocumentTemplate.BuildSpec(model, template));
    }
}

internal sealed class CreditNoteFormalDocumentTemplate : ICreditNoteDocumentCompositionRenderer
{
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.CreditNote, DocumentStyle.Formal),
        "Credit Note / Formal",
        1,
        true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
    {
        // Credit notes take their spec from CreditNoteCompactDocumentTemplate before the formal
        // primitive renders it.
        return FormalDocumentRenderingPrimitives.RenderHtml(CreditNoteCompactDocumentTemplate.BuildSpec(model, template));
    }

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
    {
        return FormalDocumentRenderingPrimitives.RenderPdfPages(CreditNoteCompactDocumentTemplate.BuildSpec(model, template));
    }
}

internal sealed class PurchaseRequestFormalDocumentTemplate : IPurchaseRequestDocumentCompositionRenderer
{
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.PurchaseRequest, DocumentStyle.Formal),
        "Purchase Request / Formal",
        1,
        true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template)
    {
        // Purchase requests reuse PurchaseRequestCompactDocumentTemplate for content and change
        // only the final rendering.
        return FormalDocumentRenderingPrimitives.RenderHtml(PurchaseRequestCompactDocumentTemplate.BuildSpec(model, template));
    }

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template)
    {
        return FormalDocumentRenderingPrimitives.RenderPdfPages(PurchaseRequestCompactDocumentTemplate.BuildSpec(model, template));
    }
}

internal sealed class PurchaseOrderFormalDocumentTemplate : IPurchaseOrderDocumentCompositionRenderer
{
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.PurchaseOrder, DocumentStyle.Formal),
        "Purchase Order / Formal",
        1,
        true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(PurchaseOrderRenderModel model, PurchaseOrderLayoutTemplate template)
    {
        return FormalDocumentRenderingPrimitives.RenderHtml(PurchaseOrderCompactDocumentTemplate.BuildSpec(model, template));
    }

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(PurchaseOrderRenderModel model, PurchaseOrderLayoutTemplate template)
    {
        // Purchase orders reuse PurchaseOrderCompactDocumentTemplate.BuildSpec, so the HTML and
        // PDF outputs are built from the same spec.
        return FormalDocumentRenderingPrimitives.RenderPdfPages(PurchaseOrderCompactDocumentTemplate.BuildSpec(model, template));
    }
}
