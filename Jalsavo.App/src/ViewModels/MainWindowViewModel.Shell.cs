/*
 * The main window keeps its sections in a dictionary keyed "Module" or "Module:Page", alongside
 * the navigation rail items, search, paging of the current section's rows in pages of 14, and the
 * pane width arithmetic. LoadWorkspace replaces the sections and the rail, then opens the
 * dashboard. SetCurrentSection resolves a key, resets search and page, marks the rail selection
 * and refills the page. Changes to the search text and the page number both lead to
 * RefreshCurrentSectionPage, which rebuilds the visible rows. Because the paging properties are
 * computed getters with no backing field, it also raises their change notifications.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.Application.Composition;
using Jalsavo.Domain.Integration;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// The shell's sections, navigation rail, search and work-item paging.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// Pane widths read and adjusted by RecalculateShellRailWidths and UpdateShellRailMetrics.
    /// </summary>
    private const double SelectorPaneDefaultWidth = 360d;
    private const double SelectorPaneMinWidth = 240d;
    /// <summary>
    /// A context rail at this width counts as hidden and is not clamped to its minimum.
    /// </summary>
    private const double HiddenContextRailWidth = 0d;
    private const double ContextRailMinWidth = 220d;
    private const double WorkspaceNavigationRailExpandedWidth = 240d;
    private const double WorkspaceNavigationRailCollapsedWidth = 64d;
    private const double WorkspaceMinimumWidth = 420d;
    /// <summary>
    /// Rows per page: 30 filtered rows make 3 pages, the last holding 2.
    /// </summary>
    private const int WorkItemPageSize = 14;

    /// <summary>
    /// Ordinal, case-sensitive keys; LoadWorkspace replaces the whole dictionary.
    /// </summary>
    private Dictionary<string, WorkspaceSectionViewModel> _sections = new(StringComparer.Ordinal);
    /// <summary>
    /// Both workspaces are created on first read. RefreshCurrentSectionPage notifies them only once
    /// they exist, while SetCurrentSection creates them.
    /// </summary>
    private FixedAssetWorkspaceViewModel? _fixedAssetWorkspace;
    private ProjectWorkspaceViewModel? _projectWorkspace;

    [ObservableProperty] private WorkspaceSectionViewModel? _currentSection;
    [ObservableProperty] private string _currentSectionKey = string.Empty;
    /// <summary>
    /// The width left after the rail, selector pane and context rail, never below zero.
    /// </summary>
    [ObservableProperty] private double _workspaceContentWidth;

    public ObservableCollection<NavigationItemViewModel> NavigationItems { get; } = [];

    public FixedAssetWorkspaceViewModel FixedAssetWorkspace => _fixedAssetWorkspace ??= new FixedAssetWorkspaceViewModel(this);

    public ProjectWorkspaceViewModel ProjectWorkspace => _projectWorkspace ??= new ProjectWorkspaceViewModel(this);

    public ObservableCollection<WorkItemRowViewModel> CurrentSectionPageRows { get; } = [];

    public IReadOnlyList<NavigationSubItemViewModel> SelectedNavigationSubItems =>
        SelectedNavigationItem?.SubItems ?? [];

    public bool IsDomainRailCollapsed => IsDomainRailManuallyCollapsed;

    public bool HasActiveSearchText => !string.IsNullOrWhiteSpace(SearchText);

    /// <summary>
    /// Ceiling division with a floor of 1: 29 rows give (29 + 13) / 14 = 3 pages, and 0 rows still
    /// give 1 page. Each read re-filters the rows.
    /// </summary>
    public int WorkItemPageCount => Math.Max(1, (FilteredCurrentSectionRows().Count + WorkItemPageSize - 1) / WorkItemPageSize);

    public bool CanPreviousWorkItemPage => CurrentWorkItemPage > 1;

    public bool CanNextWorkItemPage => CurrentWorkItemPage < WorkItemPageCount;

    public string WorkItemPageSummary
    {
        get
        {
            var total = FilteredCurrentSectionRows().Count;
            if (total == 0)
            {
                return "No rows";
            }

            // For page 2 of 29 rows, first is 15 and last is min(29, 28) = 28, giving "15-28 of
            // 29".
            var first = (CurrentWorkItemPage - 1) * WorkItemPageSize + 1;
            var last = Math.Min(total, CurrentWorkItemPage * WorkItemPageSize);
            return $"{first}-{last} of {total}";
        }
    }

    public string WorkItemPageContext => $"Page {CurrentWorkItemPage} of {WorkItemPageCount}";

    public string CurrentSectionPrimaryActionLabel => CurrentSection?.PrimaryActionLabel ?? string.Empty;

    public bool IsCurrentSectionPrimaryActionEnabled => CurrentSection?.IsPrimaryActionEnabled ?? false;

    /// <summary>
    /// Opens the section stored under a "Module" or "Module:Page" key. Retired routes resolve
    /// first; a page with no section of its own falls back to its module.
    /// </summary>
    public void SetCurrentSection(string sectionKey)
    {
        // The key is passed through route resolution before any lookup.
        var key = SyncWorkspaceFactory.ResolveRoute(sectionKey);
        if (!_sections.TryGetValue(key, out var section))
        {
            // A page key with no section of its own, such as "Payroll:Unknown", opens its
            // "Payroll" section. If neither exists, nothing changes.
            var module = key.Split(':')[0];
            if (!_sections.TryGetValue(module, out section))
            {
                return;
            }
        }

        // The resolved key is stored even when the module's section was used, so sub-item
        // highlighting still follows the page key.
        CurrentSectionKey = key;
        // These setters can refresh the page while the old section is still current; the refresh
        // at the end runs once the new section is in place.
        SearchText = string.Empty;
        CurrentWorkItemPage = 1;
        CurrentSection = section;
        var moduleKey = key.Split(':')[0];
        foreach (var item in NavigationItems)
        {
            // A rail item is selected when its module matches or when any sub-item at any depth
            // targets the key.
            item.IsSelected = string.Equals(item.SectionKey.Split(':')[0], moduleKey, StringComparison.Ordinal)
                              || item.SubItems.Any(sub => IsSubItemFor(sub, key));
            // Sub-items and their direct children get their active flag set; deeper levels only
            // count toward the parent's match.
            foreach (var sub in item.SubItems.Concat(item.SubItems.SelectMany(sub => sub.Children)))
            {
                sub.IsActive = IsSubItemFor(sub, key);
            }

            if (item.IsSelected)
            {
                // If several items match, the last one in rail order ends up as
                // SelectedNavigationItem.
                SelectedNavigationItem = item;
            }
        }

        RefreshCurrentSectionPage();
        FixedAssetWorkspace.NotifyVisibilityChanged();
        ProjectWorkspace.NotifyVisibilityChanged();
    }

    /// <summary>
    /// An unknown key yields an empty list rather than an exception.
    /// </summary>
    public IReadOnlyList<WorkItemRowViewModel> GetSectionRows(string sectionKey) =>
        _sections.TryGetValue(sectionKey, out var section) ? section.Rows : [];

    public static bool RowMatchesSearchText(WorkItemRowViewModel row, string? searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return true;
        }

        // Trimmed and matched case-insensitively as a substring of any of six fields, skipping
        // null fields: " inv-0" matches "INV-001".
        var term = searchText.Trim();
        return new[] { row.Reference, row.DisplayReference, row.Name, row.Type, row.Amount, row.Status }
            .Any(value => value?.Contains(term, StringComparison.OrdinalIgnoreCase) == true);
    }

    [RelayCommand]
    private void ActivateNavigationItem(NavigationItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        SelectedNavigationItem = item;
        // With the rail collapsed, an item with sub-items opens the overlay instead of navigating,
        // and the current section stays.
        if (item.SubItems.Count > 0 && IsDomainRailManuallyCollapsed)
        {
            IsNavigationSubmenuOverlayOpen = true;
            return;
        }

        foreach (var other in NavigationItems)
        {
            // Accordion behaviour: only the clicked item can end up expanded. Clicking an already
            // expanded item collapses every item.
            other.IsExpanded = ReferenceEquals(other, item) && !item.IsExpanded;
        }

        SetCurrentSection(item.SectionKey);
    }

    [RelayCommand]
    private void SelectNavigationSubItem(NavigationSubItemViewModel? item)
    {
        if (item is null || item.IsDisabled)
        {
            return;
        }

        // A sub-item with children only toggles open or closed and never navigates.
        if (item.HasChildren)
        {
            item.IsExpanded = !item.IsExpanded;
            return;
        }

        IsNavigationSubmenuOverlayOpen = false;
        SetCurrentSection(item.SectionKey);
    }

    [RelayCommand]
    private void CloseNavigationSubmenuOverlay() => IsNavigationSubmenuOverlayOpen = false;

    [RelayCommand]
    private void ToggleDomainRailCollapsed() => IsDomainRailManuallyCollapsed = !IsDomainRailManuallyCollapsed;

    [RelayCommand]
    private void PreviousWorkItemPage()
    {
        if (CanPreviousWorkItemPage)
        {
            CurrentWorkItemPage--;
        }
    }

    [RelayCommand]
    private void NextWorkItemPage()
    {
        if (CanNextWorkItemPage)
        {
            CurrentWorkItemPage++;
        }
    }

    [RelayCommand]
    private void RunPrimaryAction()
    {
        // Ledger sections start a journal draft. Sales and purchase surfaces start an invoice
        // draft of the matching kind. Other enabled sections only post a guidance line.
        if (CurrentSection?.ModuleName == "Ledger")
        {
            NewJournalDraft();
            return;
        }

        if (CurrentSection is { IsSalesInvoiceSurface: true } or { IsPurchaseBillSurface: true })
        {
            // The purchase flag decides the kind, so a section flagged as both gets a purchase
            // bill.
            NewInvoiceDraft(CurrentSection.IsPurchaseBillSurface ? FinancialDocumentKinds.PurchaseBill : FinancialDocumentKinds.SalesInvoice);
            return;
        }

        if (CurrentSection is { } section && section.IsPrimaryActionEnabled)
        {
            WorkItemWorkflowGuidance = section.PrimaryActionLabel + ": " + section.SurfaceStatus;
            // The document workspace shows its status line in place of the guidance.
            if (IsDocumentWorkspaceVisible)
            {
                DraftWorkflowStatus = WorkItemWorkflowGuidance;
            }
        }
    }

    /// <summary>
    /// A new search always goes back to page 1.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        CurrentWorkItemPage = 1;
        RefreshCurrentSectionPage();
    }

    partial void OnCurrentWorkItemPageChanged(int value) => RefreshCurrentSectionPage();

    partial void OnSelectedNavigationItemChanged(NavigationItemViewModel value) =>
        OnPropertyChanged(nameof(SelectedNavigationSubItems));

    /// <summary>
    /// Searches sub-items depth first through all levels of children.
    /// </summary>
    private static bool IsSubItemFor(NavigationSubItemViewModel sub, string key) =>
        string.Equals(sub.SectionKey, key, StringComparison.Ordinal) || sub.Children.Any(child => IsSubItemFor(child, key));

    private List<WorkItemRowViewModel> FilteredCurrentSectionRows() =>
        CurrentSection is null ? [] : CurrentSection.Rows.Where(row => RowMatchesSearchText(row, SearchText)).ToList();

    private void RefreshCurrentSectionPage()
    {
        var rows = FilteredCurrentSectionRows();
        // The rows shown use the page clamped to the range 1 through the page count;
        // CurrentWorkItemPage itself is not rewritten here.
        var page = Math.Clamp(CurrentWorkItemPage, 1, WorkItemPageCount);
        // The selected reference is captured before Clear, which can null the selection through
        // the bound list.
        var selected = SelectedWorkItemRow?.Reference;
        CurrentSectionPageRows.Clear();
        foreach (var row in rows.Skip((page - 1) * WorkItemPageSize).Take(WorkItemPageSize))
        {
            CurrentSectionPageRows.Add(row);
        }

        // A list bound to the page drops its selection when the page is refilled; the row with
        // the same reference is selected again.
        if (selected is not null && SelectedWorkItemRow is null)
        {
            SelectedWorkItemRow = CurrentSectionPageRows.FirstOrDefault(row => row.Reference == selected);
        }

        // These properties have no backing field, so the view learns of their new values only
        // through these notifications.
        OnPropertyChanged(nameof(WorkItemPageSummary));
        OnPropertyChanged(nameof(WorkItemPageContext));
        OnPropertyChanged(nameof(WorkItemPageCount));
        OnPropertyChanged(nameof(CanPreviousWorkItemPage));
        OnPropertyChanged(nameof(CanNextWorkItemPage));
        OnPropertyChanged(nameof(HasActiveSearchText));
        OnPropertyChanged(nameof(CurrentSectionPrimaryActionLabel));
        OnPropertyChanged(nameof(IsCurrentSectionPrimaryActionEnabled));
        _fixedAssetWorkspace?.NotifyChanged();
        _projectWorkspace?.NotifyChanged();
    }

    /// <summary>
    /// Builds the rail for the company's dialect and the sections from its imported backup,
    /// then opens the dashboard.
    /// </summary>
    private void LoadWorkspace(Dictionary<string, WorkspaceSectionViewModel> sections, JalsavoSourceDialect dialect)
    {
        // After EnsureSections, the dictionary passed in is adopted as is.
        WorkspaceRouteFactory.EnsureSections(sections);
        _sections = sections;
        NavigationItems.Clear();
        // The rail is composed from the module capability profile for the company's dialect.
        foreach (var item in NavigationCompositionService.Compose(CompanyModuleCapabilityProfileFactory.ForDialect(dialect)))
        {
            NavigationItems.Add(item);
        }

        SetCurrentSection("Dashboard");
    }

    private void UpdateShellRailMetrics()
    {
        // For example, 1400 - 240 - 360 - 220 leaves 580 for the workspace.
        WorkspaceContentWidth = Math.Max(0d, ShellAvailableWidth - WorkspaceNavigationRailWidth - SelectorPaneWidth - ContextRailWidth);
        OnPropertyChanged(nameof(IsDomainRailCollapsed));
    }

    /// <summary>
    /// Keeps the panes inside the window: the rail follows its collapsed flag and the selector
    /// and context rail shrink to their minimums before the workspace falls below its own.
    /// </summary>
    private void RecalculateShellRailWidths()
    {
        // Expanding restores at least 240 and keeps a wider width already set.
        WorkspaceNavigationRailWidth = IsDomainRailManuallyCollapsed
            ? WorkspaceNavigationRailCollapsedWidth
            : Math.Max(WorkspaceNavigationRailWidth, WorkspaceNavigationRailExpandedWidth);
        // A zero available width, such as before the first layout, skips clamping.
        if (ShellAvailableWidth > 0d)
        {
            // Example: a 1400-wide window with a 240 rail leaves 740 spare. With the context rail
            // at 220, the selector may grow to 520, so 360 stays. At 900 wide, spare is 240, and
            // both panes hold their minimums of 240 and 220. The workspace then gets 200, because
            // the minimums take precedence.
            var spare = ShellAvailableWidth - WorkspaceNavigationRailWidth - WorkspaceMinimumWidth;
            SelectorPaneWidth = Math.Clamp(SelectorPaneWidth, SelectorPaneMinWidth, Math.Max(SelectorPaneMinWidth, spare - ContextRailWidth));
            if (ContextRailWidth > HiddenContextRailWidth)
            {
                ContextRailWidth = Math.Clamp(ContextRailWidth, ContextRailMinWidth, Math.Max(ContextRailMinWidth, spare - SelectorPaneWidth));
            }
        }

        UpdateShellRailMetrics();
    }
}
