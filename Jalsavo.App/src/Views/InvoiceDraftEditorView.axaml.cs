using Avalonia.Controls;

namespace Jalsavo.App.Views;

/// <summary>
/// The invoice and bill draft editor, shown over the shell while the draft modal is open.
/// </summary>
public partial class InvoiceDraftEditorView : UserControl
{
    public InvoiceDraftEditorView()
    {
        InitializeComponent();
    }
}
