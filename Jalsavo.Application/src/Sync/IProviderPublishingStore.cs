/*
 * Persistence contract for outbound provider publishing: queued operations and their status, the
 * attempts made for each operation, remote id mappings, provider confirmations and sync tasks.
 * Operations and sync tasks are listed per organisation, while attempts and confirmations are
 * looked up by operation id.
 */
namespace Jalsavo.Application.Sync;

public interface IProviderPublishingStore
{
    ProviderOutboundOperationRecord EnqueueProviderOperation(ProviderOutboundOperationRecord operation);
    ProviderOutboundOperationRecord? GetProviderOperation(Guid operationId);
    IReadOnlyList<ProviderOutboundOperationRecord> ListProviderOperations(Guid organisationId);
    void UpdateProviderOperationStatus(Guid operationId, string status, string? lastError, DateTime updatedAtUtc);
    void SaveProviderOutboundAttempt(ProviderOutboundAttemptRecord attempt);
    IReadOnlyList<ProviderOutboundAttemptRecord> LoadProviderOutboundAttempts(Guid operationId);
    void SaveProviderRemoteMapping(ProviderRemoteMappingRecord mapping);
    /// <summary>
    /// A mapping is found only by organisation, binding, entity type and local entity id together.
    /// </summary>
    ProviderRemoteMappingRecord? GetProviderRemoteMapping(Guid organisationId, Guid bindingId, string entityType, string localEntityId);
    void SaveProviderConfirmation(ProviderConfirmationRecord confirmation);
    ProviderConfirmationRecord? GetProviderConfirmation(Guid operationId);
    void AcceptProviderConfirmation(ProviderConfirmationAcceptance acceptance);
    void SaveProviderSyncTask(ProviderSyncTaskRecord task);
    IReadOnlyList<ProviderSyncTaskRecord> LoadProviderSyncTasks(Guid organisationId);
}
