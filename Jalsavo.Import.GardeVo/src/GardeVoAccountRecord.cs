/*
 * Immutable account data where every field is nullable except RawXml, so an absent value stays
 * null.
 */
namespace Jalsavo.Import.GardeVo;

public sealed record GardeVoAccountRecord(
    int? GardeVoId,
    Guid? XeroId,
    string? Code,
    string? Name,
    string? Status,
    string? Type,
    string? TaxType,
    string? Class,
    string? CurrencyCode,
    string? ReportingCode,
    string? SourceKey,
    string RawXml);
