/*
 * Keeps per-organisation bridge state in two in-process dictionaries keyed by local organisation
 * id: a client instance id, and the saved attachment identity. Saving an attachment writes to both
 * maps, so a later client-id lookup returns the attachment's id rather than a new one. Nothing is
 * persisted, so the state lasts only as long as this instance.
 */
using System.Collections.Generic;

namespace Jalsavo.Integration.GardeVo;

public sealed class InMemoryGardeVoBridgeAttachmentStore : IGardeVoBridgeAttachmentStore
{
    private readonly Dictionary<Guid, Guid> _clientInstanceIds = new();
    private readonly Dictionary<Guid, GardeVoBridgeAttachmentIdentity> _attachments = new();

    public Task<Guid> GetOrCreateClientInstanceIdAsync(
        Guid localOrganisationId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The first call for an organisation creates and stores a new Guid, and every later call
        // for that organisation returns that same Guid.
        if (!_clientInstanceIds.TryGetValue(localOrganisationId, out var clientInstanceId))
        {
            clientInstanceId = Guid.NewGuid();
            _clientInstanceIds[localOrganisationId] = clientInstanceId;
        }

        return Task.FromResult(clientInstanceId);
    }

    public Task<GardeVoBridgeAttachmentIdentity?> GetAttachmentAsync(
        Guid localOrganisationId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Yields null when no attachment has been saved for the organisation.
        return Task.FromResult(_attachments.GetValueOrDefault(localOrganisationId));
    }

    public Task SaveAttachmentAsync(
        GardeVoBridgeAttachmentIdentity identity,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        cancellationToken.ThrowIfCancellationRequested();

        // Replaces any generated client instance id so both maps agree for this organisation.
        _clientInstanceIds[identity.LocalOrganisationId] = identity.JalsavoClientInstanceId;
        _attachments[identity.LocalOrganisationId] = identity;
        return Task.CompletedTask;
    }
}
