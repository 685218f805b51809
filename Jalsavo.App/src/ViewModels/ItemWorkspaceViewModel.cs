/*
 * Binds one item workspace view to state kept on the main window ViewModel. Only the two filter
 * strings are stored here, and every other property and command reads or writes through the shell.
 * The forwarded properties raise no change events of their own, so NotifyChanged or
 * NotifyVisibilityChanged must be called after the shell's underlying state changes. Filter edits
 * flow the other way, through the generated change hooks back to the shell.
 */
using System.Collections.Generic;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// The shell ViewModel remains the workflow facade while this type owns one
/// workspace's filter and pagination bindings.
/// </summary>
public sealed partial class ItemWorkspaceViewModel : ObservableObject
{
    private readonly MainWindowViewModel shell;

    [ObservableProperty]
    private string scopeFilter;

    [ObservableProperty]
    private string localStateFilter;

    /// <summary>
    /// Both filters start at their "All ..." labels. The backing fields are set directly, so no
    /// generated change hook fires and the shell is not refreshed during construction.
    /// </summary>
    public ItemWorkspaceViewModel(MainWindowViewModel shell)
    {
        this.shell = shell;
        scopeFilter = "All items";
        localStateFilter = "All local states";
    }

    public MainWindowViewModel Shell => shell;

    public bool IsVisible => shell.CanUseItemWorkspaceFilter;

    public string Heading => shell.CurrentSection.Heading;

    public string Description => shell.CurrentSection.Description;

    public string SearchText
    {
        get => shell.SearchText;
        set => shell.SearchText = value;
    }

    public IReadOnlyList<string> ScopeFilters => shell.ItemMasterScopeFilters;

    public IReadOnlyList<string> LocalStateFilters => shell.ItemMasterLocalStateFilters;

    public IReadOnlyList<WorkItemRowViewModel> PageRows => shell.CurrentSectionPageRows;

    public WorkItemRowViewModel? SelectedRow
    {
        get => shell.SelectedWorkItemRow;
        set => shell.SelectedWorkItemRow = value;
    }

    public string PageSummary => shell.WorkItemPageSummary;

    public string PageContext => shell.WorkItemPageContext;

    public bool CanPreviousPage => shell.CanPreviousWorkItemPage;

    public bool CanNextPage => shell.CanNextWorkItemPage;

    public IRelayCommand PreviousPageCommand => shell.PreviousWorkItemPageCommand;

    public IRelayCommand NextPageCommand => shell.NextWorkItemPageCommand;

    public string PrimaryActionLabel => shell.CurrentSectionPrimaryActionLabel;

    public bool IsPrimaryActionVisible => shell.IsCurrentSectionPrimaryActionEnabled;

    public IRelayCommand RunPrimaryActionCommand => shell.RunPrimaryActionCommand;

    /// <summary>
    /// Raises change events for the forwarded values the view must re-read, but not for IsVisible,
    /// the filter lists or the commands. IsVisible is announced separately through
    /// NotifyVisibilityChanged.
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

    partial void OnScopeFilterChanged(string value) => NotifyFilterChanged();

    partial void OnLocalStateFilterChanged(string value) => NotifyFilterChanged();

    /// <summary>
    /// The shell is told about filter compatibility first and then refreshes its item master filter
    /// state from this workspace's current values.
    /// </summary>
    private void NotifyFilterChanged()
    {
        shell.NotifyItemFilterCompatibilityChanged();
        shell.RefreshItemMasterFilterStateFromWorkspace();
    }
}
