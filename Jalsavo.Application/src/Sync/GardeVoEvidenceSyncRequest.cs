
/*
 * Input for syncing one organisation's attachment, with its access token and download directory.
 */
namespace Jalsavo.Application.Sync;

public sealed record GardeVoEvidenceSyncRequest(
    Guid LocalOrganisationId,
    Guid AttachmentId,
    string AccessToken,
    string DownloadDirectory);
