/*
 * Immutable contact data; only RawXml and the IsSupplier and IsCustomer flags are non-nullable.
 */
namespace Jalsavo.Import.GardeVo;

public sealed record GardeVoContactRecord(
    int? GardeVoId,
    Guid? XeroId,
    string? Name,
    string? Status,
    bool IsSupplier,
    bool IsCustomer,
    string? DefaultCurrency,
    string? SourceKey,
    string RawXml);
