using Jalsavo.Import.GardeVo;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// The company's imported evidence as one backup: its imported XML, or for a company made from a
/// datapack the backup set its current entity snapshots project.
/// </summary>
public partial class MainWindowViewModel
{
    private static GardeVoImportResult? LoadCompanyImport(LocalCompanyFileDatabase database)
    {
        if (database.GetLatestImportBatch() is { } batch)
        {
            return DemoAccountingWorkspace.LoadImportResultFromRawXml(batch.RawXml, batch.SourceFileName, batch.SourceChecksumSha256);
        }

        return database.LoadCurrentTemporalProjection() is { } projection
            ? DemoAccountingWorkspace.LoadImportResultFromRawXml(projection.RawXml, projection.SourceFileName, projection.SourceChecksumSha256)
            : null;
    }
}
