/*
 * Loads the XAML layout, then gives the two named lists code-built item templates.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace Jalsavo.App.Views;

public partial class DocumentDetailWorkspaceView : UserControl
{
    public DocumentDetailWorkspaceView()
    {
        // This must run first, because the named lists exist only after the XAML loads.
        InitializeComponent();
        // The template ignores its data item and builds a fresh row for each entry.
        this.FindControl<ItemsControl>("DetailRowsList")!.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildDetailRow());
        this.FindControl<ItemsControl>("WriteOffRowsList")!.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ViewBuilder.BuildViewTree(null!));
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
