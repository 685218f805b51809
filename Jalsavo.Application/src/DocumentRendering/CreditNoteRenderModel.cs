/*
 * Defines immutable records holding the data needed to render a credit note, including its
 * parties, lines, totals and optional refund bank details.
 */
namespace Jalsavo.Application.DocumentRendering;

/// <summary>
/// Most fields are nullable, so a renderer must cope with each being absent, but CreditNoteDate and
/// CreditAmountIncTax are non-nullable value types and always carry a value.
/// </summary>
public sealed record CreditNoteRenderModel(
    string CreditNoteNumber,
    DateOnly CreditNoteDate,
    string? OriginalInvoiceNumber,
    DateOnly? OriginalInvoiceDate,
    string? Reference,
    string? PreparedBy,
    string Status,
    string CurrencyCode,
    RenderParty Company,
    RenderParty Customer,
    string? AttentionTo,
    string? CustomerEmail,
    string? ReasonTitle,
    string? ReasonDescription,
    string? AdjustmentReason,
    IReadOnlyList<CreditNoteRenderLine> Lines,
    CreditNoteRenderTotals Totals,
    string? Notes,
    string? AppliedToInvoiceNumber,
    DateOnly? AppliedToInvoiceDate,
    decimal? OriginalInvoiceAmount,
    decimal CreditAmountIncTax,
    decimal? RemainingBalance,
    string? RefundInstructions,
    CreditNoteBankDetails? BankDetails,
    string? AllocationStatus,
    string? FooterText,
    string? Watermark);

/// <summary>
/// Every field is nullable, so any combination of bank details may be missing.
/// </summary>
public sealed record CreditNoteBankDetails(
    string? Bank,
    string? Bsb,
    string? Account,
    string? AccountName);
