/*
 * User control whose only code builds its content from the paired markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Jalsavo.App.ViewModels;

namespace Jalsavo.App.Views;

public partial class ContactWorkspaceView : UserControl
{
    public ContactWorkspaceView()
    {
        // Without this call, the control shows nothing that its markup defines.
        AvaloniaXamlLoader.Load(this);
    }
}
