/*
 * Marks a published provider operation as confirmed once the remote record it produced appears in
 * accepted evidence. Confirm reads the operation, its remote mapping and the evidence through the
 * store and lookup it is given, then writes one acceptance back to the store. If the mapping or
 * the evidence is missing, it returns unconfirmed and writes nothing. On an operation that is
 * already confirmed, it returns the stored confirmation.
 */
using System.Text.Json;

namespace Jalsavo.Application.Sync;

public sealed record ProviderPublishingConfirmationResult(
    bool IsConfirmed,
    ProviderConfirmationRecord? Confirmation);

/// <summary>
/// Confirms a published operation once its remote record appears in accepted provider evidence.
/// </summary>
public sealed class ProviderPublishingConfirmationService
{
    public ProviderPublishingConfirmationResult Confirm(
        IProviderPublishingStore store,
        IAcceptedProviderEvidenceLookup evidenceLookup,
        Guid operationId,
        DateTime nowUtc)
    {
        // A missing operation throws. The other gaps below return unconfirmed instead.
        var operation = store.GetProviderOperation(operationId)
            ?? throw new InvalidOperationException($"Provider operation {operationId:D} was not found.");
        if (operation.Status == ProviderOutboundOperationStatuses.Confirmed)
            return new(true, store.GetProviderConfirmation(operationId));
        // Only operations that were executed and await confirmation, or whose outcome is unknown,
        // are checked. Any other status returns unconfirmed.
        if (operation.Status is not (ProviderOutboundOperationStatuses.ExecutedAwaitingConfirmation or ProviderOutboundOperationStatuses.UnknownOutcome))
            return new(false, null);

        var mapping = store.GetProviderRemoteMapping(operation.OrganisationId, operation.BindingId, operation.EntityType, operation.LocalEntityId);
        // Evidence is looked up by the remote organisation id and the remote entity id, so if
        // either is null there is nothing to match yet.
        if (mapping?.RemoteOrganisationId is not { } remoteOrganisationId || mapping.RemoteEntityId is not { } remoteEntityId)
            return new(false, null);

        var evidence = evidenceLookup.FindAcceptedProviderEvidence(mapping.RemoteSystem, remoteOrganisationId, operation.EntityType, remoteEntityId);
        if (evidence is null)
            return new(false, null);

        var confirmation = new ProviderConfirmationRecord(
            store.GetProviderConfirmation(operationId)?.ConfirmationId ?? Guid.NewGuid(),
            operationId,
            evidence.EvidenceImportId,
            evidence.EvidenceFrontier,
            ProviderOutboundOperationStatuses.Confirmed,
            JsonSerializer.Serialize(new { evidence.Provider, evidence.RemoteOrganisationId, evidence.EntityType, evidence.RemoteEntityId, evidence.RemoteRevision }),
            nowUtc,
            nowUtc);
        store.AcceptProviderConfirmation(new ProviderConfirmationAcceptance(
            operationId,
            operation.OrganisationId,
            operation.BindingId,
            operation.EntityType,
            operation.LocalEntityId,
            evidence.RemoteRevision ?? mapping.RemoteRevision ?? string.Empty,
            confirmation,
            nowUtc));
        return new(true, confirmation);
    }
}
