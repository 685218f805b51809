/*
 * Immutable record of one sync run. On success the orchestrator returns a copy with the end
 * cursor, both ids, Completed status and completion time filled in.
 */
#nullable enable

namespace Jalsavo.Application.Sync;

public sealed record GardeVoEvidenceSyncRun(
    Guid RunId,
    Guid LocalOrganisationId,
    Guid AttachmentId,
    string Mode,
    string? StartCursor,
    string? CandidateEndCursor,
    Guid? ExportJobId,
    Guid? DatapackImportId,
    GardeVoEvidenceSyncRunStatus Status,
    string? ErrorCode,
    string? ErrorMessage,
    DateTime StartedAtUtc,
    DateTime? CompletedAtUtc);
