/*
 * Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Jalsavo.App.Views;

public partial class SalesPurchaseReportWorkspaceView : UserControl
{
    public SalesPurchaseReportWorkspaceView()
    {
        InitializeComponent();
    }
}
