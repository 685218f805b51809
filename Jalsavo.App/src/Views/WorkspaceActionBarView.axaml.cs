/*
 * Avalonia user control with no logic of its own; its constructor loads the XAML paired with this
 * class.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Jalsavo.App.Views;

public partial class WorkspaceActionBarView : UserControl
{
    public WorkspaceActionBarView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
