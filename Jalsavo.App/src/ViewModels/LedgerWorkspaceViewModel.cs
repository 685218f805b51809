/*
 * Exposes the shell's ledger section to the ledger view and holds the state of the manual journal
 * editor. List, paging, search, selection and command members forward to MainWindowViewModel, so
 * this class keeps no copy of them and only raises change notifications for them. A handler on the
 * shell's PropertyChanged maps each relevant shell property to one of three groups of
 * notifications: selection, the whole workspace, or the shared draft fields. The journal editor
 * fields are this class's own observable properties. The typed date and the date picker value are
 * kept in step with each other.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

public sealed partial class LedgerWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Backs every forwarded member, and its PropertyChanged event drives all the notifications
    /// raised here.
    /// </summary>
    private readonly MainWindowViewModel _shell;
    /// <summary>
    /// Set while one journal date property copies its value into the other, so the resulting change
    /// on the other side is not echoed back.
    /// </summary>
    private bool _isSyncingJournalDates;
    /// <summary>
    /// Set while a batch of notifications is being raised. Shell changes reported during that time
    /// are ignored, so a view reacting to the batch can't start another batch.
    /// </summary>
    private bool _isNotifyingWorkspace;

    /// <summary>
    /// These fields become observable properties through the toolkit's source generator, which also
    /// calls the partial On...Changed methods below.
    /// </summary>
    [ObservableProperty] private bool _isJournalDraftModalOpen;
    [ObservableProperty] private JournalDraftLineViewModel? _selectedJournalDraftLine;
    [ObservableProperty] private bool _canPostJournalDraft;
    [ObservableProperty] private bool _isJournalEditorReadOnly;
    [ObservableProperty] private string _journalEditorTitle = "Manual journal draft";
    [ObservableProperty]
    private string _journalEditorSubtitle =
        "Creates a balanced local journal overlay. Posting writes immutable ledger entries.";
    /// <summary>
    /// Holds the date as yyyy-MM-dd text in the invariant culture and starts on today, the same day
    /// as the picker's initial value.
    /// </summary>
    [ObservableProperty] private string _journalDate = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    [ObservableProperty] private DateTimeOffset? _journalDatePickerDate = new DateTimeOffset(DateTime.Today);
    /// <summary>
    /// Totals and variance are stored as display strings, not as numbers.
    /// </summary>
    [ObservableProperty] private string _journalDebitTotal = "$0.00";
    [ObservableProperty] private string _journalCreditTotal = "$0.00";
    [ObservableProperty] private string _journalVariance = "$0.00";
    [ObservableProperty] private string _journalValidationStatus = "Manual journal must have at least two balanced lines.";
    [ObservableProperty] private string _journalDraftSourceStripStatus = "Source: local manual journal";
    [ObservableProperty] private string _journalDraftOverlayStripStatus = "Overlay Revision: Unsaved";
    [ObservableProperty] private string _journalDraftPostingStripStatus = "Posting State: Not Posted";
    [ObservableProperty] private string _journalDraftValidationStripStatus = "Validation State: Not checked";

    public ObservableCollection<JournalDraftLineViewModel> JournalDraftLines { get; } = [];

    internal LedgerWorkspaceViewModel(MainWindowViewModel shell)
    {
        _shell = shell;
        _shell.PropertyChanged += (_, args) =>
        {
            // Skips the event when a batch is in progress or no section is set. Outside the Ledger
            // module only a CurrentSection change gets through, so moving away from Ledger still
            // refreshes the workspace and lets IsWorkspaceVisible turn false.
            if (_isNotifyingWorkspace ||
                _shell.CurrentSection is null
                || (!string.Equals(_shell.CurrentSection.ModuleName, "Ledger", StringComparison.Ordinal)
                    && args.PropertyName != nameof(MainWindowViewModel.CurrentSection)))
            {
                return;
            }

            // Any property name not listed here passes without a notification.
            switch (args.PropertyName)
            {
                case nameof(MainWindowViewModel.SelectedWorkItemRow):
                case nameof(MainWindowViewModel.SelectedReferenceDetailRow):
                    NotifySelectionChanged();
                    break;
                case nameof(MainWindowViewModel.CurrentSection):
                case nameof(MainWindowViewModel.CurrentSectionPageRows):
                case nameof(MainWindowViewModel.CurrentWorkItemPage):
                case nameof(MainWindowViewModel.SearchText):
                    NotifyWorkspaceChanged();
                    break;
                case nameof(MainWindowViewModel.DraftReference):
                case nameof(MainWindowViewModel.DraftWorkflowStatus):
                    // The shell uses the same property names as this class, so the name is passed
                    // on unchanged.
                    NotifySharedStateChanged(args.PropertyName);
                    break;
            }
        };
    }

    public bool IsWorkspaceVisible => string.Equals(_shell.CurrentSection.ModuleName, "Ledger", StringComparison.Ordinal);
    public string Heading => _shell.CurrentSection.Heading;
    public string Description => _shell.CurrentSection.Description;
    public bool IsLedgerList => _shell.IsLedgerListLayout;
    public bool IsRegisterList => _shell.IsLedgerRegisterListLayout;
    public IReadOnlyList<WorkItemRowViewModel> PageRows => _shell.CurrentSectionPageRows;
    /// <summary>
    /// A local journal draft the user selects opens in the journal editor.
    /// </summary>
    public WorkItemRowViewModel? SelectedRow
    {
        get => _shell.SelectedWorkItemRow;
        // The shell's selection is set first, and then the same value, which may be null, is
        // passed to OpenJournalDraft.
        set
        {
            _shell.SelectedWorkItemRow = value;
            _shell.OpenJournalDraft(value);
        }
    }
    public string SearchText
    {
        get => _shell.SearchText;
        set => _shell.SearchText = value;
    }
    public string PrimaryActionLabel => _shell.CurrentSectionPrimaryActionLabel;
    public bool IsPrimaryActionVisible => _shell.IsCurrentSectionPrimaryActionEnabled;
    public ICommand RunPrimaryActionCommand => _shell.RunPrimaryActionCommand;
    public ICommand PreviousPageCommand => _shell.PreviousWorkItemPageCommand;
    public ICommand NextPageCommand => _shell.NextWorkItemPageCommand;
    public bool CanPreviousPage => _shell.CanPreviousWorkItemPage;
    public bool CanNextPage => _shell.CanNextWorkItemPage;
    public string PageSummary => _shell.WorkItemPageSummary;
    public string PageContext => _shell.WorkItemPageContext;

    /// <summary>
    /// These are the fallbacks shown when nothing is selected. The debit is read from the row's
    /// AmountPaid and the credit from its AmountDue.
    /// </summary>
    public string SelectedTitle => SelectedRow?.RowReferenceDisplay ?? "Select a ledger record";
    public string SelectedSubtitle => SelectedRow is null ? "Choose a row to inspect accounting context." : SelectedRow.Name;
    public string SelectedStatus => SelectedRow?.Status ?? "-";
    public string SelectedType => SelectedRow?.Type ?? "-";
    public string SelectedDebit => SelectedRow?.AmountPaid ?? "$0.00";
    public string SelectedCredit => SelectedRow?.AmountDue ?? "$0.00";
    public string SelectedBalance => SelectedRow?.Amount ?? "$0.00";
    /// <summary>
    /// Order matters: a local overlay whose status contains "Posted" (case-insensitive, e.g.
    /// "Posted" or "posted draft") must match before the general local-overlay case. Every
    /// non-overlay row counts as imported evidence, save a journal posted in the company file.
    /// </summary>
    public string SelectedAuthority =>
        SelectedRow switch
        {
            null => "No selection",
            { IsLocalOverlay: true, Status: var status }
                when status.Contains("Posted", StringComparison.OrdinalIgnoreCase)
                => "Posted in Jalsavo · Read only",
            { IsLocalOverlay: true } => "Local journal draft",
            { SourceStatus: "Local", Status: "Posted" } => "Posted in Jalsavo · Read only",
            _ => "Imported evidence · Read only"
        };

    public string DraftReference
    {
        get => _shell.DraftReference;
        set => _shell.DraftReference = value;
    }
    public string DraftWorkflowStatus => _shell.DraftWorkflowStatus;
    public ICommand AddJournalDraftLineCommand => _shell.AddJournalDraftLineCommand;
    public ICommand RemoveSelectedJournalDraftLineCommand => _shell.RemoveSelectedJournalDraftLineCommand;
    public ICommand SaveJournalDraftFromModalCommand => _shell.SaveJournalDraftFromModalCommand;
    public ICommand SaveJournalDraftRevisionFromModalCommand => _shell.SaveJournalDraftRevisionFromModalCommand;
    public ICommand ValidateJournalDraftCommand => _shell.ValidateJournalDraftCommand;
    public ICommand PostJournalDraftFromModalCommand => _shell.PostJournalDraftFromModalCommand;
    public ICommand CloseJournalDraftModalCommand => _shell.CloseJournalDraftModalCommand;

    /// <summary>
    /// Only DraftReference or DraftWorkflowStatus raise a change here; any other name does nothing.
    /// </summary>
    internal void NotifySharedStateChanged(string propertyName)
    {
        if (propertyName == nameof(DraftReference))
        {
            OnPropertyChanged(nameof(DraftReference));
        }

        if (propertyName == nameof(DraftWorkflowStatus))
        {
            OnPropertyChanged(nameof(DraftWorkflowStatus));
        }
    }

    /// <summary>
    /// Raises every forwarded and derived member in one batch, on a change of section, page rows,
    /// page or search.
    /// </summary>
    internal void NotifyWorkspaceChanged()
    {
        try
        {
            _isNotifyingWorkspace = true;
            OnPropertyChanged(nameof(IsWorkspaceVisible));
            OnPropertyChanged(nameof(Heading));
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(IsLedgerList));
            OnPropertyChanged(nameof(IsRegisterList));
            OnPropertyChanged(nameof(PageRows));
            OnPropertyChanged(nameof(SelectedRow));
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(PrimaryActionLabel));
            OnPropertyChanged(nameof(IsPrimaryActionVisible));
            OnPropertyChanged(nameof(CanPreviousPage));
            OnPropertyChanged(nameof(CanNextPage));
            OnPropertyChanged(nameof(PageSummary));
            OnPropertyChanged(nameof(PageContext));
            OnPropertyChanged(nameof(SelectedTitle));
            OnPropertyChanged(nameof(SelectedSubtitle));
            OnPropertyChanged(nameof(SelectedStatus));
            OnPropertyChanged(nameof(SelectedType));
            OnPropertyChanged(nameof(SelectedDebit));
            OnPropertyChanged(nameof(SelectedCredit));
            OnPropertyChanged(nameof(SelectedBalance));
            OnPropertyChanged(nameof(SelectedAuthority));
        }
        finally
        {
            // Clearing the flag in finally means an exception from a handler can't leave shell
            // events ignored for good.
            _isNotifyingWorkspace = false;
        }
    }

    /// <summary>
    /// A smaller batch for selection changes: only SelectedRow and the members derived from it,
    /// with paging and layout members left alone.
    /// </summary>
    private void NotifySelectionChanged()
    {
        try
        {
            _isNotifyingWorkspace = true;
            OnPropertyChanged(nameof(SelectedRow));
            OnPropertyChanged(nameof(SelectedTitle));
            OnPropertyChanged(nameof(SelectedSubtitle));
            OnPropertyChanged(nameof(SelectedStatus));
            OnPropertyChanged(nameof(SelectedType));
            OnPropertyChanged(nameof(SelectedDebit));
            OnPropertyChanged(nameof(SelectedCredit));
            OnPropertyChanged(nameof(SelectedBalance));
            OnPropertyChanged(nameof(SelectedAuthority));
        }
        finally
        {
            _isNotifyingWorkspace = false;
        }
    }

partial void OnJournalDateChanged(string value)
{
    // Text that doesn't parse in the invariant culture leaves the picker where it was, so a
    // half-typed date doesn't clear it.
    if (_isSyncingJournalDates || !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
    {
        return;
    }

    try
    {
        _isSyncingJournalDates = true;
        // Only the date part is kept, so any time of day in the text is dropped. While the flag is
        // set, the picker callback won't write the reformatted text back into JournalDate as it is
        // being typed.
        JournalDatePickerDate = new DateTimeOffset(parsed.Date);
    }
    finally
    {
        _isSyncingJournalDates = false;
    }
}

partial void OnJournalDatePickerDateChanged(DateTimeOffset? value)
{
    // A cleared picker (null) leaves the typed date unchanged.
    if (_isSyncingJournalDates || value is null)
    {
        return;
    }

    try
    {
        _isSyncingJournalDates = true;
        // Writes the yyyy-MM-dd form, and the flag stops OnJournalDateChanged from pushing this
        // value back into the picker.
        JournalDate = value.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
    finally
    {
        _isSyncingJournalDates = false;
    }
}
}
