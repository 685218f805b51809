/*
 * Classic invoice template: it registers its identity (invoice type, classic style, version 1,
 * implemented) and renders HTML and PDF pages by passing the model and layout straight to
 * InvoiceDocumentRenderer's core builders.
 */
namespace Jalsavo.Application.DocumentRendering;

internal sealed class InvoiceClassicDocumentTemplate : IInvoiceDocumentCompositionRenderer
{
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.Invoice, DocumentStyle.Classic),
        DisplayName: "Invoice / Classic",
        Version: 1,
        IsImplemented: true);

    /// <summary>
    /// Read from the static registration, so the registry key and the registration always agree.
    /// </summary>
    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(InvoiceRenderModel model, InvoiceLayoutTemplate template)
        => InvoiceDocumentRenderer.BuildHtmlCore(model, template);

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(InvoiceRenderModel model, InvoiceLayoutTemplate template)
        => InvoiceDocumentRenderer.BuildPdfPagesCore(model, template);
}
