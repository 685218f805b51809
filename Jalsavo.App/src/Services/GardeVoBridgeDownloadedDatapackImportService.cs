/*
 * Imports a datapack file downloaded from the GardeVo bridge into a company file in two steps.
 * PrepareAsync reads the download and checks it against the company file. It returns a preparation
 * that says whether import may go ahead and whether the user must confirm, with a summary or
 * warning text. Import takes that preparation, writes its datapack through the persistence
 * importer and reports counts and elapsed time. The read datapack travels inside the preparation,
 * so Import does not read the downloaded file again. Neither method reads the request's
 * organisation id or tenant id.
 */
using System.Diagnostics;
using Jalsavo.Import.GardeVo;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.Services;

public sealed record GardeVoBridgeDownloadedDatapackImportRequest(
    string CompanyFilePath,
    string DownloadedFilePath,
    int GardeVoOrganisationId,
    Guid XeroTenantId);

/// <summary>
/// A read datapack checked against the company file. A blocked preparation cannot be imported; one
/// that needs confirmation is imported only once the user accepts its warning.
/// </summary>
public sealed record GardeVoBridgeDownloadedDatapackImportPreparation(
    GardeVoBridgeDownloadedDatapackImportRequest Request,
    JalsavoDatapackReadResult? Datapack,
    bool CanImport,
    bool RequiresConfirmation,
    string BlockingReason,
    string WarningSummary);

public sealed record GardeVoBridgeDownloadedDatapackImportResult(
    Guid ImportId,
    int IncomingSourceRecordCount,
    int ExistingSourceRecordCount,
    int NewEntitySnapshotCount,
    int SnapshotCount,
    int NewStreamOutcomeCount,
    int NewFieldCoverageCount,
    TimeSpan Elapsed);

/// <summary>
/// Lands a datapack downloaded from the GardeVo bridge into the current company file.
/// </summary>
public sealed class GardeVoBridgeDownloadedDatapackImportService(
    JalsavoDatapackReader? reader = null,
    JalsavoDatapackPersistenceImporter? importer = null)
{
    /// <summary>
    /// A null constructor argument means a default reader or importer is created, so both fields
    /// are never null.
    /// </summary>
    private readonly JalsavoDatapackReader _reader = reader ?? new();
    private readonly JalsavoDatapackPersistenceImporter _importer = importer ?? new();

    public async Task<GardeVoBridgeDownloadedDatapackImportPreparation> PrepareAsync(
        GardeVoBridgeDownloadedDatapackImportRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only the company file path is checked here; the download path goes straight to the
        // reader.
        ArgumentException.ThrowIfNullOrWhiteSpace(request.CompanyFilePath);
        var datapack = await _reader.ReadAsync(request.DownloadedFilePath, cancellationToken);
        // For example, two snapshots carrying 1200 and 300 source records give "holds 2
        // snapshot(s) of 1,500 source record(s)". The counts use N0 in the current culture.
        var snapshotSummary = $"The downloaded datapack {datapack.PackageName} holds {datapack.Snapshots.Count:N0} snapshot(s) of " +
            $"{datapack.Snapshots.Sum(snapshot => snapshot.BackupSetImport.SourceSnapshots.Count):N0} source record(s).";
        // A file that does not exist yet has nothing to confirm or to conflict with.
        if (!File.Exists(request.CompanyFilePath))
        {
            return new(request, datapack, CanImport: true, RequiresConfirmation: false, string.Empty, snapshotSummary);
        }

        var database = new LocalCompanyFileDatabase(request.CompanyFilePath);
        try
        {
            CompanyEvidenceImportPolicy.EnsureCompatible(database, CompanyEvidenceImportKind.Datapack);
        }
        catch (InvalidOperationException exception)
        {
            // An incompatible file gives a preparation with no datapack and CanImport false; the
            // policy's message becomes BlockingReason, which Import throws if it is called anyway.
            return new(request, null, CanImport: false, RequiresConfirmation: true, exception.Message, snapshotSummary);
        }

        // Evidence or local work already in the file stays; the datapack lands beside it, so the
        // user confirms first.
        var evidence = database.LoadEvidenceState();
        var localContent = database.LoadLocalContentState();
        // Only a file with neither evidence nor local content imports without confirmation.
        if (evidence.IsEmpty && localContent.IsEmpty)
        {
            return new(request, datapack, CanImport: true, RequiresConfirmation: false, string.Empty, snapshotSummary);
        }

        var warning = $"{Path.GetFileName(request.CompanyFilePath)} already holds {evidence.DatapackImportCount:N0} datapack import(s) and " +
            $"{localContent.TotalCount:N0} local record(s); they are kept and the downloaded evidence is added beside them. " + snapshotSummary;
        return new(request, datapack, CanImport: true, RequiresConfirmation: true, string.Empty, warning);
    }

    public GardeVoBridgeDownloadedDatapackImportResult Import(GardeVoBridgeDownloadedDatapackImportPreparation preparation)
    {
        ArgumentNullException.ThrowIfNull(preparation);
        // RequiresConfirmation is not checked here, only CanImport and the presence of a datapack.
        if (!preparation.CanImport || preparation.Datapack is null)
        {
            throw new InvalidOperationException(preparation.BlockingReason);
        }

        var stopwatch = Stopwatch.StartNew();
        var database = new LocalCompanyFileDatabase(preparation.Request.CompanyFilePath);
        var result = _importer.Import(database, preparation.Datapack);
        // The same sum that PrepareAsync put into its summary text.
        var incoming = preparation.Datapack.Snapshots.Sum(snapshot => snapshot.BackupSetImport.SourceSnapshots.Count);
        return new(
            result.DatapackImportId,
            incoming,
            Math.Max(0, incoming - result.NewEntitySnapshotCount),
            result.NewEntitySnapshotCount,
            result.SnapshotCount,
            result.NewStreamOutcomeCount,
            result.NewFieldCoverageCount,
            stopwatch.Elapsed);
    }
}
