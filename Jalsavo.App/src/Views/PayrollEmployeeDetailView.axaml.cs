/*
 * Code-behind for an Avalonia user control whose contents come from its paired XAML.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia;
using Avalonia.Controls.Templates;
using Avalonia.Styling;
using Avalonia.Media;
using Avalonia.Interactivity;

namespace Jalsavo.App.Views;

public partial class PayrollEmployeeDetailView : UserControl {
    public PayrollEmployeeDetailView() {
        InitializeComponent();
    }

    /// <summary>
    /// Populates this instance from the XAML resource tied to its type.
    /// </summary>
    private void InitializeComponent() {
        AvaloniaXamlLoader.Load(this);
    }
}
