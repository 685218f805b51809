/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Jalsavo.App.Views;

public partial class ItemWorkspaceView : UserControl
{
    public ItemWorkspaceView()
    {
        // Builds the child controls declared in the paired XAML.
        InitializeComponent();
    }
}
