using System;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Persistence.Sqlite;

public sealed record StreamOutcomeRecord(
    Guid StreamOutcomeId,
    Guid DatapackSnapshotId,
    int? ExternalOutcomeId,
    int? XeroOrganisationId,
    int? BackupLibraryId,
    string? StreamKey,
    string? EntityType,
    string? SourceObjectId,
    string? Status,
    string? ReasonCode,
    string? Reason,
    int? RecordCount,
    DateTime? SourceUpdatedAtUtc,
    DateTime? CapturedAtUtc,
    string? PayloadJson);

public sealed record FieldCoverageRecord(
    Guid FieldCoverageId,
    Guid DatapackSnapshotId,
    string? StreamKey,
    string? EntityType,
    string? FieldPath,
    bool IsPersisted,
    string? StorageLocation,
    string? Reason,
    string? Impact,
    DateTime? CapturedAtUtc,
    string? PayloadJson);
