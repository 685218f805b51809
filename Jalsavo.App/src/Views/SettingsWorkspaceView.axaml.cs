using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Jalsavo.App.Views;

public partial class SettingsWorkspaceView : UserControl
{
    public SettingsWorkspaceView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing unless the DataContext is SettingsWorkspaceViewModel.
    /// </summary>
    private void OnOpenConnections(object? sender, RoutedEventArgs e)
    {
        // Navigate into one of the consolidated workspaces from its landing page.
        if (DataContext is not ViewModels.SettingsWorkspaceViewModel vm) return;
        // The "Sync:Connections" key must match a section key MainWindowViewModel recognises, or
        // the switch has no target.
        vm.SetCurrentSection("Sync:Connections");
    }
}
