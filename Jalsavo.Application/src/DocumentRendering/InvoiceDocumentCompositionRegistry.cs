/*
 * Maps a layout template to an invoice composition renderer. A non-invoice id is redirected
 * through the catalog's ReusesRendererOf entry, and any id still without a renderer falls back to
 * the classic invoice.
 */
namespace Jalsavo.Application.DocumentRendering;

internal static class InvoiceDocumentCompositionRegistry
{
    /// <summary>
    /// Keyed by each renderer's TemplateId; ToDictionary throws during type initialization if two
    /// renderers share an id.
    /// </summary>
    private static readonly IReadOnlyDictionary<DocumentTemplateId, IInvoiceDocumentCompositionRenderer> Renderers =
        new IInvoiceDocumentCompositionRenderer[]
        {
            new InvoiceClassicDocumentTemplate(),
            new InvoiceModernDocumentTemplate(),
            new InvoiceCompactDocumentTemplate(),
            new InvoiceFormalDocumentTemplate(),
            new InvoiceFriendlyDocumentTemplate(),
            new InvoiceLedgerDocumentTemplate(),
            new InvoiceMinimalDocumentTemplate()
        }.ToDictionary(renderer => renderer.TemplateId);

    public static IInvoiceDocumentCompositionRenderer Resolve(InvoiceLayoutTemplate template)
    {
        var templateId = template.DocumentTemplateId;
        if (templateId.DocumentType != DocumentType.Invoice)
        {
            var registration = DocumentCompositionCatalog.Find(templateId);
            if (registration.ReusesRendererOf is { } reuses)
            {
                templateId = reuses;
            }
        }

        // For example, an invoice style with no registered renderer gets the classic renderer
        // instead of an exception.
        return Renderers.TryGetValue(templateId, out var renderer) ? renderer : Renderers[DocumentTemplateId.InvoiceClassic];
    }
}
