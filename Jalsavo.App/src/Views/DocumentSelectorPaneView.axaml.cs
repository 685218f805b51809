/*
 * Code-behind for an Avalonia user control whose constructor just loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Jalsavo.App.Views;

public partial class DocumentSelectorPaneView : UserControl
{
    public DocumentSelectorPaneView()
    {
        InitializeComponent();
    }
}
