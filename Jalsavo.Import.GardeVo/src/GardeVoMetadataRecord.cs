/*
 * Holds one backup's descriptive fields about its company, organisation, run timing and requester,
 * and every field is nullable.
 */
using System;

namespace Jalsavo.Import.GardeVo;

public sealed record GardeVoMetadataRecord(
    int? CompanyId,
    string? CompanyName,
    int? OrganisationId,
    string? OrganisationName,
    string? ShortCode,
    Guid? XeroTenantId,
    int? BackupLibraryId,
    string? BackupType,
    DateTime? BackupStartedUtc,
    DateTime? BackupCompletedUtc,
    DateTime? GeneratedTimestampUtc,
    string? RequestedBy
);
