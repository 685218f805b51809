/*
 * Carries everything a quote renderer needs as one immutable record: the header fields, both
 * parties, line items and totals, and the optional text blocks for notes, acceptance, payment,
 * bank details, footer and watermark.
 */
namespace Jalsavo.Application.DocumentRendering;

public sealed record QuoteRenderModel(
    string QuoteNumber,
    DateOnly QuoteDate,
    DateOnly ValidUntil,
    string? Reference,
    string? Terms,
    string? PreparedBy,
    string Status,
    string? CurrencyCode,
    RenderParty Company,
    RenderParty Customer,
    string? AttentionTo,
    string? CustomerEmail,
    string? ProjectTitle,
    string? ProjectDescription,
    IReadOnlyList<QuoteRenderLine> Lines,
    QuoteRenderTotals Totals,
    string? Notes,
    string? AcceptanceInstructions,
    string? SignatureNameLine,
    string? SignatureDateLine,
    string? PaymentTerms,
    string? DepositTerms,
    QuoteBankDetails? BankDetails,
    string? FooterText,
    string? Watermark);
