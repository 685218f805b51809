/*
 * Carries the data a renderer needs to print one purchase request: header fields, company and
 * optional parties, line items, totals, and approval and footer text.
 */
namespace Jalsavo.Application.DocumentRendering;

/// <summary>
/// Nullable strings and parties are optional, while the dates, currency, company, lines and totals
/// must always be supplied.
/// </summary>
public sealed record PurchaseRequestRenderModel(
    string RequestNumber,
    DateOnly RequestDate,
    DateOnly RequiredBy,
    string? Department,
    string? RequestedBy,
    string? Status,
    string? Reference,
    string CurrencyCode,
    RenderParty Company,
    PurchaseRequestParty? Supplier,
    PurchaseRequestParty? DeliveryTo,
    string? SummaryTitle,
    string? SummaryDescription,
    IReadOnlyList<PurchaseRequestRenderLine> Lines,
    PurchaseRequestRenderTotals Totals,
    string? Notes,
    string? ApprovalInstructions,
    string? ApprovedByLine,
    string? PositionLine,
    string? DateLine,
    string? TermsAndConditions,
    string? FooterText,
    string? Watermark);
