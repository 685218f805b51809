/*
 * Avalonia user control whose constructor loads the layout from its paired XAML file.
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
