/*
 * Exposes the shell's current-section state to a projects workspace view. Reads, search text, row
 * selection, paging and the primary action are forwarded to MainWindowViewModel, and this class
 * keeps no copies of its own. Because nothing here watches the shell, its owner must call
 * NotifyChanged after section, page or selection state changes, and NotifyVisibilityChanged when
 * the current section switches.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Projects and engagements workspace.
/// </summary>
public sealed class ProjectWorkspaceViewModel : ObservableObject
{
    private readonly MainWindowViewModel _shell;

    public ProjectWorkspaceViewModel(MainWindowViewModel shell) => _shell = shell;

    public MainWindowViewModel Shell => _shell;
    /// <summary>
    /// Visible only on project surfaces. The project-reports workspace is excluded by an ordinal,
    /// case-sensitive comparison of its key.
    /// </summary>
    public bool IsVisible => _shell.CurrentSection.IsProjectSurface &&
        !string.Equals(_shell.CurrentSection.WorkspaceKey, "Projects:Project Reports", StringComparison.Ordinal);

    public string Heading => _shell.CurrentSection.Heading;
    public string Description => _shell.CurrentSection.Description;

    public string SearchText
    {
        get => _shell.SearchText;
        // The write goes straight to the shell and this setter raises no notification itself, so
        // the view hears of the change only through NotifyChanged.
        set => _shell.SearchText = value;
    }

    public IReadOnlyList<WorkItemRowViewModel> PageRows => _shell.CurrentSectionPageRows;

    public WorkItemRowViewModel? SelectedRow
    {
        get => _shell.SelectedWorkItemRow;
        set => _shell.SelectedWorkItemRow = value;
    }

    public string PageSummary => _shell.WorkItemPageSummary;
    public string PageContext => _shell.WorkItemPageContext;
    public bool CanPreviousPage => _shell.CanPreviousWorkItemPage;
    public bool CanNextPage => _shell.CanNextWorkItemPage;
    public IRelayCommand PreviousPageCommand => _shell.PreviousWorkItemPageCommand;
    public IRelayCommand NextPageCommand => _shell.NextWorkItemPageCommand;
    public string PrimaryActionLabel => _shell.CurrentSectionPrimaryActionLabel;
    public bool IsPrimaryActionVisible => _shell.IsCurrentSectionPrimaryActionEnabled;
    public IRelayCommand RunPrimaryActionCommand => _shell.RunPrimaryActionCommand;

    /// <summary>
    /// IsVisible is left out here and raised separately by NotifyVisibilityChanged. The command
    /// properties are never re-announced.
    /// </summary>
    internal void NotifyChanged()
    {
        OnPropertyChanged(nameof(Heading));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(PageRows));
        OnPropertyChanged(nameof(SelectedRow));
        OnPropertyChanged(nameof(PageSummary));
        OnPropertyChanged(nameof(PageContext));
        OnPropertyChanged(nameof(CanPreviousPage));
        OnPropertyChanged(nameof(CanNextPage));
        OnPropertyChanged(nameof(PrimaryActionLabel));
        OnPropertyChanged(nameof(IsPrimaryActionVisible));
    }

    internal void NotifyVisibilityChanged() => OnPropertyChanged(nameof(IsVisible));
}
