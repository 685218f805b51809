/*
 * Renders credit notes in the classic style by passing both HTML and PDF output to the classic
 * builders on CreditNoteDocumentRenderer. It is keyed by a static registration whose id pairs the
 * credit note type with the classic style.
 */
namespace Jalsavo.Application.DocumentRendering;

internal sealed class CreditNoteClassicDocumentTemplate : ICreditNoteDocumentCompositionRenderer
{
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.CreditNote, DocumentStyle.Classic),
        "Credit Note / Classic",
        1,
        true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(CreditNoteRenderModel model, CreditNoteLayoutTemplate template) =>
        CreditNoteDocumentRenderer.BuildClassicHtml(model, template);

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(
        CreditNoteRenderModel model,
        CreditNoteLayoutTemplate template) =>
            CreditNoteDocumentRenderer.BuildClassicPdfPages(model, template);
}
