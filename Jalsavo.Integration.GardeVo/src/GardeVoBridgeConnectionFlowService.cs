/*
 * Runs the GardeVo side of a local organisation's connection and its evidence pulls.
 * ConnectAndDownloadInitialExportAsync first attaches through the setup service, which saves the
 * attachment, and then requests the first export. PullAsync instead reads the saved attachment and
 * refuses one that does not match the request. Both end in ExportAndDownloadAsync. That method
 * creates an export job under an idempotency key and polls its status until the job completes,
 * fails, or would overrun the timeout. It then downloads the zip into the given directory.
 */
using System.Diagnostics;
using Jalsavo.Application.Sync;

namespace Jalsavo.Integration.GardeVo;

/// <summary>
/// Connects a local organisation to GardeVo and pulls its evidence exports: request, poll until
/// complete, download.
/// </summary>
public sealed class GardeVoBridgeConnectionFlowService : IGardeVoEvidencePullGateway
{
    private readonly IGardeVoBridgeClient _client;
    private readonly IGardeVoBridgeAttachmentStore _attachmentStore;
    private readonly GardeVoBridgeSetupService _setup;
    private readonly GardeVoBridgeExportPollingOptions _polling;

    public GardeVoBridgeConnectionFlowService(
        IGardeVoBridgeClient client,
        IGardeVoBridgeAttachmentStore attachmentStore,
        GardeVoBridgeExportPollingOptions? polling = null)
    {
        _client = client;
        _attachmentStore = attachmentStore;
        // The setup service gets the same client and store, so the attachment it saves is the one
        // PullAsync later reads back.
        _setup = new GardeVoBridgeSetupService(client, attachmentStore);
        _polling = polling ?? GardeVoBridgeExportPollingOptions.Default;
        // Options are validated once here, whether they were supplied or defaulted.
        _polling.Validate();
    }

    public Task<IReadOnlyList<GardeVoBridgeOrganisationSummary>> ListOrganisationsAsync(string accessToken, CancellationToken cancellationToken)
        => _client.ListOrganisationsAsync(accessToken, cancellationToken);

    public async Task<GardeVoBridgeInitialExportResult> ConnectAndDownloadInitialExportAsync(
        GardeVoBridgeAuthenticatedInitialExportRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.AccessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.DownloadDirectory);
        var attachment = await _setup.AttachAsync(request, cancellationToken);
        // The idempotency key is fixed per attachment (and cursor), so retrying the connection
        // resumes the bridge's durable initial export instead of starting another. A file that
        // already holds accepted evidence asks for the export that continues from its cursor.
        var cursor = string.IsNullOrWhiteSpace(request.AcceptedCursor) ? null : request.AcceptedCursor;
        // Each call sends a fresh Guid as its correlation value while the idempotency key stays
        // fixed. With no cursor, the mode is the dialect's full mode and the key is
        // initial-export- followed by the attachment ID as 32 hex digits. With cursor c42, the
        // mode is DeltaSince from c42 and the key ends in -c42.
        var (job, path) = await ExportAndDownloadAsync(
            new GardeVoBridgeEvidenceExportRequest(attachment.AttachmentId, cursor is null ? FullMode(request.SourceDialect) : GardeVoBridgeEvidenceExportMode.DeltaSince, cursor, null, true, true, Guid.NewGuid().ToString("N")),
            cursor is null ? $"initial-export-{attachment.AttachmentId:N}" : $"continuing-export-{attachment.AttachmentId:N}-{cursor}",
            request.AccessToken,
            request.DownloadDirectory,
            cancellationToken);
        return new GardeVoBridgeInitialExportResult(attachment, job, path);
    }

    public Task<GardeVoBridgeAttachmentResponse> DisconnectAttachmentAsync(Guid attachmentId, string accessToken, CancellationToken cancellationToken)
        => _client.DisconnectAttachmentAsync(attachmentId, accessToken, cancellationToken);

    public async Task<GardeVoEvidencePullResult> PullAsync(GardeVoEvidencePullRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var attachment = await _attachmentStore.GetAttachmentAsync(request.LocalOrganisationId, cancellationToken);
        // A missing attachment and one with a different ID are both refused, so a pull can only
        // target the attachment saved for this organisation.
        if (attachment is null || attachment.AttachmentId != request.AttachmentId)
            throw new InvalidOperationException("The GardeVo attachment is not connected to this Jalsavo organisation.");
        // Mode names are matched exactly and case-sensitively; FullLatest maps to the dialect's
        // full mode, so a QBO attachment is asked for FullCurrent.
        var mode = request.Mode switch
        {
            "FullLatest" => FullMode(attachment.SourceDialect),
            "IncrementalSince" => GardeVoBridgeEvidenceExportMode.DeltaSince,
            _ => throw new ArgumentException($"Unsupported GardeVo evidence pull mode '{request.Mode}'.", nameof(request))
        };
        // The key derives from the correlation ID, so repeating a pull with the same correlation
        // ID sends the same idempotency key.
        var (job, path) = await ExportAndDownloadAsync(
            new GardeVoBridgeEvidenceExportRequest(request.AttachmentId, mode, request.Cursor, null, true, true, request.CorrelationId),
            $"evidence-pull-{request.CorrelationId}",
            request.AccessToken,
            request.DownloadDirectory,
            cancellationToken);
        // The start cursor is passed on unchecked. A missing end cursor throws
        // InvalidDataException, and by then the file has already been downloaded to path.
        return new GardeVoEvidencePullResult(
            job.JobId,
            job.WindowStartCursor!,
            job.WindowEndCursor ?? throw new InvalidDataException("GardeVo returned an evidence window without an end cursor."),
            path);
    }

    /// <summary>
    /// The QBO bridge names a full export FullCurrent; the XB bridge FullLatest.
    /// </summary>
    private static GardeVoBridgeEvidenceExportMode FullMode(string sourceDialect)
        => sourceDialect == QboGardeVoBridgeClient.SourceDialect
            ? GardeVoBridgeEvidenceExportMode.FullCurrent
            : GardeVoBridgeEvidenceExportMode.FullLatest;

    /// <summary>
    /// Returns the job as last polled, so its cursors and hash describe the completed export.
    /// </summary>
    private async Task<(GardeVoBridgeEvidenceExportJobResponse Job, string Path)> ExportAndDownloadAsync(
        GardeVoBridgeEvidenceExportRequest exportRequest,
        string idempotencyKey,
        string accessToken,
        string downloadDirectory,
        CancellationToken cancellationToken)
    {
        // The status is read at once with no initial delay, so an export that is already complete
        // downloads without waiting.
        var job = await _client.CreateEvidenceExportAsync(exportRequest, idempotencyKey, accessToken, cancellationToken);
        var elapsed = Stopwatch.StartNew();
        var status = await _client.GetEvidenceExportAsync(job.JobId, accessToken, cancellationToken);
        while (status.Status != GardeVoBridgeJobStatus.Completed)
        {
            // Any status other than Completed, Failed or Cancelled keeps the loop polling;
            // warnings, when present, are appended to the failure message.
            if (status.Status is GardeVoBridgeJobStatus.Failed or GardeVoBridgeJobStatus.Cancelled)
                throw new InvalidOperationException($"GardeVo export {job.JobId:D} ended as {status.Status}. {string.Join(" ", status.Warnings ?? [])}".TrimEnd());
            // The check looks one interval ahead. With a 2 s interval and a 60 s timeout, polling
            // stops with an error once more than 58 s have passed, so the loop never sleeps past
            // the timeout.
            if (elapsed.Elapsed + _polling.PollInterval > _polling.Timeout)
                throw new InvalidOperationException($"GardeVo export {job.JobId:D} did not complete within {_polling.Timeout}. Retry to resume it.");
            // Cancelling the token during this delay throws and ends the export wait.
            await Task.Delay(_polling.PollInterval, cancellationToken);
            status = await _client.GetEvidenceExportAsync(job.JobId, accessToken, cancellationToken);
        }

        // A fresh Guid in the name keeps repeated downloads of the same job from writing to one
        // file.
        var path = Path.Combine(downloadDirectory, $"gardevo-export-{job.JobId:N}-{Guid.NewGuid():N}.zip");
        await _client.DownloadEvidenceExportAsync(job.JobId, path, accessToken, cancellationToken);
        return (new GardeVoBridgeEvidenceExportJobResponse(status.JobId, status.AttachmentId, status.XeroOrganisationId, status.Status,
            status.Mode, status.CorrelationId, status.WindowStartCursor, status.WindowEndCursor, status.SelectionBasis,
            status.ArtifactHash, status.FileName, status.DownloadUrl, status.Warnings, status.SourceDialect), path);
    }
}
