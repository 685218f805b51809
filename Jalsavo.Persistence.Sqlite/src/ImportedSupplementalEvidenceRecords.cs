/*
 * Immutable positional records hold imported history entries and attachment metadata, each with
 * its own Guid, a snapshot Guid, stream key, entity type and source object id.
 */
namespace Jalsavo.Persistence.Sqlite;

public sealed record SupplementalHistoryRecord(
    Guid SupplementalHistoryId,
    Guid DatapackSnapshotId,
    string StreamKey,
    string EntityType,
    string SourceObjectId,
    string SourceHistoryId,
    string? Reference,
    string? Author,
    DateTime? EventDateUtc,
    DateTime? CapturedAtUtc,
    string? PayloadJson);

/// <summary>
/// Here the source id is nullable, unlike the history record's.
/// </summary>
public sealed record SupplementalAttachmentRecord(
    Guid SupplementalAttachmentId,
    Guid DatapackSnapshotId,
    string StreamKey,
    string EntityType,
    string SourceObjectId,
    string? SourceAttachmentId,
    string? FileName,
    string? MimeType,
    long? ContentLength,
    string? SourceUrl,
    string? BlobStoragePath,
    string? CaptureStatus,
    DateTime? CapturedAtUtc,
    string? PayloadJson);
