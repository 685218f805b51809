/*
 * Immutable records for a tracking category and its options, with each category holding its own
 * option list.
 */
namespace Jalsavo.Import.GardeVo;

public sealed record GardeVoTrackingCategoryRecord(
    int? GardeVoId,
    Guid? XeroId,
    string Name,
    string? Status,
    IReadOnlyList<GardeVoTrackingOptionRecord> Options,
    string SourceKey,
    string RawXml);

public sealed record GardeVoTrackingOptionRecord(
    Guid? XeroId,
    string Name,
    string? Status);
