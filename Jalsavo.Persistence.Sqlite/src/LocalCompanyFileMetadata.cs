using System;
using Jalsavo.Domain.Security;
using Jalsavo.Domain.Integration;

namespace Jalsavo.Persistence.Sqlite;

/// <summary>
/// The source fields and the logo path come last with Unknown or null defaults, so a header can be
/// built without any import details.
/// </summary>
public sealed record LocalCompanyFileHeader(
    Guid CompanyGuid,
    string CompanySlug,
    string CompanyName,
    string DatabasePath,
    string CountryRegion,
    string BaseCurrency,
    int FinancialYearStartMonth,
    string TaxModeRegion,
    JalsavoOperatingMode OperatingMode,
    Guid LocalOwnerUserId,
    string LocalOwnerDisplayName,
    string LocalOwnerEmail,
    JalsavoUserRole LocalOwnerRole,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    DateTime? LastOpenedAtUtc,
    JalsavoSourceDialect SourceDialect = JalsavoSourceDialect.Unknown,
    JalsavoSourceEnvironment SourceEnvironment = JalsavoSourceEnvironment.Unknown,
    string? SourceInstanceId = null,
    string? SourceApiBaseUrl = null,
    string? CompanyLogoPath = null);

/// <summary>
/// Header and Message are nullable regardless of IsValid, so callers must null-check both.
/// </summary>
public sealed record LocalCompanyFileValidationResult(
    bool IsValid,
    LocalCompanyFileHeader? Header,
    string? Message,
    LocalCompanyFileValidationFailureKind FailureKind);
