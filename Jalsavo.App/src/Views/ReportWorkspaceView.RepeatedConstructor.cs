/*
 * Constructs the report workspace view, loading its XAML-declared controls through the generated
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace Jalsavo.App.Views;

public partial class ReportWorkspaceView : UserControl
{
    public ReportWorkspaceView()
    {
        InitializeComponent();
    }
}
