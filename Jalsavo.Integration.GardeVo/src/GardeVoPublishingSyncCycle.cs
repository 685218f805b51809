/*
 * Runs one pass over an organisation's current provider operations in a fixed order: retryable
 * failures are reset to Ready, pending and ready operations are dispatched, unknown outcomes are
 * recovered, accepted evidence is refreshed if anything awaits confirmation, and awaiting
 * operations are checked for confirmation. Each stage reads the operations again from the store,
 * because the stage before it changes their statuses. The optional callback is told each stage
 * just before it starts. The result counts dispatches and confirmations made in this run, plus the
 * operations still awaiting and those failed at the end.
 */
using Jalsavo.Application.Sync;

namespace Jalsavo.Integration.GardeVo;

/// <summary>Runs one manual GardeVo publishing cycle without scheduling or applying GardeVo state.</summary>
public sealed class GardeVoPublishingSyncCycle
{
    private readonly GardeVoPublishingOutboxDispatcher _dispatcher;
    private readonly ProviderPublishingConfirmationService _confirmationService = new();
    private readonly IAcceptedProviderEvidenceLookup _evidenceLookup;
    private readonly IProviderPublishingStore _store;

    public GardeVoPublishingSyncCycle(
        IProviderPublishingStore store,
        IGardeVoPublishingClient publishingClient,
        IAcceptedProviderEvidenceLookup evidenceLookup)
    {
        _store = store;
        _dispatcher = new GardeVoPublishingOutboxDispatcher(store, publishingClient);
        _evidenceLookup = evidenceLookup;
    }

    public async Task<GardeVoPublishingSyncCycleResult> RunAsync(Guid organisationId, Guid attachmentId,
        string remoteSystem, string remoteOrganisationId, string accessToken,
        Func<CancellationToken, Task> refreshAcceptedEvidence, CancellationToken cancellationToken,
        Action<GardeVoPublishingSyncStage>? reportStage = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(remoteSystem);
        ArgumentException.ThrowIfNullOrWhiteSpace(remoteOrganisationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        ArgumentNullException.ThrowIfNull(refreshAcceptedEvidence);

        // Resetting first lets operations that failed retryably in an earlier run be picked up by
        // the dispatch stage of this same run.
        foreach (var operation in CurrentOperations(organisationId).Where(static operation => operation.Status == "RetryableFailure"))
            _store.UpdateProviderOperationStatus(operation.OperationId, "Ready", null, DateTime.UtcNow);

        reportStage?.Invoke(GardeVoPublishingSyncStage.Publishing);
        var dispatchedCount = 0;
        // ToArray takes a snapshot, so status changes made by the dispatcher do not affect this
        // loop.
        var operationsToDispatch = CurrentOperations(organisationId)
            .Where(operation => operation.Status is "Pending" or "Ready")
            .ToArray();
        foreach (var operation in operationsToDispatch)
        {
            // Cancellation is checked between operations; those already dispatched stay
            // dispatched, but the count is lost with the exception.
            cancellationToken.ThrowIfCancellationRequested();
            await _dispatcher.DispatchAsync(operation.OperationId, attachmentId, remoteSystem,
                remoteOrganisationId, accessToken, cancellationToken);
            // This counts each dispatch call that returned without throwing, whatever status it
            // left the operation in.
            dispatchedCount++;
        }

        reportStage?.Invoke(GardeVoPublishingSyncStage.RecoveringUnknownOutcomes);
        // Reading again after dispatch includes any operation that dispatch just left with an
        // unknown outcome.
        var operationsWithUnknownOutcome = CurrentOperations(organisationId)
            .Where(operation => operation.Status == "UnknownOutcome")
            .ToArray();
        foreach (var operation in operationsWithUnknownOutcome)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _dispatcher.RecoverUnknownOutcomeAsync(operation.OperationId, remoteSystem, remoteOrganisationId,
                accessToken, cancellationToken);
        }

        // The remote refresh is skipped when nothing awaits confirmation.
        if (AwaitingOperations(organisationId).Count > 0)
        {
            reportStage?.Invoke(GardeVoPublishingSyncStage.RefreshingConfirmationEvidence);
            await refreshAcceptedEvidence(cancellationToken);
        }

        reportStage?.Invoke(GardeVoPublishingSyncStage.VerifyingConfirmation);
        var confirmedCount = 0;
        // This is listed again after the refresh, and still includes unknown outcomes that
        // recovery did not resolve.
        foreach (var operation in AwaitingOperations(organisationId))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A publication may await confirmation before its GardeVo row has an accepted mapping.
            if (_store.GetProviderRemoteMapping(operation.OrganisationId, operation.BindingId, operation.EntityType,
                    operation.LocalEntityId) is null)
                continue;

            var confirmation = _confirmationService.Confirm(_store, _evidenceLookup, operation.OperationId,
                DateTime.UtcNow);
            // Only confirmations reported in this run are counted; operations confirmed earlier
            // are not.
            if (confirmation.IsConfirmed)
                confirmedCount++;
        }

        // For example, one operation still awaiting, one still unknown and one retryable failure
        // made in this run give 2 awaiting and 1 failed.
        var currentOperations = CurrentOperations(organisationId);
        reportStage?.Invoke(GardeVoPublishingSyncStage.Complete);
        return new GardeVoPublishingSyncCycleResult(dispatchedCount, confirmedCount,
            currentOperations.Count(operation => operation.Status is "ExecutedAwaitingConfirmation" or "UnknownOutcome"),
            currentOperations.Count(operation => operation.Status is "Rejected" or "Conflict" or "RetryableFailure"));
    }

    private IReadOnlyList<ProviderOutboundOperationRecord> AwaitingOperations(Guid organisationId) =>
        CurrentOperations(organisationId)
            .Where(static operation => operation.Status is "ExecutedAwaitingConfirmation" or "UnknownOutcome")
            .ToArray();

    /// <summary>
    /// Every stage and the final counts go through the same supersession filter over the stored
    /// operations.
    /// </summary>
    private IReadOnlyList<ProviderOutboundOperationRecord> CurrentOperations(Guid organisationId) =>
        ProviderPublishingOperationSupersession.Current(_store.ListProviderOperations(organisationId));
}

/// <summary>
/// Stages a publishing cycle reports; the second name of each pair is the one the app shows.
/// </summary>
public enum GardeVoPublishingSyncStage
{
    /// <summary>
    /// The last four names share values with the first four, so Dispatching equals Publishing, a
    /// switch cannot label both, and which name ToString returns for a shared value is not defined.
    /// </summary>
    Publishing,
    RecoveringUnknownOutcomes,
    RefreshingConfirmationEvidence,
    VerifyingConfirmation,
    Complete,
    Dispatching = Publishing,
    RepairingOutcome = RecoveringUnknownOutcomes,
    BootstrappingEvidence = RefreshingConfirmationEvidence,
    Reconciling = VerifyingConfirmation
}
