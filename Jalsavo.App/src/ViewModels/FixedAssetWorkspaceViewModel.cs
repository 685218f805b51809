/*
 * Presents the fixed-asset workspace as a thin view over the main window view model. Every
 * property and command reads or writes the shell's current section, paging, search and selection
 * state, so this class keeps none of its own. Because these values change on the shell, bindings
 * update only when NotifyChanged or NotifyVisibilityChanged is called. Visibility is raised
 * separately from the rest.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jalsavo.App.ViewModels;

public sealed class FixedAssetWorkspaceViewModel : ObservableObject
{
    private MainWindowViewModel _shell;

    public FixedAssetWorkspaceViewModel(MainWindowViewModel shell)
    {
        _shell = shell;
    }

    public MainWindowViewModel Shell => _shell;

    /// <summary>
    /// True for any fixed-asset section except the one whose workspace key equals "Fixed
    /// Assets:Asset Reports" exactly, compared case-sensitively.
    /// </summary>
    public bool IsVisible =>
        _shell.CurrentSection.IsFixedAssetSurface
        && !string.Equals(_shell.CurrentSection.WorkspaceKey, "Fixed Assets:Asset Reports", StringComparison.Ordinal);

    public string Heading => _shell.CurrentSection.Heading;

    public string Description => _shell.CurrentSection.Description;

    /// <summary>
    /// Writes go straight to the shell; this class raises no change notification for them by
    /// itself.
    /// </summary>
    public string SearchText
    {
        get => _shell.SearchText;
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
    /// Leaves out IsVisible and the commands, which are fetched from the shell on every read.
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

    internal void NotifyVisibilityChanged()
    {
        OnPropertyChanged(nameof(IsVisible));
    }
}
