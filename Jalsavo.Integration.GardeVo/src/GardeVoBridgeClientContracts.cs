namespace Jalsavo.Integration.GardeVo;

/// <summary>
/// The GardeVo bridge calls Jalsavo makes to attach a company and pull its evidence exports.
/// </summary>
public interface IGardeVoBridgeClient
{
    Task<IReadOnlyList<GardeVoBridgeOrganisationSummary>> ListOrganisationsAsync(string accessToken, CancellationToken cancellationToken);
    Task<GardeVoBridgeAttachmentResponse> CreateOrGetAttachmentAsync(GardeVoBridgeAttachmentRequest request, CancellationToken cancellationToken);
    Task<GardeVoBridgeAttachmentResponse> CreateOrGetAttachmentAsync(GardeVoBridgeAttachmentRequest request, string accessToken, CancellationToken cancellationToken);
    Task<GardeVoBridgeAttachmentResponse> DisconnectAttachmentAsync(Guid attachmentId, string accessToken, CancellationToken cancellationToken);
    Task<GardeVoBridgeEvidenceExportJobResponse> CreateEvidenceExportAsync(GardeVoBridgeEvidenceExportRequest request, string idempotencyKey, string accessToken, CancellationToken cancellationToken);
    Task<GardeVoBridgeEvidenceExportStatusResponse> GetEvidenceExportAsync(Guid jobId, string accessToken, CancellationToken cancellationToken);
    Task DownloadEvidenceExportAsync(Guid jobId, string destinationPath, string accessToken, CancellationToken cancellationToken);
}

public interface IGardeVoPublishingClient
{
    Task<GardeVoPublishingOperationResponse> CreatePublishingOperationAsync(GardeVoPublishingOperationRequest request, string accessToken, CancellationToken cancellationToken);
    Task<GardeVoPublishingOperationResponse> GetPublishingOperationAsync(Guid operationId, string accessToken, CancellationToken cancellationToken);
}

/// <summary>
/// Keeps, per local organisation, this installation's client instance ID and its GardeVo
/// attachment; no credentials.
/// </summary>
public interface IGardeVoBridgeAttachmentStore
{
    Task<Guid> GetOrCreateClientInstanceIdAsync(Guid localOrganisationId, CancellationToken cancellationToken);
    Task<GardeVoBridgeAttachmentIdentity?> GetAttachmentAsync(Guid localOrganisationId, CancellationToken cancellationToken);
    Task SaveAttachmentAsync(GardeVoBridgeAttachmentIdentity identity, CancellationToken cancellationToken);
}

/// <summary>
/// One organisation the signed-in user may attach. SourceOrganisationRef and SourceIsConnected
/// are set by bridges that name the organisation in their own terms (a QBO realm).
/// </summary>
public sealed record GardeVoBridgeOrganisationSummary(
    int GardeVoOrganisationId,
    int XeroOrganisationId,
    string OrganisationName,
    Guid? XeroTenantId,
    bool IsConnected,
    string BaseCurrency,
    string CountryCode,
    string SourceDialect = "xero-blue",
    string? SourceOrganisationRef = null,
    bool? SourceIsConnected = null)
{
    public string? EffectiveSourceOrganisationRef => SourceOrganisationRef ?? XeroTenantId?.ToString("D");

    public bool EffectiveIsConnected => SourceIsConnected ?? IsConnected;
}
