using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Creating a company from a Jalsavo datapack folder.
/// </summary>
public partial class MainWindowViewModel
{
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
            database.Dispose();
            DeleteCompanyFileFromDisk(path);
            StartScreenStatus = $"{Path.GetFileName(datapackPath)} is not a datapack Jalsavo can import: {exception.Message}";
            return;
        }

        var status = StartScreenStatus;
        OpenCompanyFileAtPath(path, false);
        WorkItemWorkflowGuidance = status;
    }
}
