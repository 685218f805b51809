/*
 * Builds a bank-transaction review screen from the shell's Banking rows: a navigator of account
 * and status entries, filter chips with counts, and a queue paged 14 rows at a time. Queue rows
 * are narrowed in a fixed order: first by navigator key, then by filter name, then by the shell's
 * search text. Search text, the selected row, the current page and the current section all live on
 * the shell, so this class reads and writes them there. Changing the navigator key or the filter
 * resets the page to 1, picks a row and calls NotifyWorkbenchChanged, which re-announces every
 * derived property and restores the selection by reference.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.ViewModels;

public sealed partial class BankingWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Owns the search text, selected rows, current page and current section that the properties
    /// below proxy; this view model keeps no copies of them.
    /// </summary>
    private readonly MainWindowViewModel _shell;

    /// <summary>
    /// Raised by NotifyWorkbenchChanged after its visibility check and before any queue property is
    /// re-announced, so listeners can act before bound rows are swapped.
    /// </summary>
    internal event Action? QueueRowsRefreshing;

    /// <summary>
    /// Raised near the end of NotifyWorkbenchChanged, after the selected row has been looked up
    /// again among the refreshed page rows.
    /// </summary>
    internal event Action? QueueRowsRefreshed;

    internal BankingWorkspaceViewModel(MainWindowViewModel shell)
    {
        _shell = shell;
        // Fixed choice lists built once per instance; the account, tax and tracking lists each
        // hold a single placeholder entry here.
        BankingClassificationTypeOptions = new ObservableCollection<string>
        {
            "Review",
            "Spend money",
            "Receive money",
            "Transfer",
            "Bank fee",
            "Interest",
            "Owner contribution",
            "Other"
        };
        BankingClassificationAccountOptions = new ObservableCollection<string>
        {
            "Unclassified"
        };
        BankingClassificationTaxOptions = new ObservableCollection<string>
        {
            "No tax decision"
        };
        BankingClassificationTrackingOptions = new ObservableCollection<string>
        {
            "No tracking decision"
        };
        BankingReviewStateOptions = new ObservableCollection<string>
        {
            "Needs review",
            "Reviewed",
            "Blocked",
            "Ignored"
        };
    }

    public MainWindowViewModel Shell => _shell;

    public bool IsWorkspaceVisible => _shell.IsBankingWorkbenchVisible;

    public string IconPath => _shell.CurrentSection.IconPath;

    /// <summary>
    /// Writes go straight to the shell; this class raises the SearchText change only inside
    /// NotifyWorkbenchChanged.
    /// </summary>
    public string SearchText
    {
        get => _shell.SearchText;
        set => _shell.SearchText = value;
    }

    public WorkItemRowViewModel? SelectedWorkItemRow
    {
        get => _shell.SelectedWorkItemRow;
        set => _shell.SelectedWorkItemRow = value;
    }

    public ObservableCollection<string> BankingClassificationTypeOptions { get; }

    public ObservableCollection<string> BankingClassificationAccountOptions { get; }

    public ObservableCollection<string> BankingClassificationTaxOptions { get; }

    public ObservableCollection<string> BankingClassificationTrackingOptions { get; }

    public ObservableCollection<string> BankingReviewStateOptions { get; }

    /// <summary>
    /// Derived from edit mode; its change is raised both from OnIsBankingReviewEditModeChanged and
    /// from NotifyReviewReadModeChanged.
    /// </summary>
    public bool IsBankingReviewReadMode => !IsBankingReviewEditMode;

    /// <summary>
    /// Rebuilt on every read, with no caching, in a fixed order: the All Accounts entry, one entry
    /// per bank account, then five view entries.
    /// </summary>
    public IReadOnlyList<BankingNavigatorItemViewModel> BankingNavigatorItems
    {
        get
        {
            var allRows = BankingAllTransactionRows();
            // Rows typed "Empty import surface" are dropped, so they get no account entry and do
            // not feed the all-accounts balance.
            var accounts = (_shell.GetSectionRows("Banking:Bank Accounts") ?? Array.Empty<WorkItemRowViewModel>())
                .Where(row => !string.Equals(row.Type, "Empty import surface", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            var groups = new List<BankingNavigatorItemViewModel>();

            // The all-accounts entry puts its unreconciled count in the detail slot and the total
            // row count in the count slot, e.g. 120 rows with 7 unreconciled give "7 unreconciled"
            // and "120".
            groups.Add(new BankingNavigatorItemViewModel(
                "view:all",
                "All accounts",
                "All Accounts",
                $"{CountUnreconciled(allRows):N0} unreconciled",
                MainWindowViewModel.BankingBalanceDisplay(accounts),
                $"{allRows.Count:N0}",
                "transactions",
                string.Empty,
                "View",
                string.Equals(SelectedBankingNavigatorKey, "view:all", StringComparison.Ordinal)));

            foreach (var account in accounts)
            {
                // Membership is a substring match on the account name, so one row can count under
                // several accounts; a row named "Cheque 2 payment" matches both "Cheque" and
                // "Cheque 2".
                var accountRows = allRows.Where(row => BankTransactionBelongsToAccount(row, account.Name)).ToArray();
                // The key uses the account's Reference, which FilterBankingRowsByNavigator later
                // resolves back to this entry's AccountName.
                groups.Add(new BankingNavigatorItemViewModel(
                    $"account:{account.Reference}",
                    "Accounts",
                    account.Name,
                    account.AmountPaid,
                    account.Amount,
                    CountUnreconciled(accountRows).ToString("N0", CultureInfo.InvariantCulture),
                    "unreconciled",
                    account.Name,
                    "Account",
                    string.Equals(SelectedBankingNavigatorKey, $"account:{account.Reference}", StringComparison.Ordinal)));
            }

            // View counts are taken over all banking rows and are not narrowed by the selected
            // account.
            groups.AddRange(new[]
            {
                BankingViewNavigator("view:needs-review", "Views", "Needs Review", "Unclassified or unmatched", allRows, row => IsBankingNeedsReviewRow(row)),
                BankingViewNavigator("view:unreconciled", "Views", "Unreconciled", "Not reconciled in source", allRows, row => IsBankingUnreconciledRow(row)),
                BankingViewNavigator("view:imported", "Views", "Imported", "Imported source and local candidates", allRows, _ => true),
                BankingViewNavigator("view:reconciled", "Views", "Reconciled", "Matched or reconciled", allRows, row => IsBankingReconciledRow(row)),
                BankingViewNavigator("view:transactions", "Views", "All Transactions", "Every bank transaction", allRows, _ => true)
            });

            return groups;
        }
    }

    /// <summary>
    /// Holds either a "view:..." key or "account:" followed by an account reference; the change
    /// hook below resets the page and refreshes the workbench.
    /// </summary>
    [ObservableProperty]
    private string _selectedBankingNavigatorKey = "view:all";

    public IReadOnlyList<BankingQueueFilterViewModel> BankingQueueFilterItems
    {
        get
        {
            // Chip counts use navigator-narrowed rows but ignore search text, so while searching a
            // chip can show more rows than the queue lists.
            var rows = FilterBankingRowsByNavigator(BankingAllTransactionRows()).ToArray();
            return
            [
                BankingQueueFilter("All", rows, _ => true),
                BankingQueueFilter("Needs Review", rows, IsBankingNeedsReviewRow),
                BankingQueueFilter("Unreconciled", rows, IsBankingUnreconciledRow),
                BankingQueueFilter("Reconciled", rows, IsBankingReconciledRow),
                BankingQueueFilter("Imported", rows, _ => true)
            ];
        }
    }

    [ObservableProperty]
    private string _selectedBankingQueueFilter = "All";

    public IReadOnlyList<WorkItemRowViewModel> BankingQueueRows
    {
        get
        {
            IEnumerable<WorkItemRowViewModel> rows = FilterBankingRowsByNavigator(BankingAllTransactionRows());
            // Any name not listed here, including "All" and "Imported", leaves the rows
            // unfiltered.
            rows = SelectedBankingQueueFilter switch
            {
                "Needs Review" => rows.Where(IsBankingNeedsReviewRow),
                "Unreconciled" => rows.Where(IsBankingUnreconciledRow),
                "Reconciled" => rows.Where(IsBankingReconciledRow),
                _ => rows
            };
            // Search is applied last, on the already narrowed rows.
            if (_shell.HasActiveSearchText)
            {
                rows = rows.Where(row => MainWindowViewModel.RowMatchesSearchText(row, _shell.SearchText));
            }

            // Each read of this property runs the whole pipeline again; the page, count and
            // summary properties all read it afresh.
            return rows.ToArray();
        }
    }

    /// <summary>
    /// Pages are numbered from 1 and hold 14 rows; page 3 skips 28 rows and shows rows 29 to 42.
    /// </summary>
    public IReadOnlyList<WorkItemRowViewModel> BankingQueuePageRows
        => BankingQueueRows.Skip((_shell.CurrentWorkItemPage - 1) * 14).Take(14).ToArray();

    /// <summary>
    /// Never below 1, so an empty queue still reports one page; 29 rows give ceil(29/14) = 3 pages.
    /// </summary>
    public int BankingQueuePageCount => Math.Max(1, (int)Math.Ceiling(BankingQueueRows.Count / 14d));

    public bool CanPreviousBankingQueuePage => _shell.CurrentWorkItemPage > 1;

    public bool CanNextBankingQueuePage => _shell.CurrentWorkItemPage < BankingQueuePageCount;

    public string BankingQueuePageSummary
    {
        get
        {
            var total = BankingQueueRows.Count;
            if (total == 0)
            {
                return "No transactions";
            }

            // With 30 rows on page 3, start is 29 and end is min(42, 30) = 30, giving "29-30 of
            // 30".
            var start = ((_shell.CurrentWorkItemPage - 1) * 14) + 1;
            var end = Math.Min(_shell.CurrentWorkItemPage * 14, total);
            return $"{start:N0}-{end:N0} of {total:N0}";
        }
    }

    public string BankingSelectedTitle
        => SelectedBankingNavigatorItem()?.Name ?? "All Accounts";

    public string BankingSelectedSubtitle
    {
        get
        {
            var selected = SelectedBankingNavigatorItem();
            if (selected is null)
            {
                return "Transaction queue";
            }

            // Account entries show their account name; view entries show their detail text.
            return selected.Mode == "Account"
                ? $"{selected.AccountName} · bank account context"
                : selected.Detail;
        }
    }

    public string BankingSelectedBalance
        => SelectedBankingNavigatorItem()?.Balance ?? "$0.00";

    /// <summary>
    /// Both summaries count the final queue rows, after navigator, filter and search are applied.
    /// </summary>
    public string BankingSelectedReviewSummary
        => $"{BankingQueueRows.Count(IsBankingNeedsReviewRow):N0} need review";

    public string BankingSelectedReconciledSummary
        => $"{BankingQueueRows.Count(IsBankingReconciledRow):N0} reconciled";

    /// <summary>
    /// The transaction pane reads the shell's detail row and shows its SentState as the date, its
    /// PaymentState as the account and its DueState as the status.
    /// </summary>
    public string BankingSelectedTransactionTitle
        => _shell.SelectedReferenceDetailRow?.Name ?? "Select a transaction";

    public string BankingSelectedTransactionAmount
        => _shell.SelectedReferenceDetailRow?.Amount ?? string.Empty;

    public string BankingSelectedTransactionReference
        => _shell.SelectedReferenceDetailRow?.RowReferenceDisplay ?? "Choose a bank row from the queue.";

    public string BankingSelectedTransactionDate
        => _shell.SelectedReferenceDetailRow?.SentState ?? "-";

    public string BankingSelectedTransactionAccount
        => _shell.SelectedReferenceDetailRow?.PaymentState ?? "-";

    public string BankingSelectedTransactionStatus
        => _shell.SelectedReferenceDetailRow?.DueState ?? "-";

    [ObservableProperty]
    private bool _isBankingReviewEditMode;

    [ObservableProperty]
    private string _bankingReviewStatus = "Select a bank transaction before saving local review/classification.";

    [ObservableProperty]
    private string _bankingClassificationType = "Review";

    [ObservableProperty]
    private string _bankingClassificationAccountCode = string.Empty;

    [ObservableProperty]
    private string _bankingClassificationTaxType = string.Empty;

    [ObservableProperty]
    private string _bankingClassificationTracking = string.Empty;

    [ObservableProperty]
    private string _bankingReviewNote = string.Empty;

    [ObservableProperty]
    private string _bankingReviewState = "Needs review";

    /// <summary>
    /// Null items are ignored; the setter's change hook does the page reset and refresh.
    /// </summary>
    [RelayCommand]
    private void SelectBankingNavigatorItem(BankingNavigatorItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        SelectedBankingNavigatorKey = item.Key;
    }

    /// <summary>
    /// Blank filter names are ignored, so the current filter stays in place.
    /// </summary>
    [RelayCommand]
    private void SelectBankingQueueFilter(string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return;
        }

        SelectedBankingQueueFilter = filter;
    }

    [RelayCommand]
    private void SelectBankingTransaction(WorkItemRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        // Clicking a row that is not yet selected only selects it; clicking the already selected
        // instance again opens it inline on the shell.
        if (!ReferenceEquals(_shell.SelectedWorkItemRow, row))
        {
            _shell.SelectedWorkItemRow = row;
            return;
        }

        _shell.SelectOperationalQueueRowInline(row);
    }

    [RelayCommand]
    private void PreviousBankingQueuePage()
    {
        // Same test as the enablement property, so the page never drops below 1.
        if (!CanPreviousBankingQueuePage)
        {
            return;
        }

        _shell.CurrentWorkItemPage--;
    }

    [RelayCommand]
    private void NextBankingQueuePage()
    {
        // Same test as the enablement property, so the page never passes the page count.
        if (!CanNextBankingQueuePage)
        {
            return;
        }

        _shell.CurrentWorkItemPage++;
    }

    /// <summary>
    /// Suggest, Match, Split or Unmatch the selected transaction, or Complete the queue's review.
    /// </summary>
    [RelayCommand]
    private void ReconcileBankingTransaction(string? action)
    {
        // The reference is captured before the shell call, because the decided row may be replaced
        // by a new instance.
        var reference = _shell.SelectedWorkItemRow?.Reference;
        // A null action is passed as an empty string; the current filtered queue and the title go
        // along, and the shell's returned text becomes the status line.
        BankingReviewStatus = _shell.ReconcileBankTransaction(action ?? string.Empty, _shell.SelectedWorkItemRow, BankingQueueRows, BankingSelectedTitle);
        // The decided row replaces the selected one, so the selection follows it by reference.
        _shell.SelectedWorkItemRow = BankingQueueRows.FirstOrDefault(row => row.Reference == reference);
        // The selection is then looked up across the whole queue; if the decided row no longer
        // passes the navigator, filter or search, nothing is selected.
        NotifyWorkbenchChanged();
    }

    /// <summary>
    /// Runs only while the banking workbench is visible; callers reset the page first, so the
    /// fallback row comes from the current page.
    /// </summary>
    internal void SelectFirstBankingQueueRow()
    {
        if (!_shell.IsBankingWorkbenchVisible)
        {
            return;
        }

        var pageRows = BankingQueuePageRows;
        // An empty page clears both the selected row and the detail row.
        if (pageRows.Count == 0)
        {
            _shell.SelectedWorkItemRow = null;
            _shell.SelectedReferenceDetailRow = null;
            return;
        }

        // The current selection is kept if it is still anywhere in the queue, matched by instance
        // or by ordinal reference, even when it sits on another page.
        if (_shell.SelectedWorkItemRow is not null
            && BankingQueueRows.Any(row => ReferenceEquals(row, _shell.SelectedWorkItemRow)
                || string.Equals(row.Reference, _shell.SelectedWorkItemRow.Reference, StringComparison.Ordinal)))
        {
            return;
        }

        // Otherwise the first row of the page is selected and opened inline.
        _shell.SelectedWorkItemRow = pageRows[0];
        _shell.SelectOperationalQueueRowInline(pageRows[0]);
    }

    internal void NotifyWorkbenchChanged()
    {
        // Visibility is announced first, even when the workspace is hidden, so the view can hide
        // before the rest is skipped.
        OnPropertyChanged(nameof(IsWorkspaceVisible));
        if (!IsWorkspaceVisible)
        {
            return;
        }

        // Saved before the notifications so the selection can be found again among the refreshed
        // rows.
        var selectedReference = _shell.SelectedWorkItemRow?.Reference;
        QueueRowsRefreshing?.Invoke();

        OnPropertyChanged(nameof(IconPath));
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(BankingNavigatorItems));
        OnPropertyChanged(nameof(BankingQueueFilterItems));
        OnPropertyChanged(nameof(BankingQueueRows));
        OnPropertyChanged(nameof(BankingQueuePageRows));
        OnPropertyChanged(nameof(BankingQueuePageCount));
        OnPropertyChanged(nameof(CanPreviousBankingQueuePage));
        OnPropertyChanged(nameof(CanNextBankingQueuePage));
        OnPropertyChanged(nameof(BankingQueuePageSummary));
        OnPropertyChanged(nameof(BankingSelectedTitle));
        OnPropertyChanged(nameof(BankingSelectedSubtitle));
        OnPropertyChanged(nameof(BankingSelectedBalance));
        OnPropertyChanged(nameof(BankingSelectedReviewSummary));
        OnPropertyChanged(nameof(BankingSelectedReconciledSummary));
        OnPropertyChanged(nameof(BankingSelectedTransactionTitle));
        OnPropertyChanged(nameof(BankingSelectedTransactionAmount));
        OnPropertyChanged(nameof(BankingSelectedTransactionReference));
        OnPropertyChanged(nameof(BankingSelectedTransactionDate));
        OnPropertyChanged(nameof(BankingSelectedTransactionAccount));
        OnPropertyChanged(nameof(BankingSelectedTransactionStatus));

        // Only the current page is searched, case-insensitively; if the saved reference is not on
        // that page, the selection is cleared.
        if (!string.IsNullOrWhiteSpace(selectedReference))
        {
            _shell.SelectedWorkItemRow = BankingQueuePageRows.FirstOrDefault(row => string.Equals(
                row.Reference,
                selectedReference,
                StringComparison.OrdinalIgnoreCase));
        }

        // Raised after the lookup so bound lists see the restored selection.
        OnPropertyChanged(nameof(SelectedWorkItemRow));
        QueueRowsRefreshed?.Invoke();
        // Lets bound page buttons query the two commands again after the page count changes.
        PreviousBankingQueuePageCommand.NotifyCanExecuteChanged();
        NextBankingQueuePageCommand.NotifyCanExecuteChanged();
    }

    internal void NotifyReviewReadModeChanged()
    {
        OnPropertyChanged(nameof(IsBankingReviewReadMode));
    }

    /// <summary>
    /// The page is reset before a row is picked, so the fallback row comes from page 1; the refresh
    /// follows, then the shell's context rail is updated.
    /// </summary>
    partial void OnSelectedBankingNavigatorKeyChanged(string value)
    {
        _shell.CurrentWorkItemPage = 1;
        SelectFirstBankingQueueRow();
        NotifyWorkbenchChanged();
        _shell.NotifyContextRailChanged();
    }

    /// <summary>
    /// Same order as the navigator hook: reset the page, pick a row, refresh the workbench, then
    /// update the context rail.
    /// </summary>
    partial void OnSelectedBankingQueueFilterChanged(string value)
    {
        _shell.CurrentWorkItemPage = 1;
        SelectFirstBankingQueueRow();
        NotifyWorkbenchChanged();
        _shell.NotifyContextRailChanged();
    }

    partial void OnIsBankingReviewEditModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsBankingReviewReadMode));
    }

    /// <summary>
    /// Uses the current section's rows while Banking is the active workspace; otherwise uses the
    /// shell's stored Banking rows, or an empty list if there are none.
    /// </summary>
    private IReadOnlyList<WorkItemRowViewModel> BankingAllTransactionRows()
    {
        return string.Equals(_shell.CurrentSection.WorkspaceKey, "Banking", StringComparison.Ordinal)
            ? _shell.CurrentSection.Rows
            : _shell.GetSectionRows("Banking") ?? Array.Empty<WorkItemRowViewModel>();
    }

    private IEnumerable<WorkItemRowViewModel> FilterBankingRowsByNavigator(IEnumerable<WorkItemRowViewModel> rows)
    {
        // For an account key the matching navigator entry supplies the account name used for
        // matching.
        if (SelectedBankingNavigatorKey.StartsWith("account:", StringComparison.OrdinalIgnoreCase))
        {
            var account = BankingNavigatorItems.FirstOrDefault(item => string.Equals(
                item.Key,
                SelectedBankingNavigatorKey,
                StringComparison.Ordinal));
            // If no entry matches, for example when the account is no longer listed, control falls
            // to the switch below, which returns all rows for any account key.
            if (account is not null)
            {
                return rows.Where(row => BankTransactionBelongsToAccount(row, account.AccountName));
            }
        }

        return SelectedBankingNavigatorKey switch
        {
            "view:needs-review" => rows.Where(IsBankingNeedsReviewRow),
            "view:unreconciled" => rows.Where(IsBankingUnreconciledRow),
            "view:reconciled" => rows.Where(IsBankingReconciledRow),
            _ => rows
        };
    }

    /// <summary>
    /// Falls back to the first entry, the All Accounts item, when no key matches.
    /// </summary>
    private BankingNavigatorItemViewModel? SelectedBankingNavigatorItem()
        => BankingNavigatorItems.FirstOrDefault(item => string.Equals(
               item.Key,
               SelectedBankingNavigatorKey,
               StringComparison.Ordinal))
           ?? BankingNavigatorItems.FirstOrDefault();

    /// <summary>
    /// A view's count fills both its count and balance slots; it has mode "View" and no account
    /// name.
    /// </summary>
    private BankingNavigatorItemViewModel BankingViewNavigator(
        string key,
        string group,
        string name,
        string detail,
        IReadOnlyList<WorkItemRowViewModel> rows,
        Func<WorkItemRowViewModel, bool> predicate)
    {
        var count = rows.Count(predicate);
        return new BankingNavigatorItemViewModel(
            key,
            group,
            name,
            detail,
            count.ToString("N0", CultureInfo.InvariantCulture),
            count.ToString("N0", CultureInfo.InvariantCulture),
            "transactions",
            string.Empty,
            "View",
            string.Equals(SelectedBankingNavigatorKey, key, StringComparison.Ordinal));
    }

    /// <summary>
    /// The filter name serves as both key and label; the count is taken over the rows passed in.
    /// </summary>
    private BankingQueueFilterViewModel BankingQueueFilter(
        string key,
        IReadOnlyList<WorkItemRowViewModel> rows,
        Func<WorkItemRowViewModel, bool> predicate)
        => new(
            key,
            key,
            rows.Count(predicate).ToString("N0", CultureInfo.InvariantCulture),
            string.Equals(SelectedBankingQueueFilter, key, StringComparison.Ordinal));

    private static int CountUnreconciled(IEnumerable<WorkItemRowViewModel> rows)
        => rows.Count(IsBankingUnreconciledRow);

    /// <summary>
    /// A blank account name matches nothing; otherwise the test is a case-insensitive substring
    /// match on six row texts.
    /// </summary>
    private static bool BankTransactionBelongsToAccount(WorkItemRowViewModel row, string accountName)
    {
        if (string.IsNullOrWhiteSpace(accountName))
        {
            return false;
        }

        return row.PaymentState.Contains(accountName, StringComparison.OrdinalIgnoreCase)
               || row.Name.Contains(accountName, StringComparison.OrdinalIgnoreCase)
               || row.RowReferenceDisplay.Contains(accountName, StringComparison.OrdinalIgnoreCase)
               || row.SourceStatus.Contains(accountName, StringComparison.OrdinalIgnoreCase)
               || row.LocalOperationalStatus.Contains(accountName, StringComparison.OrdinalIgnoreCase)
               || row.CapabilityState.Contains(accountName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Needs-review rows are tested independently of reconciliation, so a row whose Status says
    /// "Reconciled" but whose SourceStatus says "Unclassified" counts in both views.
    /// </summary>
    internal static bool IsBankingNeedsReviewRow(WorkItemRowViewModel row)
        => row.DueState.Contains("needs review", StringComparison.OrdinalIgnoreCase)
           || row.SourceStatus.Contains("Unclassified", StringComparison.OrdinalIgnoreCase)
           || row.LocalOperationalStatus.Contains("Unmatched", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reconciled and unreconciled are exact complements, so every row lands in one of the two
    /// counts.
    /// </summary>
    internal static bool IsBankingUnreconciledRow(WorkItemRowViewModel row)
        => !IsBankingReconciledRow(row);

    /// <summary>
    /// These are substring tests, not equality tests. "Matched" in the local status is treated the
    /// same as "Reconciled", so a locally matched row leaves the unreconciled view before the
    /// source reconciles it; "Unmatched" is not a match, nor is "Unreconciled".
    /// </summary>
    internal static bool IsBankingReconciledRow(WorkItemRowViewModel row)
        => (row.Status.Contains("Reconciled", StringComparison.OrdinalIgnoreCase)
            && !row.Status.Contains("Unreconciled", StringComparison.OrdinalIgnoreCase))
           || (row.LocalOperationalStatus.Contains("Reconciled", StringComparison.OrdinalIgnoreCase)
               && !row.LocalOperationalStatus.Contains("Unreconciled", StringComparison.OrdinalIgnoreCase))
           || (row.LocalOperationalStatus.Contains("Matched", StringComparison.OrdinalIgnoreCase)
               && !row.LocalOperationalStatus.Contains("Unmatched", StringComparison.OrdinalIgnoreCase));
}
