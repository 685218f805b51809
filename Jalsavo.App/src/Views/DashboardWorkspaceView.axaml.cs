/*
 * Builds the dashboard workspace user control by loading its XAML-defined layout at construction.
 */
using System.Diagnostics.CodeAnalysis;

using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace Jalsavo.App.Views;

public partial class DashboardWorkspaceView : UserControl
{
    public DashboardWorkspaceView()
    {
        InitializeComponent();
    }

}
