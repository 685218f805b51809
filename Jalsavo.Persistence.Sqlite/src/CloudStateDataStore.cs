/*
 * Declares immutable positional records for entity snapshots, evidence runs and per-stream
 * outcomes; outcomes reference a run by RunId, and snapshots may reference one through
 * QboEvidenceRunId.
 */
namespace Jalsavo.Persistence.Sqlite;

/// <summary>
/// QboEvidenceRunId defaults to null, so callers may omit it; a null ValidToObservedUtc leaves the
/// observed interval open.
/// </summary>
public sealed record EntitySnapshotRecord(
    Guid SnapshotId,
    string CompanyId,
    string EntityType,
    string EntityId,
    string SourceSystem,
    string? SourceRecordId,
    DateTime? SourceUpdatedAtUtc,
    DateTime CapturedAtUtc,
    DateTime ValidFromObservedUtc,
    DateTime? ValidToObservedUtc,
    string PayloadHash,
    string PayloadJson,
    Guid? ImportBatchId,
    Guid? DatapackSnapshotId,
    Guid? WebhookEventId,
    Guid? QboEvidenceRunId = null
);

public sealed record QboEvidenceRunRecord(
    Guid RunId,
    int GardeVoCompanyId,
    string RealmId,
    DateTime CompletedAtUtc,
    string CaptureProfile,
    string? PackageSha256,
    string ManifestSha256,
    string ManifestJson
);

/// <summary>
/// Record equality compares all fields by value.
/// </summary>
public sealed record QboStreamOutcomeRecord(
    Guid OutcomeId,
    Guid RunId,
    string StreamName,
    string Status,
    bool IsSelected,
    bool IsSupported,
    bool IsEntitled,
    int RecordsCaptured,
    string? ReasonCode,
    string? PayloadJson
);
