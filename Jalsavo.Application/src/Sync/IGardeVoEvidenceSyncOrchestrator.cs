/*
 * Declares contracts for pulling evidence from a remote source, landing it locally and tracking
 * sync runs per local organisation. A run begins with a mode and an optional start cursor, and is
 * closed through completion, failure or cancellation. Completion takes both the expected start
 * cursor and a candidate end cursor, and records the export job and datapack import ids.
 * IAcceptedProviderEvidenceLookup stands apart as a synchronous lookup of already accepted
 * provider evidence.
 */
namespace Jalsavo.Application.Sync;

/// <summary>
/// Explicit values start at 1, so the default value 0 matches no named status.
/// </summary>
public enum GardeVoEvidenceSyncRunStatus
{
    Running = 1,
    Completed = 2,
    Failed = 3,
    Cancelled = 4,
}

public interface IGardeVoEvidencePullGateway
{
    Task<GardeVoEvidencePullResult> PullAsync(
        GardeVoEvidencePullRequest request,
        CancellationToken cancellationToken);
}

public interface IGardeVoEvidenceLandingGateway
{
    Task<GardeVoEvidenceLandingResult> LandAsync(
        GardeVoEvidenceLandingRequest request,
        CancellationToken cancellationToken);
}

public interface IGardeVoEvidenceSyncStateStore
{
    Task<GardeVoEvidenceSyncState> GetStateAsync(
        Guid localOrganisationId,
        CancellationToken cancellationToken);

    Task<GardeVoEvidenceSyncRun> BeginRunAsync(
        Guid localOrganisationId,
        Guid attachmentId,
        string mode,
        string? startCursor,
        DateTime startedAtUtc,
        CancellationToken cancellationToken);

    /// <summary>
    /// expectedStartCursor is nullable, like the startCursor given to BeginRunAsync, but
    /// candidateEndCursor is not.
    /// </summary>
    Task CompleteRunAndAdvanceCursorAsync(
        Guid runId,
        Guid localOrganisationId,
        string? expectedStartCursor,
        string candidateEndCursor,
        Guid exportJobId,
        Guid datapackImportId,
        DateTime completedAtUtc,
        CancellationToken cancellationToken);

    Task FailRunAsync(
        Guid runId,
        string errorCode,
        string errorMessage,
        DateTime failedAtUtc,
        CancellationToken cancellationToken);

    Task CancelRunAsync(
        Guid runId,
        DateTime cancelledAtUtc,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<GardeVoEvidenceSyncRun>> ListRunsAsync(
        Guid localOrganisationId,
        CancellationToken cancellationToken);
}

/// <summary>
/// The lookup is synchronous and may return null. It is keyed by provider, remote organisation,
/// entity type and remote entity id.
/// </summary>
public interface IAcceptedProviderEvidenceLookup
{
    AcceptedProviderEvidenceRecord? FindAcceptedProviderEvidence(
        string provider,
        string remoteOrganisationId,
        string entityType,
        string remoteEntityId);
}
