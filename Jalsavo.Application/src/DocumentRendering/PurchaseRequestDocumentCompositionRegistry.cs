/*
 * Maps each purchase request template id to one renderer instance, built once when the type is
 * initialized. ToDictionary throws if two renderers report the same TemplateId.
 */
using Jalsavo.Domain;

namespace Jalsavo.Application.DocumentRendering;

internal static class PurchaseRequestDocumentCompositionRegistry
{
    private static readonly IReadOnlyDictionary<DocumentTemplateId, IPurchaseRequestDocumentCompositionRenderer> Renderers = new IPurchaseRequestDocumentCompositionRenderer[]
    {
        new PurchaseRequestClassicDocumentTemplate(),
        new PurchaseRequestModernDocumentTemplate(),
        new PurchaseRequestCompactDocumentTemplate(),
        new PurchaseRequestFormalDocumentTemplate(),
        new PurchaseRequestFriendlyDocumentTemplate(),
        new PurchaseRequestLedgerDocumentTemplate(),
        new PurchaseRequestMinimalDocumentTemplate()
    }.ToDictionary(renderer => renderer.TemplateId);

    /// <summary>
    /// Looks up the template's id and falls back to the Classic renderer when no entry matches. For
    /// example, an unregistered id yields Classic output rather than an error.
    /// </summary>
    public static IPurchaseRequestDocumentCompositionRenderer Resolve(PurchaseRequestLayoutTemplate template) =>
        Renderers.TryGetValue(template.DocumentTemplateId, out var renderer)
            ? renderer
            : Renderers[new DocumentTemplateId(DocumentType.PurchaseRequest, DocumentStyle.Classic)];
}
