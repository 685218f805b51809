using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Jalsavo.App.Views;

public partial class DocumentDetailWorkspaceView : UserControl
{
    public DocumentDetailWorkspaceView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the paired markup; the layout exists only after this call.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
