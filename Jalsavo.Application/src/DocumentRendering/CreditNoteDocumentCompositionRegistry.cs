/*
 * Maps each credit note template id to one shared renderer instance and resolves a layout
 * template's id to its renderer, using the classic credit note renderer when the id has no entry.
 */
namespace Jalsavo.Application.DocumentRendering;

internal static class CreditNoteDocumentCompositionRegistry
{
    /// <summary>
    /// Built once when the class is first used; ToDictionary throws if two renderers report the
    /// same TemplateId.
    /// </summary>
    private static readonly IReadOnlyDictionary<DocumentTemplateId, ICreditNoteDocumentCompositionRenderer> Renderers =
        new ICreditNoteDocumentCompositionRenderer[]
        {
            new CreditNoteClassicDocumentTemplate(),
            new CreditNoteModernDocumentTemplate(),
            new CreditNoteCompactDocumentTemplate(),
            new CreditNoteFormalDocumentTemplate(),
            new CreditNoteFriendlyDocumentTemplate(),
            new CreditNoteLedgerDocumentTemplate(),
            new CreditNoteMinimalDocumentTemplate()
        }.ToDictionary(static renderer => renderer.TemplateId);

    public static ICreditNoteDocumentCompositionRenderer Resolve(CreditNoteLayoutTemplate template) =>
        Renderers.TryGetValue(template.DocumentTemplateId, out var renderer)
            ? renderer
            : Renderers[new DocumentTemplateId(DocumentType.CreditNote, DocumentStyle.Classic)];
}
