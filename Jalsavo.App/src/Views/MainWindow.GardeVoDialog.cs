using Avalonia.Controls;
using Jalsavo.App.ViewModels;
using Jalsavo.Domain.Integration;

namespace Jalsavo.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows the GardeVo connection dialog for a company file; true when it imported a
    /// downloaded datapack into the file.
    /// </summary>
    private async Task<bool> ShowGardeVoBridgeConnectionDialogAsync(string companyName, string path, Guid companyGuid, JalsavoSourceDialect dialect)
    {
        var dialogViewModel = GardeVoBridgeConnectionDialogViewModel.CreateLive(companyName, path, companyGuid, dialect);
        await new GardeVoBridgeConnectionDialogView { DataContext = dialogViewModel }.ShowDialog(this);
        return dialogViewModel.WasDownloadedDatapackImported;
    }
}
