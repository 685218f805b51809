/*
 * Shows the stored source reports only while a company file is open and the shell's current
 * section is the evidence source reports workspace. It follows the shell view model's property
 * changes while attached and stops on leaving the visual tree. Each refresh builds a fresh inner
 * view model, or an empty one with an error message if reading fails.
 */
using Jalsavo.App.ViewModels;
using Jalsavo.Persistence.Sqlite;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.ComponentModel;

namespace Jalsavo.App.Views;

public partial class SourceReportsWorkspaceView : UserControl
{
    private MainWindowViewModel? _shell;

    public SourceReportsWorkspaceView()
    {
        InitializeComponent();
        IsVisible = false;
        DataContextChanged += (_, _) => Attach();
        AttachedToVisualTree += (_, _) => Attach();
        DetachedFromVisualTree += (_, _) => Detach();
    }

    private void Attach()
    {
        // Detaching first keeps one subscription when both attach events fire.
        Detach();
        _shell = DataContext as MainWindowViewModel;
        if (_shell is not null)
        {
            _shell.PropertyChanged += Changed;
            Refresh();
        }
    }

    private void Detach()
    {
        if (_shell is not null) _shell.PropertyChanged -= Changed;
        _shell = null;
        ContentRoot.DataContext = null;
    }

    private void Changed(object? sender, PropertyChangedEventArgs e)
    {
        // Only these properties affect visibility or data.
        if (e.PropertyName is nameof(MainWindowViewModel.CurrentSection) or nameof(MainWindowViewModel.CompanyFileLocation) or nameof(MainWindowViewModel.IsCompanyOpen))
            Refresh();
    }

    private void Refresh()
    {
        IsVisible = _shell?.IsCompanyOpen == true && _shell.CurrentSection?.WorkspaceKey == "Evidence:Source reports";
        // Clearing drops the old report list while hidden.
        if (!IsVisible) { ContentRoot.DataContext = null; return; }
        try
        {
            // _shell is non-null here, since visibility required it.
            var db = new LocalCompanyFileDatabase(_shell!.CompanyFileLocation);
            ContentRoot.DataContext = new SourceReportsWorkspaceViewModel(db.LoadStoredSourceReports(), _shell.SetCurrentSection);
        }
        catch (Exception ex) { ContentRoot.DataContext = new SourceReportsWorkspaceViewModel([], _shell!.SetCurrentSection, $"Could not read saved reports: {ex.Message}"); }
    }
}
