/*
 * A user control whose content comes entirely from its companion XAML, loaded when constructed.
 */
using Jalsavo.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Jalsavo.App.Views;

public partial class DocumentWorkspaceHeaderView : UserControl
{
    public DocumentWorkspaceHeaderView()
    {
        // Without this call the control stays empty, since nothing else here builds its children.
        AvaloniaXamlLoader.Load(this);
    }
}
