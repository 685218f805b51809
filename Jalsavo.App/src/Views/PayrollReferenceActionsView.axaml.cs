/*
 * Code-behind for an Avalonia user control that only loads its markup.
 */
using Avalonia.Controls;

namespace Jalsavo.App.Views;

public partial class PayrollReferenceActionsView : UserControl
{
    public PayrollReferenceActionsView()
    {
        InitializeComponent();
    }
}
