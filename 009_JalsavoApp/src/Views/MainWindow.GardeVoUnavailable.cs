using Avalonia.Controls;
using Jalsavo.Domain.Integration;

namespace Jalsavo.App.Views;

/// <summary>
/// Stands in for MainWindow.GardeVoDialog.cs while the GardeVo connection dialog is out of the
/// build: nothing is imported, so a new company file made for GardeVo is removed again.
/// </summary>
public partial class MainWindow : Window
{
    private Task<bool> ShowGardeVoBridgeConnectionDialogAsync(string companyName, string path, Guid companyGuid, JalsavoSourceDialect dialect) =>
        Task.FromResult(false);
}
