/*
 * Constructs the settings workspace control, loading its XAML-declared layout through
 * InitializeComponent.
 */
using Jalsavo.App.ViewModels;
using Avalonia.Controls;

namespace Jalsavo.App.Views;

public partial class SettingsWorkspaceView : UserControl
{
    public SettingsWorkspaceView()
    {
        InitializeComponent();
    }
}
