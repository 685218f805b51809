/*
 * Immutable records that carry purchase order lines and totals into rendering.
 */
namespace Jalsavo.Application.DocumentRendering;

/// <summary>
/// TaxPercent may be null; AccountCode and ProjectCode default to null when omitted.
/// </summary>
public sealed record PurchaseOrderRenderLine(
    string Description,
    decimal Quantity,
    string UnitLabel,
    decimal UnitPriceExTax,
    string TaxRateName,
    decimal? TaxPercent,
    decimal LineAmountExTax,
    string? AccountCode = null,
    string? ProjectCode = null);

public sealed record PurchaseOrderRenderTotals(
    decimal SubtotalExTax,
    decimal TaxTotal,
    decimal OrderTotalIncTax);
