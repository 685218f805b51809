namespace Jalsavo.App.ViewModels;

/// <summary>
/// Stands in for MainWindowViewModel.Datapack.cs while the company file's datapack importer is
/// out of the build: the choice is refused with a message and no file is created.
/// </summary>
public partial class MainWindowViewModel
{
    private Task CreateCompanyFromDatapackAsync(string path, string datapackPath, string companyName)
    {
        StartScreenStatus = $"{Path.GetFileName(datapackPath)} was not imported: the datapack importer is not in this build yet.";
        return Task.CompletedTask;
    }
}
