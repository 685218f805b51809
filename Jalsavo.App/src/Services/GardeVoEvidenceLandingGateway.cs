/*
 * Lands one downloaded GardeVo datapack in one company file. The constructor fixes the local
 * organisation id, the company file path, the GardeVo organisation id and the tenant id. LandAsync
 * then checks that the request names that same local organisation, has the import service prepare
 * the file, and imports it only if preparation allows. It returns the import id and record counts.
 * Import takes the preparation object, so PrepareAsync must always run first.
 */
using Jalsavo.Application.Sync;
using System;
using System.Threading.Tasks;

namespace Jalsavo.App.Services;

public sealed class GardeVoEvidenceLandingGateway : IGardeVoEvidenceLandingGateway
{
    private readonly Guid _localOrganisationId;
    private readonly string _companyFilePath;
    private readonly int _gardeVoOrganisationId;
    private readonly Guid _xeroTenantId;
    private readonly GardeVoBridgeDownloadedDatapackImportService _importService;

    public GardeVoEvidenceLandingGateway(
        Guid localOrganisationId,
        string companyFilePath,
        int gardeVoOrganisationId,
        Guid xeroTenantId,
        GardeVoBridgeDownloadedDatapackImportService? importService = null)
    {
        // Empty ids and non-positive GardeVo organisation ids are rejected up front, so every
        // import runs against a confirmed identity pair.
        if (localOrganisationId == Guid.Empty || gardeVoOrganisationId <= 0 || xeroTenantId == Guid.Empty)
        {
            throw new ArgumentException("The confirmed Jalsavo and GardeVo organisation identities are required.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(companyFilePath);
        _localOrganisationId = localOrganisationId;
        _companyFilePath = companyFilePath;
        _gardeVoOrganisationId = gardeVoOrganisationId;
        _xeroTenantId = xeroTenantId;
        // With no injected service, each gateway builds its own default import service.
        _importService = importService ?? new GardeVoBridgeDownloadedDatapackImportService();
    }

    public async Task<GardeVoEvidenceLandingResult> LandAsync(
        GardeVoEvidenceLandingRequest request,
        System.Threading.CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A request that names another local organisation is refused before any file is read, so
        // evidence cannot land in the wrong company file.
        if (request.LocalOrganisationId != _localOrganisationId)
        {
            throw new InvalidOperationException("The GardeVo evidence was routed to a different Jalsavo company.");
        }

        var preparation = await _importService.PrepareAsync(new GardeVoBridgeDownloadedDatapackImportRequest(
            _companyFilePath,
            request.DownloadedFilePath,
            _gardeVoOrganisationId,
            _xeroTenantId), cancellationToken);
        // A blocked preparation is turned into an InvalidDataException that carries the service's
        // reason, and nothing is imported.
        if (!preparation.CanImport)
        {
            throw new System.IO.InvalidDataException(preparation.BlockingReason);
        }

        // Import is synchronous and works from the prepared state rather than rereading the
        // download.
        var import = _importService.Import(preparation);
        return new GardeVoEvidenceLandingResult(
            import.ImportId,
            import.IncomingSourceRecordCount,
            import.ExistingSourceRecordCount,
            import.NewEntitySnapshotCount);
    }
}
