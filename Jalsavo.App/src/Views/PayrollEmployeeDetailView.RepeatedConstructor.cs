/*
 * Creates the Avalonia user control and loads its markup-declared layout when constructed.
 */
using Avalonia.Controls;

namespace Jalsavo.App.Views;

public partial class PayrollEmployeeDetailView : UserControl
{
    public PayrollEmployeeDetailView()
    {
        InitializeComponent();
    }
}
