/*
 * Avalonia user control whose content is defined in paired XAML.
 */
using Avalonia.Controls;
using Jalsavo.App.ViewModels;

namespace Jalsavo.App.Views;

public partial class ItemDetailWorkspaceView : UserControl
{
    public ItemDetailWorkspaceView()
    {
        // Builds the XAML-declared child controls for this view.
        InitializeComponent();
    }
}
