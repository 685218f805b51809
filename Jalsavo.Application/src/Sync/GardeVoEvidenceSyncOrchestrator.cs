/*
 * Runs one evidence sync for an organisation. It reads the stored cursor, opens a run record,
 * pulls an export window from GardeVo, lands the downloaded file as a Datapack import, and then
 * completes the run and moves the cursor in a single state-store call. If anything fails after the
 * run is opened, the run is marked cancelled or failed and the exception is rethrown, so the
 * cursor stays where it was.
 */
#nullable enable

namespace Jalsavo.Application.Sync;

public sealed record GardeVoEvidenceSyncResult(
    GardeVoEvidenceSyncRun Run,
    GardeVoEvidencePullResult Pull,
    GardeVoEvidenceLandingResult Landing);

// Orchestrates one pull/land step. The cursor advances only after
// Datapack landing succeeds, preventing silent event/manifest gaps.
public sealed class GardeVoEvidenceSyncOrchestrator
{
    private readonly IGardeVoEvidenceSyncStateStore _stateStore;
    private readonly IGardeVoEvidencePullGateway _pullGateway;
    private readonly IGardeVoEvidenceLandingGateway _landingGateway;
    private readonly TimeProvider _timeProvider;

    public GardeVoEvidenceSyncOrchestrator(
        IGardeVoEvidenceSyncStateStore stateStore,
        IGardeVoEvidencePullGateway pullGateway,
        IGardeVoEvidenceLandingGateway landingGateway,
        TimeProvider? timeProvider = null)
    {
        _stateStore = stateStore;
        _pullGateway = pullGateway;
        _landingGateway = landingGateway;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<GardeVoEvidenceSyncResult> RunAsync(
        GardeVoEvidenceSyncRequest request,
        CancellationToken cancellationToken)
    {
        Validate(request);
        var state = await _stateStore.GetStateAsync(request.LocalOrganisationId, cancellationToken);
        // A missing state or a null cursor means nothing has been accepted yet, so the pull takes
        // the full latest export; after that, each pull is incremental from the accepted cursor.
        var mode = state?.AcceptedCursor is null ? "FullLatest" : "IncrementalSince";
        // The run is opened before the try block, so if this call throws there is no run to mark
        // as failed or cancelled.
        var run = await _stateStore.BeginRunAsync(
            request.LocalOrganisationId, request.AttachmentId, mode, state?.AcceptedCursor,
            _timeProvider.GetUtcNow().UtcDateTime, cancellationToken);

        try
        {
            var pull = await _pullGateway.PullAsync(new GardeVoEvidencePullRequest(
                request.LocalOrganisationId, request.AttachmentId, mode,
                state?.AcceptedCursor, request.AccessToken,
                request.DownloadDirectory, run.RunId.ToString("N")), cancellationToken);
            // The comparison is ordinal, and a null cursor matches a null start on a first run;
            // any other starting point fails the run before anything is landed.
            if (!string.Equals(pull.WindowStartCursor, state?.AcceptedCursor, StringComparison.Ordinal))
                throw new InvalidDataException("GardeVo returned an evidence window that does not start at the accepted cursor.");

            var landing = await _landingGateway.LandAsync(
                new GardeVoEvidenceLandingRequest(
                    request.LocalOrganisationId,
                    pull.DownloadedFilePath),
                cancellationToken);

            // The stored cursor read at the start is passed along with the new end cursor and both
            // ids.
            await _stateStore.CompleteRunAndAdvanceCursorAsync(
                run.RunId, request.LocalOrganisationId,
                state?.AcceptedCursor, pull.WindowEndCursor,
                pull.ExportJobId, landing.DatapackImportId,
                _timeProvider.GetUtcNow().UtcDateTime, cancellationToken);

            // The clock is read again here, so CompletedAtUtc can differ slightly from the time
            // just stored.
            return new(run with
            {
                CandidateEndCursor = pull.WindowEndCursor,
                ExportJobId = pull.ExportJobId,
                DatapackImportId = landing.DatapackImportId,
                Status = GardeVoEvidenceSyncRunStatus.Completed,
                CompletedAtUtc = _timeProvider.GetUtcNow().UtcDateTime
            }, pull, landing);
        }
        catch (OperationCanceledException)
        {
            // CancellationToken.None lets the cancellation be recorded even though the caller's
            // token has already fired.
            await _stateStore.CancelRunAsync(run.RunId, _timeProvider.GetUtcNow().UtcDateTime, CancellationToken.None);
            throw;
        }
        catch (Exception exception)
        {
            // The exception's type name becomes the error code; cancellations never reach this
            // handler because they are caught first.
            await _stateStore.FailRunAsync(run.RunId, exception.GetType().Name, exception.Message, _timeProvider.GetUtcNow().UtcDateTime, CancellationToken.None);
            throw;
        }
    }

    private static void Validate(GardeVoEvidenceSyncRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.LocalOrganisationId == Guid.Empty || request.AttachmentId == Guid.Empty)
            throw new ArgumentException("A local organisation and GardeVo attachment are required.", nameof(request));
        ArgumentException.ThrowIfNullOrWhiteSpace(request.AccessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.DownloadDirectory);
    }
}
