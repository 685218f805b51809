/*
 * Immutable records for a credit note line and its totals as handed to renderers; a line's
 * discount and account code default to null.
 */
namespace Jalsavo.Application.DocumentRendering;

public sealed record CreditNoteRenderLine(
    string Description,
    decimal Quantity,
    decimal UnitPrice,
    string? TaxRateName,
    decimal? TaxPercent,
    decimal LineAmountExTax,
    decimal? Discount = null,
    string? AccountCode = null);

public sealed record CreditNoteRenderTotals(
    decimal SubtotalExTax,
    decimal? DiscountTotal,
    decimal TaxTotal,
    decimal TotalIncTax);
