/*
 * Builds the main window from a services object, which is either a default instance or one passed
 * in, and creates the GardeVo import service from that same object. A browse button lets the user
 * pick one GardeVo data file and writes its local path into the GardeVo pane's human-import model.
 */
using Jalsavo.App.Models;
using Jalsavo.App.Services;
using Jalsavo.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Threading;

namespace Jalsavo.App.Views;

public partial class MainWindow : Window
{
    private static readonly HttpClient UpdateHttpClient = new();

    public MainWindow() : this(new MainWindowServices())
    {
    }

    internal MainWindow(MainWindowServices services)
    {
        AppServices = services;
        Services = services;
        Controls = new ImportGardeVoService(services);
        // The client is static, so this 30-second timeout is shared by every window instance.
        UpdateHttpClient.Timeout = TimeSpan.FromSeconds(30);
        InitializeComponent();
    }

    public MainWindowServices Services { get; }

    public ImportGardeVoService Controls { get; }

    private async void BrowseFileButton_OnClick(object? sender, RoutedEventArgs e)
    {
        var storageProvider = GetTopLevel(this)?.StorageProvider;
        if (storageProvider is null)
            return;

        var results = await storageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Select GardeVo data file",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new Avalonia.Platform.Storage.FilePickerFileType("GardeVo workbook/CSV")
                {
                    // Both workbook and CSV extensions are offered, and the All filter after this
                    // one lets any file be chosen.
                    Patterns = ["*.csv", "*.txt", "*.xls", "*.xlsx", "*.xlsm"]
                },
                Avalonia.Platform.Storage.FilePickerFileTypes.All
            ]
        });

        var file = results.FirstOrDefault();
        // A cancelled picker returns no results, so file is null and nothing is assigned. The cast
        // requires the pane's DataContext to be a GardeVoPane, or it throws InvalidCastException.
        if (!string.IsNullOrWhiteSpace(file?.Path.LocalPath))
            ((ImportGardeVoViewModel.GardeVoPane)GardeVoPane.DataContext!).HumanImport.FilePath = file.Path.LocalPath;
    }
}
