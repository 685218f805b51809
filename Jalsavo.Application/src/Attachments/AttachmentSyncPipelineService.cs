/*
 * Records describing an attachment sync run and each of its per-entity steps, including their
 * status and bytes transferred.
 */
using System.Runtime.CompilerServices;

namespace Jalsavo.Application.Attachments;

public sealed record AttachmentSyncRunRecord(
    Guid RunId,
    string Direction,
    string Status,
    DateTime StartedAtUtc,
    DateTime CompletedAtUtc,
    string CurrentEntityType,
    IReadOnlyList<AttachmentSyncStepRecord> Steps);

public sealed record AttachmentSyncStepRecord(
    string EntityType,
    Guid EntityId,
    string RemoteAttachmentId,
    string Status,
    long BytesTransferred);
