/*
 * Invoice renderer tied to one template id; its HTML and PDF page outputs take the same model and
 * layout.
 */
namespace Jalsavo.Application.DocumentRendering;

internal interface IInvoiceDocumentCompositionRenderer
{
    DocumentTemplateId TemplateId { get; }
    string RenderHtml(InvoiceRenderModel model, InvoiceLayoutTemplate template);
    IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(InvoiceRenderModel model, InvoiceLayoutTemplate template);
}
