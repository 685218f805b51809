/*
 * Avalonia user control whose constructor only loads its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace Jalsavo.App.Views;

public partial class ReferenceDetailWorkspaceView : UserControl
{
    public ReferenceDetailWorkspaceView()
    {
        // Builds the child controls declared in the markup.
        InitializeComponent();
    }
}
