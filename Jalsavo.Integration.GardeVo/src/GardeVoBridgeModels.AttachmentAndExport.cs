/*
 * Defines the data passed around for a bridge attachment and its evidence exports; each export
 * request names its attachment through AttachmentId, matching the identity record's AttachmentId.
 */
using System;

namespace Jalsavo.Integration.GardeVo;

public enum GardeVoBridgeAttachmentStatus
{
    /// <summary>
    /// As the first member, PendingRegistration is the default value of this enum, not None.
    /// </summary>
    PendingRegistration,
    AwaitingSnapshot,
    ActiveStreaming,
    SnapshotRequired,
    Rejected,
    Revoked,
    Detached,
    None,
    Active
}

public sealed record GardeVoBridgeAttachmentIdentity(
    Guid LocalOrganisationId,
    Guid JalsavoClientInstanceId,
    Guid AttachmentId,
    int GardeVoOrganisationId,
    Guid XeroTenantId,
    string OrganisationName,
    string LocalDatabaseFingerprintHash,
    GardeVoBridgeAttachmentStatus Status,
    Guid? InitialExportJobId,
    DateTimeOffset AttachedUtc,
    DateTimeOffset UpdatedUtc,
    string SourceDialect = "xero-blue",
    string? SourceOrganisationRef = null);

public enum GardeVoBridgeEvidenceExportMode
{
    /// <summary>
    /// FullSnapshot, not None, is what an unset or default mode holds.
    /// </summary>
    FullSnapshot,
    Page,
    DeltaSince,
    ResendAsAt,
    None,
    FullLatest,
    FullCurrent,
    FullAsAt
}

public sealed record GardeVoBridgeEvidenceExportRequest(
    Guid AttachmentId,
    GardeVoBridgeEvidenceExportMode Mode,
    string? Cursor,
    DateTimeOffset? AsAtUtc,
    bool IncludeAttachments,
    bool IncludeSupplementalHistory,
    string CorrelationId);
