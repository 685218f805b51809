/*
 * Immutable records that carry purchase request data into rendering: parties, lines with ex-tax
 * amounts and optional tax and coding, and totals. Optional strings default to null.
 */
namespace Jalsavo.Application.DocumentRendering;

public sealed record PurchaseRequestParty(
    string Name,
    IReadOnlyList<string> AddressLines,
    string? Phone = null,
    string? Email = null,
    string? AttentionTo = null);

public sealed record PurchaseRequestRenderLine(
    string Description,
    decimal Quantity,
    string UnitLabel,
    decimal UnitPriceExTax,
    string? TaxRateName,
    decimal? TaxPercent,
    decimal LineAmountExTax,
    string? AccountCode = null,
    string? ProjectCode = null);

public sealed record PurchaseRequestRenderTotals(
    decimal SubtotalExTax,
    decimal TaxTotal,
    decimal EstimatedTotalIncTax);
