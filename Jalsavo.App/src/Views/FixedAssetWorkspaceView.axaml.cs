/*
 * Avalonia user control whose constructor only loads its paired XAML markup.
 */
using Avalonia.Controls;

namespace Jalsavo.App.Views;

public partial class FixedAssetWorkspaceView : UserControl
{
    public FixedAssetWorkspaceView()
    {
        InitializeComponent();
    }
}
