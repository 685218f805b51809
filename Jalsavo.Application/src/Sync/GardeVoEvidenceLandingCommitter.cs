/*
 * Records a landed evidence export as a completed sync run, but only when the export continues
 * exactly from the organisation's accepted cursor. CommitAsync checks the export's required fields
 * and reads the stored state. It then opens a run at the window start and, in one store call,
 * completes that run and moves the cursor to the window end. It returns a copy of the run marked
 * Completed.
 */
namespace Jalsavo.Application.Sync;

public sealed class GardeVoEvidenceLandingCommitter
{
    private readonly IGardeVoEvidenceSyncStateStore _stateStore;
    private readonly TimeProvider _timeProvider;

    public GardeVoEvidenceLandingCommitter(
        IGardeVoEvidenceSyncStateStore stateStore,
        TimeProvider? timeProvider = null)
    {
        _stateStore = stateStore;
        // A supplied provider replaces the system clock for the start, store-completion and
        // returned completion timestamps.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<GardeVoEvidenceSyncRun> CommitAsync(
        GardeVoEvidenceLandedExport landedExport,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(landedExport);
        ArgumentException.ThrowIfNullOrWhiteSpace(landedExport.Mode);
        ArgumentException.ThrowIfNullOrWhiteSpace(landedExport.WindowEndCursor);

        var state = await _stateStore.GetStateAsync(
            landedExport.LocalOrganisationId,
            cancellationToken);

        // The comparison is ordinal and exact. When no state exists, state?.AcceptedCursor is
        // null, so only a null WindowStartCursor passes. For example, an accepted cursor "c5" with
        // a window starting at "c4" throws before any run is begun.
        if (!string.Equals(
            state?.AcceptedCursor,
            landedExport.WindowStartCursor,
            StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The landed GardeVo evidence does not continue from the accepted cursor.");
        }

        var startedAt = _timeProvider.GetUtcNow().UtcDateTime;

        var run = await _stateStore.BeginRunAsync(
            landedExport.LocalOrganisationId,
            landedExport.AttachmentId,
            landedExport.Mode,
            landedExport.WindowStartCursor,
            startedAt,
            cancellationToken);

        // Commit cursor, run, import and export references together. This is
        // intentionally not split across independent repository operations.
        await _stateStore.CompleteRunAndAdvanceCursorAsync(
            run.RunId,
            landedExport.LocalOrganisationId,
            landedExport.WindowStartCursor,
            landedExport.WindowEndCursor,
            landedExport.ExportJobId,
            landedExport.DatapackImportId,
            _timeProvider.GetUtcNow().UtcDateTime,
            cancellationToken);

        // The result is built from the run returned by BeginRunAsync rather than re-read from the
        // store. CompletedAtUtc comes from a separate clock read, so it can differ slightly from
        // the time passed to CompleteRunAndAdvanceCursorAsync.
        return run with
        {
            CandidateEndCursor = landedExport.WindowEndCursor,
            ExportJobId = landedExport.ExportJobId,
            DatapackImportId = landedExport.DatapackImportId,
            Status = GardeVoEvidenceSyncRunStatus.Completed,
            CompletedAtUtc = _timeProvider.GetUtcNow().UtcDateTime
        };
    }
}
