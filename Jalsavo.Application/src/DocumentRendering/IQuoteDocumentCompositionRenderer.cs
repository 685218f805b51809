/*
 * Quote renderer tied to one template id; it shares the PDF page type with the invoice renderer.
 */
namespace Jalsavo.Application.DocumentRendering;

internal interface IQuoteDocumentCompositionRenderer
{
    DocumentTemplateId TemplateId { get; }
    string RenderHtml(QuoteRenderModel model, QuoteLayoutTemplate template);
    IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(QuoteRenderModel model, QuoteLayoutTemplate template);
}
