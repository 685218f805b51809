/*
 * Holds the contact workspace's selected tab and three filter strings, and relays their changes to
 * the shell view model. Choosing a tab sets SelectedMode, which re-raises Tabs and every
 * Is*Visible flag and then notifies the shell. Each filter setter reports a compatibility change
 * to the shell and, outside a preset, also asks the shell to refresh its filter state.
 * SelectFilter applies a preset to all three filters and refreshes the shell once at the end.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jalsavo.App.ViewModels;

public sealed partial class ContactWorkspaceViewModel : ObservableObject
{
    private readonly MainWindowViewModel _shell;
    /// <summary>
    /// True only while SelectFilter is writing its three filters, so each filter's change handler
    /// skips the per-property shell refresh.
    /// </summary>
    private bool _isApplyingFilterPreset;

    public ContactWorkspaceViewModel(MainWindowViewModel shell)
    {
        _shell = shell;
        _selectedMode = "Summary";
        _roleFilter = "All contacts";
        _activityFilter = "All activity";
        _localStateFilter = "All local states";
    }

    public MainWindowViewModel Shell => _shell;

    public bool IsVisible => _shell.IsContactMasterDetailWorkspaceVisible;

    /// <summary>
    /// Rebuilt on every read, so each tab's selected flag follows the current SelectedMode;
    /// handlers raise Tabs to make bindings read it again.
    /// </summary>
    public IReadOnlyList<WorkspaceTabViewModel> Tabs =>
    [
        Tab("Summary", "Relationship summary"),
        Tab("Contacts", "People and communication"),
        Tab("Addresses", "Postal and physical addresses"),
        Tab("Financial", "Receivables, payables, defaults"),
        Tab("Activity", "Local and source activity"),
        Tab("Documents", "Related documents"),
        Tab("History", "Relationship history")
    ];

    [ObservableProperty]
    private string _selectedMode;

    [ObservableProperty]
    private string _roleFilter;

    [ObservableProperty]
    private string _activityFilter;

    [ObservableProperty]
    private string _localStateFilter;

    partial void OnSelectedModeChanged(string value)
    {
        OnPropertyChanged(nameof(Tabs));
        OnPropertyChanged(nameof(IsSummaryVisible));
        OnPropertyChanged(nameof(IsContactsVisible));
        OnPropertyChanged(nameof(IsAddressesVisible));
        OnPropertyChanged(nameof(IsFinancialVisible));
        OnPropertyChanged(nameof(IsActivityVisible));
        OnPropertyChanged(nameof(IsDocumentsVisible));
        OnPropertyChanged(nameof(IsHistoryVisible));
        _shell.NotifyContactWorkspaceModeChanged();
    }

    public bool IsSummaryVisible => IsMode("Summary");
    public bool IsContactsVisible => IsMode("Contacts");
    public bool IsAddressesVisible => IsMode("Addresses");
    public bool IsFinancialVisible => IsMode("Financial");
    public bool IsActivityVisible => IsMode("Activity");
    public bool IsDocumentsVisible => IsMode("Documents");
    public bool IsHistoryVisible => IsMode("History");

    [RelayCommand]
    private void SelectTab(WorkspaceTabViewModel? tab)
    {
        if (tab is not null)
        {
            SelectedMode = tab.Name;
        }
    }

    [RelayCommand]
    private void SelectFilter(string? filter)
    {
        try
        {
            _isApplyingFilterPreset = true;
            // For example, "Customers" gives role Customers with all local states, "Archived"
            // gives all contacts with "Archived/inactive", and null or any other value resets to
            // all contacts.
            RoleFilter = filter switch
            {
                "Customers" => "Customers",
                "Suppliers" => "Suppliers",
                _ => "All contacts"
            };
            ActivityFilter = "All activity";
            LocalStateFilter = filter == "Archived" ? "Archived/inactive" : "All local states";
        }
        finally
        {
            // Cleared in finally so that an exception from a change handler cannot leave later
            // single-filter edits without a shell refresh.
            _isApplyingFilterPreset = false;
        }
        // A single refresh after all three filters are set replaces the up to three refreshes
        // their setters would otherwise trigger.
        _shell.RefreshContactFilterStateFromWorkspace();
    }

    partial void OnRoleFilterChanged(string value) => NotifyFilterChanged();
    partial void OnActivityFilterChanged(string value) => NotifyFilterChanged();
    partial void OnLocalStateFilterChanged(string value) => NotifyFilterChanged();

    /// <summary>
    /// IsVisible reads shell state that this class does not observe, so this re-raises it along
    /// with Tabs when that state moves.
    /// </summary>
    internal void NotifyChanged()
    {
        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(Tabs));
    }

    private void NotifyFilterChanged()
    {
        // The compatibility notice is sent on every filter change, including those made during a
        // preset.
        _shell.NotifyContactFilterCompatibilityChanged();
        if (!_isApplyingFilterPreset)
        {
            _shell.RefreshContactFilterStateFromWorkspace();
        }
    }

    /// <summary>
    /// Ordinal and case-sensitive: a mode of "summary" matches no tab, so every Is*Visible flag is
    /// false.
    /// </summary>
    private bool IsMode(string mode) => string.Equals(SelectedMode, mode, StringComparison.Ordinal);

    private WorkspaceTabViewModel Tab(string name, string detail) =>
        new(name, name, IsMode(name), detail);
}
