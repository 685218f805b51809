/*
 * Credit note renderer tied to one template id, producing HTML or PDF pages from the same model
 * and layout, using the invoice renderer's page type.
 */
namespace Jalsavo.Application.DocumentRendering;

internal interface ICreditNoteDocumentCompositionRenderer
{
    DocumentTemplateId TemplateId { get; }
    string RenderHtml(CreditNoteRenderModel model, CreditNoteLayoutTemplate template);
    IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(CreditNoteRenderModel model, CreditNoteLayoutTemplate template);
}
