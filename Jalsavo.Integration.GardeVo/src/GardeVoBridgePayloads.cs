namespace Jalsavo.Integration.GardeVo;

/// <summary>
/// Input for an organisation's first export; AccessToken authenticates calls to ApiBaseUri.
/// SourceDialect defaults to "xero-blue" and SourceOrganisationRef may be null when callers omit
/// them. AcceptedCursor is the cursor of a file that already holds accepted evidence.
/// </summary>
public sealed record GardeVoBridgeAuthenticatedInitialExportRequest(
    Uri ApiBaseUri,
    string AccessToken,
    Guid LocalOrganisationId,
    int GardeVoOrganisationId,
    string LocalDatabaseFingerprint,
    string DownloadDirectory,
    string SourceDialect = "xero-blue",
    string? SourceOrganisationRef = null,
    string? AcceptedCursor = null);

public sealed record GardeVoBridgeInitialExportResult(
    GardeVoBridgeAttachmentIdentity Attachment,
    GardeVoBridgeEvidenceExportJobResponse ExportJob,
    string DownloadedFilePath);

/// <summary>
/// One batch job; DryRun carries through with JobIdempotencyKey and CorrelationId for the whole
/// Operations list.
/// </summary>
public sealed record GardeVoBridgeSyncOperationsRequest(
    Guid AttachmentId,
    string JobIdempotencyKey,
    string CorrelationId,
    bool DryRun,
    IReadOnlyList<GardeVoBridgeSyncOperationRequest> Operations);

/// <summary>
/// Each operation carries its own idempotency key beside PayloadHash of PayloadJson.
/// </summary>
public sealed record GardeVoBridgeSyncOperationRequest(
    string OperationIdempotencyKey,
    string OperationType,
    string SourceLocalId,
    string PayloadHash,
    string PayloadJson);

public sealed record GardeVoPublishingOperationRequest(
    Guid OperationId,
    Guid AttachmentId,
    string SourceOrganisationRef,
    string OperationKind,
    string IdempotencyKey,
    string PayloadHash,
    string PayloadJson,
    string CorrelationId);

/// <summary>
/// The bridge's answer for one publishing operation; Status is the bridge's own status name.
/// </summary>
public sealed record GardeVoPublishingOperationResponse(
    Guid OperationId,
    Guid AttachmentId,
    string SourceOrganisationRef,
    string OperationKind,
    string Status,
    string? RemoteEntityId,
    string? RemoteRevision,
    string? ProviderRequestId,
    string? ErrorCode,
    string? ErrorMessage,
    DateTime UpdatedAtUtc);
