/*
 * Avalonia user control whose constructor just loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Jalsavo.App.Views;

public partial class GenericWorkspaceView : UserControl
{
    public GenericWorkspaceView()
    {
        // Controls defined in the markup exist only after this call.
        InitializeComponent();
    }
}
