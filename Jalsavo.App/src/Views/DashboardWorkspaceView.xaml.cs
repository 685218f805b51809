/*
 * Avalonia user control whose constructor just loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Jalsavo.App.ViewModels;

namespace Jalsavo.App.Views;

public partial class DashboardWorkspaceView : UserControl
{
    public DashboardWorkspaceView()
    {
        InitializeComponent();
    }
}
