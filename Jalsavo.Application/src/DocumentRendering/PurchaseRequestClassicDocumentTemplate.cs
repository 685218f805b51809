/*
 * Classic-style purchase request template that adds no layout of its own: both render methods pass
 * the model and template straight to the classic builders in PurchaseRequestDocumentRenderer. Its
 * Classic id is the one the registry falls back to.
 */
using Jalsavo.Domain;

namespace Jalsavo.Application.DocumentRendering;

internal sealed class PurchaseRequestClassicDocumentTemplate : IPurchaseRequestDocumentCompositionRenderer
{
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.PurchaseRequest, DocumentStyle.Classic),
        "Purchase Request / Classic",
        1,
        IsImplemented: true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template) =>
        PurchaseRequestDocumentRenderer.BuildClassicHtml(model, template);

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template) =>
        PurchaseRequestDocumentRenderer.BuildClassicPdfPages(model, template);
}
