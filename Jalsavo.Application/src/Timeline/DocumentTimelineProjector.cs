/*
 * Holds two immutable records: a timeline event with evidence-layer, provenance and completeness
 * details plus a derived sort time, and a snapshot captured from a source system.
 */
using System.Collections.Immutable;

namespace Jalsavo.Application.Timeline;

public sealed record DocumentTimelineEvent(
    string EventId,
    DateTime? OccurredAtUtc,
    DateTime? CapturedAtUtc,
    string Category,
    string Description,
    DocumentTimelineEvidenceLayer EvidenceLayer,
    string? Actor = null,
    string? Origin = null,
    string? SourceSnapshotReference = null,
    string? SourceImportReference = null,
    string? EvidenceFrontier = null,
    int? LocalRevision = null,
    string? ProviderOperationReference = null,
    string? ProviderMappingReference = null,
    DocumentTimelineCompletenessState CompletenessState = DocumentTimelineCompletenessState.Complete)
{
    /// <summary>
    /// Uses the occurrence time, else the capture time, else DateTime.MinValue, so an event with
    /// neither time sorts before every dated event in an ascending order.
    /// </summary>
    public DateTime OrderingTimeUtc =>
        OccurredAtUtc ?? CapturedAtUtc ?? DateTime.MinValue;
}

/// <summary>
/// The capture time is required, but the source's own update time and the linked ids may be null.
/// </summary>
public sealed record DocumentTimelineSourceSnapshotFact(
    Guid SnapshotId,
    string SourceSystem,
    string SourceRecordId,
    DateTime? SourceUpdatedAtUtc,
    DateTime CapturedAtUtc,
    Guid? ImportBatchId,
    Guid? DatapackSnapshotId = null,
    Guid? WebhookEventId = null,
    Guid? EvidenceRunId = null);
