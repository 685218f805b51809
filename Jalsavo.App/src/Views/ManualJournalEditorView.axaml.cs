using Avalonia.Controls;

namespace Jalsavo.App.Views;

public partial class ManualJournalEditorView : UserControl
{
    public ManualJournalEditorView()
    {
        // Loads the paired XAML; compiled bindings expect the LedgerWorkspaceViewModel
        // DataContext.
        InitializeComponent();
    }
}
