/*
 * Two positional records with value equality hold row data for an evidence attestation and a
 * datapack snapshot, linked through a datapack import id.
 */
namespace Jalsavo.Persistence.Sqlite;

/// <summary>
/// DatapackImportId may be null here, unlike on snapshots.
/// </summary>
public sealed record EvidenceLandingAttestationRecord(
    Guid AttestationId,
    Guid? DatapackImportId,
    string SourceKind,
    string Status,
    DateTime VerifiedAtUtc,
    int SnapshotCount,
    int SourceRecordCount,
    string? FailureCode,
    string? DetailJson);

/// <summary>
/// Backup times and both hashes are optional.
/// </summary>
public sealed record DatapackSnapshotRecord(
    Guid DatapackSnapshotId,
    Guid DatapackImportId,
    int BackupLibraryId,
    DateTime? BackupStartedUtc,
    DateTime? BackupCompletedUtc,
    DateTime CapturedAtUtc,
    string BackupType,
    string MetadataJson,
    string? XmlContentHash,
    string? XmlPackageHash);
