/*
 * Purchase request renderer tied to one template id, producing HTML or PDF page content with the
 * page type nested in InvoiceDocumentRenderer.
 */
namespace Jalsavo.Application.DocumentRendering;

internal interface IPurchaseRequestDocumentCompositionRenderer
{
    DocumentTemplateId TemplateId { get; }
    string RenderHtml(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template);
    IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template);
}
