/*
 * Records passed between the pull and landing steps of evidence sync. A pull produces an export
 * job, a cursor window and a downloaded file path, and landing that file yields an import id with
 * record counts.
 */
namespace Jalsavo.Application.Sync;

public sealed record GardeVoEvidencePullRequest(
    Guid LocalOrganisationId,
    Guid AttachmentId,
    string Mode,
    string Cursor,
    string AccessToken,
    string DownloadDirectory,
    string CorrelationId);

/// <summary>
/// The window cursors bound the pulled range, and the committer only accepts a start equal to the
/// stored accepted cursor.
/// </summary>
public sealed record GardeVoEvidencePullResult(
    Guid ExportJobId,
    string WindowStartCursor,
    string WindowEndCursor,
    string DownloadedFilePath);

public sealed record GardeVoEvidenceLandingRequest(
    Guid LocalOrganisationId,
    string DownloadedFilePath);

public sealed record GardeVoEvidenceLandingResult(
    Guid DatapackImportId,
    int IncomingRecordCount,
    int ExistingRecordCount,
    int NewRecordCount);
