/*
 * Avalonia user control whose constructor loads its XAML-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace Jalsavo.App.Views;

public partial class PayrollListRowView : UserControl
{
    public PayrollListRowView()
    {
        InitializeComponent();
    }
}
