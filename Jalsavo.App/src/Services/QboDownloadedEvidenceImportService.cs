/*
 * Imports a downloaded, zipped QBO evidence window into an existing company file. ImportAsync
 * extracts the archive into a fresh temporary folder and reads it through
 * QboDesktopEvidenceService. It rejects a window whose GardeVo company or realm differs from the
 * identity the file already accepted, then imports, verifies and projects it. Any finalization
 * other than AccountingVerified becomes an exception. The temporary folder is deleted on every
 * exit, with delete errors ignored.
 */
using Jalsavo.Persistence.Sqlite;
using System.IO.Compression;

namespace Jalsavo.App.Services;

/// <summary>
/// IncomingEvidenceObjectCount sums objects across every run in the window. The snapshot,
/// stream-outcome and blob counts come from the landing step.
/// </summary>
public sealed record QboDownloadedEvidenceImportResult(
    Guid ImportId,
    int IncomingEvidenceObjectCount,
    int NewSnapshotCount,
    int StreamOutcomeCount,
    int AttachmentBlobCount,
    string AcceptedCursor,
    int ProjectedRecordCount,
    int AccountingCheckCount);

public sealed class QboDownloadedEvidenceImportService(QboDesktopEvidenceService? evidenceService = null)
{
    /// <summary>
    /// 2 GiB (2 × 1024³ = 2,147,483,648 bytes), used both as the per-entry limit and as the limit
    /// on the running total of declared entry sizes.
    /// </summary>
    private const long MaximumEntryBytes = 2L * 1024L * 1024L * 1024L;
    private readonly QboDesktopEvidenceService _evidenceService = evidenceService ?? new();

    public async Task<QboDownloadedEvidenceImportResult> ImportAsync(string companyFilePath, string downloadedWindowPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(companyFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(downloadedWindowPath);
        if (!File.Exists(companyFilePath)) throw new FileNotFoundException("The current Jalsavo company file does not exist.", companyFilePath);
        if (!File.Exists(downloadedWindowPath)) throw new FileNotFoundException("The downloaded QBO evidence window does not exist.", downloadedWindowPath);

        // Each call gets its own GUID-named folder, so separate imports never extract into the
        // same place.
        var root = Path.Combine(Path.GetTempPath(), "jalsavo-qbo-bridge", Guid.NewGuid().ToString("N"));
        var windowPath = Path.Combine(root, "window");
        Directory.CreateDirectory(windowPath);
        try
        {
            await ExtractAsync(downloadedWindowPath, windowPath, cancellationToken);
            var evidence = await _evidenceService.ReadAsync(windowPath, cancellationToken);

            var database = new LocalCompanyFileDatabase(companyFilePath);
            database.OpenExisting();
            var accepted = database.GetAcceptedQboSourceIdentity();
            // A file with no accepted QBO identity takes any window. Otherwise the GardeVo company
            // id and the realm (compared ordinally) must both match.
            if (accepted is not null &&
                (accepted.GardeVoCompanyId != evidence.GardeVoCompanyId ||
                 !string.Equals(accepted.RealmId, evidence.SourceOrganisationRef, StringComparison.Ordinal)))
            {
                throw new InvalidDataException(
                    $"This Jalsavo company file is connected to QBO realm {accepted.RealmId}. " +
                    $"The selected GardeVo organisation uses realm {evidence.SourceOrganisationRef}. " +
                    "Choose the original QuickBooks company or create a separate Jalsavo company file.");
            }
            var imported = _evidenceService.ImportAndProject(database, evidence, cancellationToken);
            var finalization = imported.Import.Finalization;
            // The evidence is already landed by this point, so the exception only reports that the
            // cursor did not advance.
            if (finalization.Status != "AccountingVerified")
                throw new InvalidDataException($"QBO evidence was preserved but its cursor is held: {finalization.FailureCode ?? finalization.Status}.");

            return new(
                imported.Import.Landing.DatapackImportId,
                evidence.Runs.Sum(run => run.Objects.Count),
                imported.Import.Landing.NewSnapshotCount,
                imported.Import.Landing.StreamOutcomeCount,
                imported.Import.Landing.AttachmentBlobCount,
                finalization.AcceptedCursor,
                QboDesktopEvidenceService.CountRecords(imported.AcceptedProjection),
                imported.Import.AccountingVerification.Checks.Count);
        }
        finally
        {
            TryDelete(root);
        }
    }

    private static async Task ExtractAsync(string archivePath, string destinationRoot, CancellationToken cancellationToken)
    {
        await using var archiveFile = File.OpenRead(archivePath);
        using var archive = new ZipArchive(archiveFile, ZipArchiveMode.Read);
        var canonicalRoot = Path.GetFullPath(destinationRoot) + Path.DirectorySeparatorChar;
        var totalBytes = 0L;
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Entries with an empty Name are directory entries and are skipped.
            if (string.IsNullOrEmpty(entry.Name)) continue;
            if (entry.Length < 0 || entry.Length > MaximumEntryBytes)
                throw new InvalidDataException($"QBO evidence entry '{entry.FullName}' exceeds the supported size boundary.");
            // Sizes are the entries' declared lengths, and checked makes an overflowing sum throw
            // OverflowException instead of wrapping.
            totalBytes = checked(totalBytes + entry.Length);
            if (totalBytes > MaximumEntryBytes)
                throw new InvalidDataException("The expanded QBO evidence window exceeds the supported size boundary.");
            // The resolved path must start with the root plus a separator, so an entry such as
            // ../x, which resolves outside the root, is rejected.
            var target = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
            if (!target.StartsWith(canonicalRoot, StringComparison.Ordinal))
                throw new InvalidDataException("The QBO evidence window contains an unsafe archive path.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using var source = entry.Open();
            // CreateNew throws if the file exists, so two entries with the same path stop the
            // extraction rather than overwrite each other.
            await using var target_ = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            await source.CopyToAsync(target_, cancellationToken);
        }
    }

    /// <summary>
    /// Best-effort cleanup: IO and access errors are swallowed, so a failed delete never replaces
    /// the import's own result or exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
