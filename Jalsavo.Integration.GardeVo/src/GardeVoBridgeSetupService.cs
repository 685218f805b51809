/*
 * Attaches a local organisation to a GardeVo organisation in one round trip. It fetches the stored
 * client instance ID, asks the bridge to create or return the attachment under that ID, refuses a
 * reply bound to another ID, and saves the identity built from the reply. Nothing is saved when
 * that check fails.
 */
namespace Jalsavo.Integration.GardeVo;

/// <summary>
/// Attaches a local organisation to a GardeVo organisation and keeps the attachment identity.
/// </summary>
public sealed class GardeVoBridgeSetupService(IGardeVoBridgeClient client, IGardeVoBridgeAttachmentStore attachmentStore)
{
    public async Task<GardeVoBridgeAttachmentIdentity> AttachAsync(
        GardeVoBridgeAuthenticatedInitialExportRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Guid.Empty is rejected up front because both the client instance ID lookup and the saved
        // attachment are keyed on this value.
        if (request.LocalOrganisationId == Guid.Empty)
            throw new ArgumentException("A local Jalsavo organisation ID is required.", nameof(request));

        // The same client instance ID is sent on every attempt, so the bridge returns the existing
        // attachment instead of creating another.
        var clientInstanceId = await attachmentStore.GetOrCreateClientInstanceIdAsync(request.LocalOrganisationId, cancellationToken);
        // The fingerprint and source organisation reference are forwarded as the caller gave them,
        // with no check here.
        var response = await client.CreateOrGetAttachmentAsync(
            new GardeVoBridgeAttachmentRequest(request.GardeVoOrganisationId, clientInstanceId, request.LocalDatabaseFingerprint, request.SourceOrganisationRef),
            request.AccessToken,
            cancellationToken);
        // A different ID means the bridge returned an attachment created by another installation;
        // throwing here keeps it out of this store.
        if (response.JalsavoClientInstanceId != clientInstanceId)
            throw new InvalidOperationException($"GardeVo organisation {response.GardeVoOrganisationId} is already attached to another Jalsavo installation.");

        // Apart from the local organisation ID and client instance ID, every field comes from the
        // bridge's reply, not from the request.
        var identity = new GardeVoBridgeAttachmentIdentity(
            request.LocalOrganisationId,
            clientInstanceId,
            response.AttachmentId,
            response.GardeVoOrganisationId,
            response.XeroTenantId,
            response.OrganisationName,
            response.LocalDatabaseFingerprintHash,
            response.Status,
            response.InitialExportJobId,
            response.CreatedUtc,
            response.UpdatedUtc,
            response.SourceDialect,
            response.SourceOrganisationRef);
        await attachmentStore.SaveAttachmentAsync(identity, cancellationToken);
        return identity;
    }
}
