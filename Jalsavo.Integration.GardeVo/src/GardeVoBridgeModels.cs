/*
 * Immutable records for attaching a client instance to an organisation: the request carries an
 * optional organisation id and a local database fingerprint, and the response adds ids, a
 * fingerprint hash, status and timestamps.
 */
namespace Jalsavo.Integration.GardeVo;

/// <summary>
/// Positional record, so equality compares every property value; SourceOrganisationRef defaults to
/// null when omitted.
/// </summary>
public sealed record GardeVoBridgeAttachmentRequest(
    int? GardeVoOrganisationId,
    Guid JalsavoClientInstanceId,
    string LocalDatabaseFingerprint,
    string? SourceOrganisationRef = null)
{
    /// <summary>
    /// Alias of GardeVoOrganisationId, returning the same value; null when no organisation id was
    /// supplied.
    /// </summary>
    public int? XeroOrganisationId => GardeVoOrganisationId;
}

/// <summary>
/// LastSeenUtc, RevokedUtc and InitialExportJobId may be null, and SourceDialect is "xero-blue"
/// unless given.
/// </summary>
public sealed record GardeVoBridgeAttachmentResponse(
    Guid AttachmentId,
    int GardeVoOrganisationId,
    int XeroOrganisationId,
    Guid XeroTenantId,
    string OrganisationName,
    Guid JalsavoClientInstanceId,
    string LocalDatabaseFingerprintHash,
    GardeVoBridgeAttachmentStatus Status,
    Guid? InitialExportJobId,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    DateTimeOffset? LastSeenUtc,
    DateTimeOffset? RevokedUtc,
    string SourceDialect = "xero-blue",
    string? SourceOrganisationRef = null);
