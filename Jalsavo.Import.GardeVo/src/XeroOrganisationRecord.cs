/*
 * Immutable organisation data; IsDemoCompany is a nullable bool, so an unknown flag stays apart
 * from false, and RawXml is non-nullable.
 */
namespace Jalsavo.Import.GardeVo;

public sealed record XeroOrganisationRecord(
    string? ShortCode,
    string? Name,
    Guid? TenantId,
    string? LegalName,
    string? Version,
    string? BaseCurrency,
    string? CountryCode,
    bool? IsDemoCompany,
    string? OrganisationStatus,
    string RawXml);
