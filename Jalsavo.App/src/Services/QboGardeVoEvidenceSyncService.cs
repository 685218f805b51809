/*
 * Runs one evidence sync for an organisation: it reads the accepted cursor, chooses a full or
 * incremental pull, records a started run, pulls an evidence window to a download, imports that
 * file into the company file and only then records completion with the new cursor. Two cursor
 * checks tie the steps together: the pulled window must start at the stored cursor, and the import
 * must accept exactly the window's end cursor. Cancellation and other failures are recorded
 * against the run and rethrown.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.Application.Sync;
using Jalsavo.Integration.GardeVo;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.Services;

public sealed class QboGardeVoEvidenceSyncService
{
    private readonly GardeVoEvidenceSyncStateStore _stateStore;
    private readonly GardeVoBridgeConnectionFlowService _pullGateway;
    private readonly QboDownloadedEvidenceImportService _landing;
    private readonly TimeProvider _timeProvider;

    public QboGardeVoEvidenceSyncService(
        GardeVoEvidenceSyncStateStore stateStore,
        GardeVoBridgeConnectionFlowService pullGateway,
        QboDownloadedEvidenceImportService? landing = null,
        TimeProvider? timeProvider = null)
    {
        _stateStore = stateStore;
        _pullGateway = pullGateway;
        // A default importer is built when none is injected; the time provider stamps every run
        // transition.
        _landing = landing ?? new QboDownloadedEvidenceImportService(null);
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<GardeVoEvidenceSyncResult> RunAsync(
        GardeVoEvidenceSyncRequest request,
        string companyFilePath,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(companyFilePath);

        var state = await _stateStore.GetStateAsync(request.LocalOrganisationId, cancellationToken);
        // No stored state or no accepted cursor means a full pull from null; otherwise the pull
        // resumes from the stored cursor.
        var mode = state?.AcceptedCursor is null ? "FullLatest" : "IncrementalSince";
        var run = await _stateStore.BeginRunAsync(
            request.LocalOrganisationId,
            request.AttachmentId,
            mode,
            state?.AcceptedCursor,
            _timeProvider.GetUtcNow().UtcDateTime,
            cancellationToken);

        try
        {
            var pull = await _pullGateway.PullAsync(new GardeVoEvidencePullRequest(
                request.LocalOrganisationId,
                request.AttachmentId,
                mode,
                state?.AcceptedCursor,
                request.AccessToken,
                request.DownloadDirectory,
                run.RunId.ToString("N")), cancellationToken);

            // Ordinal comparison where null equals null: a first FullLatest run requires a null
            // window start, while a run resuming from cursor c requires a window starting at
            // exactly c.
            if (!string.Equals(pull.WindowStartCursor, state?.AcceptedCursor, StringComparison.Ordinal))
            {
                throw new InvalidDataException("GardeVo returned a QBO evidence window outside the accepted cursor frontier.");
            }

            // This service advances its cursor only after the import call
            // returns without exception.
            var imported = await _landing.ImportAsync(
                companyFilePath,
                pull.DownloadedFilePath,
                cancellationToken);

            // A mismatch throws before completion is recorded, so the stored cursor does not
            // advance and the run is marked failed below.
            if (!string.Equals(imported.AcceptedCursor, pull.WindowEndCursor, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The QBO accounting gate accepted a different cursor than the downloaded window.");
            }

            var completedAt = _timeProvider.GetUtcNow().UtcDateTime;
            await _stateStore.CompleteRunAfterVerifiedCursorAdvanceAsync(
                run.RunId,
                request.LocalOrganisationId,
                pull.WindowEndCursor,
                pull.ExportJobId,
                imported.ImportId,
                completedAt,
                cancellationToken);

            // Existing records are derived: 10 incoming evidence objects with 3 new snapshots
            // report 7 existing.
            var landing = new GardeVoEvidenceLandingResult(
                imported.ImportId,
                IncomingRecordCount: imported.IncomingEvidenceObjectCount,
                ExistingRecordCount: imported.IncomingEvidenceObjectCount - imported.NewSnapshotCount,
                NewRecordCount: imported.NewSnapshotCount);

            return new GardeVoEvidenceSyncResult(
                run with
                {
                    CandidateEndCursor = pull.WindowEndCursor,
                    ExportJobId = pull.ExportJobId,
                    DatapackImportId = imported.ImportId,
                    Status = GardeVoEvidenceSyncRunStatus.Completed,
                    CompletedAtUtc = completedAt,
                },
                pull,
                landing);
        }
        catch (OperationCanceledException)
        {
            // Caught first so cancellation is recorded as cancelled rather than failed;
            // CancellationToken.None lets the record be written although the caller's token is
            // already cancelled.
            await _stateStore.CancelRunAsync(run.RunId, _timeProvider.GetUtcNow().UtcDateTime, CancellationToken.None);
            throw;
        }
        catch (Exception exception)
        {
            // Stores the exception type name and message, then rethrows the original exception.
            await _stateStore.FailRunAsync(
                run.RunId,
                exception.GetType().Name,
                exception.Message,
                _timeProvider.GetUtcNow().UtcDateTime,
                CancellationToken.None);
            throw;
        }
    }
}
