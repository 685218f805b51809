/*
 * Reads a QBO evidence window from a folder, lands it in a local company file and loads the
 * accepted projection. ImportIntoCompanyFileAsync picks or creates the company file and opens a
 * sync run. It then calls ImportAndProject, which imports and verifies the window before loading
 * the projection. Finally it completes or fails the run depending on whether finalization reached
 * AccountingVerified. The reader and importer are built with new() when the caller supplies none.
 */
using Jalsavo.Application.SourceEvidence;
using Jalsavo.Import.Qbo;
using Jalsavo.Persistence.Sqlite;
using System.Text.Json;

namespace Jalsavo.App.Services;

/// <summary>
/// Returned to the UI: the opened database, its header, the accepted projection and a one-line
/// status message for the user.
/// </summary>
public sealed record QboDesktopImportOutcome(
    LocalCompanyFileDatabase Database,
    LocalCompanyFileHeader Header,
    CanonicalSourceEvidenceProjection AcceptedProjection,
    string Status);

public sealed class QboDesktopEvidenceService(QboEvidenceWindowReader? reader = null, QboEvidencePersistenceImporter? importer = null)
{
    private readonly QboEvidenceWindowReader _reader = reader ?? new();
    private readonly QboEvidencePersistenceImporter _importer = importer ?? new();

    /// <summary>
    /// Returns false only when manifest.json is missing, and true only when sourceDialect is
    /// exactly the string qbo (case-sensitive). Malformed JSON, or a sourceDialect that is neither
    /// a string nor null, throws instead of returning false.
    /// </summary>
    public static async Task<bool> IsQboEvidenceWindowAsync(string rootPath, CancellationToken cancellationToken = default)
    {
        var manifestPath = Path.Combine(rootPath, "manifest.json");
        if (!File.Exists(manifestPath)) return false;
        await using var stream = File.OpenRead(manifestPath);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        return document.RootElement.TryGetProperty("sourceDialect", out var value) &&
               string.Equals(value.GetString(), "qbo", StringComparison.Ordinal);
    }

    public async Task<QboEvidenceWindowReadResult> ReadAsync(string rootPath, CancellationToken cancellationToken = default) =>
        await _reader.ReadAsync(rootPath, cancellationToken);

    /// <summary>
    /// Import and verification run first, so the projection is read from the database after this
    /// window has been landed.
    /// </summary>
    public QboDesktopEvidenceImportResult ImportAndProject(LocalCompanyFileDatabase database, QboEvidenceWindowReadResult window, CancellationToken cancellationToken = default)
    {
        var imported = _importer.ImportAndVerify(database, window, cancellationToken);
        var projection = _importer.LoadAcceptedProjection(database);
        return new(imported, projection);
    }

    /// <summary>
    /// A non-blank openCompanyFilePath is used as is. Otherwise selectCompanyFileAsync gets the
    /// company name and default file name, and a null or blank answer returns null. For realm ref
    /// 123, the name is QuickBooks 123 and the default file is quickbooks-123.jalsavo.
    /// </summary>
    public async Task<QboDesktopImportOutcome?> ImportIntoCompanyFileAsync(
        string rootPath,
        string? openCompanyFilePath,
        Func<string, string, Task<string?>> selectCompanyFileAsync,
        CancellationToken cancellationToken = default)
    {
        var window = await ReadAsync(rootPath, cancellationToken);
        var companyName = $"QuickBooks {window.SourceOrganisationRef}";
        var defaultFileName = $"{Slug(companyName)}.jalsavo";
        var selected = !string.IsNullOrWhiteSpace(openCompanyFilePath)
            ? openCompanyFilePath
            : await selectCompanyFileAsync(companyName, defaultFileName);
        if (string.IsNullOrWhiteSpace(selected)) return null;

        var database = new LocalCompanyFileDatabase(selected);
        // A missing database is created with the fixed AU settings. An existing one must pass the
        // datapack compatibility check before any sync run is begun.
        if (!File.Exists(database.DatabasePath))
            database.OpenOrCreate(companyName, Slug(companyName), "AU", "AUD", 7, "AU-GST");
        else
        {
            database.OpenExisting();
            CompanyEvidenceImportPolicy.EnsureCompatible(database, CompanyEvidenceImportKind.Datapack);
        }

        // The window is recorded as a completed sync run of the company, so the accounting gate
        // advances that run's accepted cursor and the Sync workspace shows the window's sync.
        var syncState = new GardeVoEvidenceSyncStateStore(database.DatabasePath);
        var organisationId = database.GetHeader().CompanyGuid;
        var run = await syncState.BeginRunAsync(organisationId, window.AttachmentId, window.ExportMode, string.IsNullOrEmpty(window.WindowStartCursor) ? null : window.WindowStartCursor, DateTime.UtcNow, cancellationToken);
        var result = ImportAndProject(database, window, cancellationToken);
        // Only AccountingVerified completes the run with the accepted cursor and datapack import
        // id. Any other status fails the run, recording the failure code, or the status when the
        // code is null.
        await (result.Import.Finalization.Status == "AccountingVerified"
            ? syncState.CompleteRunAfterVerifiedCursorAdvanceAsync(run.RunId, organisationId, result.Import.Finalization.AcceptedCursor, Guid.Empty, result.Import.Landing.DatapackImportId, DateTime.UtcNow, cancellationToken)
            : syncState.FailRunAsync(run.RunId, result.Import.Finalization.FailureCode ?? result.Import.Finalization.Status, "The QBO accounting gate held the window's cursor.", DateTime.UtcNow, cancellationToken));
        var status = result.Import.Finalization.Status == "AccountingVerified"
            ? $"Imported and verified {window.Runs.Count:N0} QBO run(s); accepted cursor advanced."
            : $"Imported QBO evidence, but the cursor is held: {result.Import.Finalization.FailureCode ?? result.Import.Finalization.Status}.";
        return new(database, database.GetHeader(), result.AcceptedProjection, status);
    }

    public CanonicalSourceEvidenceProjection LoadAcceptedProjection(LocalCompanyFileDatabase database) => _importer.LoadAcceptedProjection(database);

    /// <summary>
    /// Sum of the ten collection counts in the projection.
    /// </summary>
    public static int CountRecords(CanonicalSourceEvidenceProjection projection) =>
        projection.Contacts.Count + projection.Accounts.Count + projection.Items.Count + projection.Documents.Count +
        projection.Settlements.Count + projection.TrackingDimensions.Count + projection.TaxComponents.Count +
        projection.BankTransactions.Count + projection.Reports.Count + projection.UnmappedEvidence.Count;

    /// <summary>
    /// Lowercases the value, turns each non-letter, non-digit into a hyphen and trims hyphens from
    /// both ends. Adjacent separators stay doubled, so "A  B" gives a--b.
    /// </summary>
    private static string Slug(string value) => string.Concat(value.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-')).Trim('-');
}

public sealed record QboDesktopEvidenceImportResult(
    QboEvidenceVerifiedImportResult Import,
    CanonicalSourceEvidenceProjection AcceptedProjection);
