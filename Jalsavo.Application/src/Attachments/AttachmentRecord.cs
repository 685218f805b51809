/*
 * Metadata for one stored attachment: its owner and linked entity, file details, SHA-256 hex, disk
 * path, sync status and optional remote id.
 */
namespace Jalsavo.Application.Attachments;

public sealed record AttachmentRecord(
    Guid AttachmentId,
    Guid OrganisationId,
    string EntityType,
    Guid EntityId,
    string FileName,
    string ContentType,
    long SizeBytes,
    string Sha256,
    string StoragePath,
    string SyncStatus,
    string? RemoteAttachmentId,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);
