/*
 * Immutable line-item record with value equality; every field is nullable, so missing values stay
 * null instead of zero.
 */
namespace Jalsavo.Import.GardeVo;

public sealed record GardeVoLineItemRecord(
    int? GardeVoId,
    string? Description,
    string? AccountCode,
    string? ItemCode,
    decimal? Quantity,
    decimal? UnitAmount,
    decimal? LineAmount,
    decimal? TaxAmount,
    string? TaxType,
    string? TrackingOption1Name);
