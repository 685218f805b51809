/*
 * Purchase order renderer tied to one template id, producing HTML or PDF page content with the
 * page type nested in InvoiceDocumentRenderer.
 */
namespace Jalsavo.Application.DocumentRendering;

internal interface IPurchaseOrderDocumentCompositionRenderer
{
    DocumentTemplateId TemplateId { get; }
    string RenderHtml(PurchaseOrderRenderModel model, PurchaseOrderLayoutTemplate template);
    IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(PurchaseOrderRenderModel model, PurchaseOrderLayoutTemplate template);
}
