/*
 * Immutable records hold a modern-style document as plain data: a spec combines company, settings,
 * metadata, status and footer strings with lead cards, a hero card, a table and footer cards.
 */
namespace Jalsavo.Application.DocumentRendering;

/// <summary>
/// Only Title is required; Body, Fields and Emphasis default to null.
/// </summary>
internal sealed record ModernDocumentCard(
    string Title,
    string? Body = null,
    IReadOnlyList<ModernDocumentField>? Fields = null,
    string? Emphasis = null);

internal sealed record ModernDocumentHeroCard(
    string Label,
    string Value,
    IReadOnlyList<ModernDocumentField>? Rows = null);

/// <summary>
/// Nothing here checks that each row has as many cells as Headers.
/// </summary>
internal sealed record ModernDocumentTable(
    IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyList<string>> Rows);

/// <summary>
/// Every member except Watermark must be supplied; record equality compares list members by
/// reference.
/// </summary>
internal sealed record ModernDocumentSpec(
    string TemplateId,
    int TemplateVersion,
    string Title,
    string DocumentNumber,
    string CurrencyCode,
    RenderParty Company,
    InvoiceTemplateSettings Settings,
    IReadOnlyList<ModernDocumentField> Metadata,
    string Status,
    IReadOnlyList<ModernDocumentCard> LeadCards,
    ModernDocumentHeroCard Hero,
    ModernDocumentTable Table,
    ModernDocumentCard Totals,
    IReadOnlyList<ModernDocumentCard> FooterCards,
    string Disclaimer,
    string FooterText,
    string Watermark = "");
