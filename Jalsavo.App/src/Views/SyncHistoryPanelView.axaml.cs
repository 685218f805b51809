/*
 * Avalonia user control whose constructor builds its visual tree from the paired XAML markup.
 */
using Avalonia.Controls;

namespace Jalsavo.App.Views;

public partial class SyncHistoryPanelView : UserControl
{
    public SyncHistoryPanelView()
    {
        InitializeComponent();
    }
}
