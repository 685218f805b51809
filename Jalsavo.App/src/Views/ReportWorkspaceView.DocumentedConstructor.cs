using Avalonia.Controls;
using Jalsavo.App.ViewModels;

namespace Jalsavo.App.Views;

/// <summary>
/// Report workspace — a column chooser strip + a flexible grid in a dark
/// slate container.
///
/// Filter ribbon (theme, row-depth, period, view mode) is owned by the
/// unified <see cref="FilterRibbonHost"/> in the shell chrome, so this
/// view no longer renders an inline filter strip.
/// </summary>
public partial class ReportWorkspaceView : UserControl
{
    /// <summary>
    /// The parameterless constructor lets the Avalonia XAML loader and previewer create this view.
    /// </summary>
    public ReportWorkspaceView()
    {
        // Loads the markup; named controls are unavailable until this runs.
        InitializeComponent();
    }
}
