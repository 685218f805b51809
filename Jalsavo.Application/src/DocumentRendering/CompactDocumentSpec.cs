/*
 * Immutable bundle of everything needed to render one compact document, from header identity,
 * company and settings through metadata, context cards, the line table, totals, bottom panels and
 * footer text.
 */
namespace Jalsavo.Application.DocumentRendering;

/// <summary>
/// Watermark is the only member with a default, so callers may omit it.
/// </summary>
internal sealed record CompactDocumentSpec(
    string TemplateId,
    int TemplateVersion,
    string Title,
    string DocumentNumber,
    string CurrencyCode,
    RenderParty Company,
    InvoiceTemplateSettings Settings,
    IReadOnlyList<ModernDocumentField> Metadata,
    string Status,
    IReadOnlyList<ModernDocumentCard> ContextBlocks,
    ModernDocumentTable Table,
    ModernDocumentCard Totals,
    IReadOnlyList<ModernDocumentCard> BottomPanels,
    string Disclaimer,
    string FooterText,
    string Watermark = "");
