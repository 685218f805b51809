/*
 * Maps a purchase order layout template to one of six renderer instances that are shared across
 * calls and keyed by template id.
 */
namespace Jalsavo.Application.DocumentRendering;

internal static class PurchaseOrderDocumentCompositionRegistry
{
    /// <summary>
    /// Built once with the class; ToDictionary throws if two renderers report the same TemplateId,
    /// so each id must be unique.
    /// </summary>
    private static readonly IReadOnlyDictionary<DocumentTemplateId, IPurchaseOrderDocumentCompositionRenderer> Renderers =
        new IPurchaseOrderDocumentCompositionRenderer[]
        {
            new PurchaseOrderModernDocumentTemplate(),
            new PurchaseOrderCompactDocumentTemplate(),
            new PurchaseOrderFormalDocumentTemplate(),
            new PurchaseOrderFriendlyDocumentTemplate(),
            new PurchaseOrderLedgerDocumentTemplate(),
            new PurchaseOrderMinimalDocumentTemplate(),
        }
        .ToDictionary(renderer => renderer.TemplateId);

    public static IPurchaseOrderDocumentCompositionRenderer Resolve(PurchaseOrderLayoutTemplate template)
    {
        // An unregistered id falls back to the PurchaseOrder/Modern key, and this indexer throws
        // if that key is absent too.
        return Renderers.TryGetValue(template.DocumentTemplateId, out var renderer)
            ? renderer
            : Renderers[new DocumentTemplateId(DocumentType.PurchaseOrder, DocumentStyle.Modern)];
    }
}
