/*
 * Builds a new company file from either a Jalsavo datapack folder or a QBO evidence window folder
 * and then opens it. Each path catches IO, data, operation and JSON failures, deletes any company
 * file already written, and shows the error on the start screen. The datapack path creates the
 * database before importing into it. The QBO path lets the import service ask for the file
 * location through a callback.
 */
using Jalsavo.App.Services;
using Jalsavo.Domain.Integration;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Creating a company from a Jalsavo datapack folder or a QBO evidence window folder.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// The database is opened or created before the import, so a failed import leaves a file that
    /// has to be removed.
    /// </summary>
    private async Task CreateCompanyFromDatapackAsync(string path, string datapackPath, string companyName)
    {
        var database = new LocalCompanyFileDatabase(path);
        database.OpenOrCreate(companyName, Slug(companyName));
        try
        {
            var result = await new JalsavoDatapackPersistenceImporter().ImportAsync(database, datapackPath);
            database.UpdateCompanyName(SafeText(LoadCompanyImport(database)?.Metadata?.CompanyName, companyName));
            StartScreenStatus = $"Imported {result.SnapshotCount:N0} snapshot(s) from {Path.GetFileName(datapackPath)}: {result.NewEntitySnapshotCount:N0} records, {result.NewStreamOutcomeCount:N0} stream outcomes, {result.NewFieldCoverageCount:N0} field coverage rows.";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or System.Text.Json.JsonException)
        {
            // The database is disposed first so its file is closed before it is deleted.
            database.Dispose();
            DeleteCompanyFileFromDisk(path);
            StartScreenStatus = $"{Path.GetFileName(datapackPath)} is not a datapack Jalsavo can import: {exception.Message}";
            return;
        }

        // The import summary is kept before the file opens, in case opening changes
        // StartScreenStatus. The saved summary then becomes the work-item guidance.
        var status = StartScreenStatus;
        OpenCompanyFileAtPath(path, false);
        WorkItemWorkflowGuidance = status;
    }

    /// <summary>
    /// A folder whose manifest names a QBO evidence window is verified and persisted in a new
    /// company file, which then opens; false for any other folder or file.
    /// </summary>
    private async Task<bool> CreateCompanyFromQboWindowAsync(string windowPath)
    {
        // The path-choosing callback sets this, so the catch block deletes a file only if a
        // location was chosen.
        string? path = null;
        try
        {
            if (!await QboDesktopEvidenceService.IsQboEvidenceWindowAsync(windowPath))
            {
                return false;
            }

            var outcome = await new QboDesktopEvidenceService().ImportIntoCompanyFileAsync(windowPath, null,
                async (companyName, _) => path = await ChooseNewCompanyFileAsync(companyName));
            if (outcome is null)
            {
                // A null outcome still returns true, because the folder was recognised as a QBO
                // window even though no file opened.
                return true;
            }

            // The QBO dialect makes the workspaces show the window's projection.
            outcome.Database.AssignSourceDialect(JalsavoSourceDialect.QuickBooksOnline);
            OpenCompanyFileAtPath(outcome.Database.DatabasePath, false);
            WorkItemWorkflowGuidance = outcome.Status;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or System.Text.Json.JsonException)
        {
            if (path is not null)
            {
                DeleteCompanyFileFromDisk(path);
            }

            StartScreenStatus = $"{Path.GetFileName(windowPath)} is not a QBO evidence window Jalsavo can import: {exception.Message}";
        }

        // This is also true after the catch runs, even when the failure came from the window check
        // itself.
        return true;
    }
}
