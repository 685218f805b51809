/*
 * Immutable positional record bundling one ledger document's render inputs: template identity,
 * header fields, party cards, line and summary tables, totals, audit panels and footer text.
 */
namespace Jalsavo.Application.DocumentRendering;

/// <summary>
/// Watermark is the only optional parameter, so callers may omit it.
/// </summary>
internal sealed record LedgerDocumentSpec(
    string TemplateId,
    int TemplateVersion,
    string Title,
    string DocumentNumber,
    string CurrencyCode,
    RenderParty Company,
    InvoiceTemplateSettings Settings,
    IReadOnlyList<ModernDocumentField> Metadata,
    string Status,
    IReadOnlyList<ModernDocumentCard> Parties,
    ModernDocumentTable Lines,
    ModernDocumentTable LedgerSummary,
    ModernDocumentCard Totals,
    IReadOnlyList<ModernDocumentCard> AuditPanels,
    string Disclaimer,
    string FooterText,
    string Watermark = "");
