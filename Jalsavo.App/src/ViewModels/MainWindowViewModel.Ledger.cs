/*
 * Runs the manual journal editor over the accounting client and exposes the banking workbench.
 * NewJournalDraft resets the editor, and OpenJournalDraft loads a stored draft over that reset.
 * Each line's account choices come from the "Ledger:Chart of Accounts" section rows.
 * IsJournalDraftValid gates every save and post. SaveJournalDraftAsync creates the draft while
 * _journalDraft is null and updates it otherwise, and posting always saves first so it posts the
 * latest revision. Each save or post replaces the journal's row in "Ledger:Manual Journals".
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.Application.Accounting;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// The ledger workspace and its manual journal editor. Drafts, revisions and postings go through
/// the company file's accounting client.
/// </summary>
public partial class MainWindowViewModel
{
    private LedgerWorkspaceViewModel? _ledgerWorkspace;
    /// <summary>
    /// This is null until the first save or an open. Afterwards it holds the record the client
    /// returned, and that record's revision is sent with the next update or post.
    /// </summary>
    private DraftAccountingDocumentRecord? _journalDraft;

    public LedgerWorkspaceViewModel LedgerWorkspace => _ledgerWorkspace ??= new LedgerWorkspaceViewModel(this);

    /// <summary>
    /// When there is no current section this is false, so the plain list layout applies.
    /// </summary>
    public bool IsLedgerRegisterListLayout => CurrentSection?.DeclaredListHarness == ListHarnessKind.RegisterList;

    public bool IsLedgerListLayout => !IsLedgerRegisterListLayout;

    /// <summary>
    /// Opens an empty two-line journal, the Ledger's New Journal action.
    /// </summary>
    [RelayCommand]
    private void NewJournalDraft()
    {
        var ledger = LedgerWorkspace;
        // Clearing the stored draft makes the next save a create rather than an update.
        _journalDraft = null;
        DraftReference = string.Empty;
        // Chained assignment clears both status texts.
        DraftWorkflowStatus = ledger.JournalValidationStatus = string.Empty;
        ledger.JournalDraftLines.Clear();
        ledger.IsJournalEditorReadOnly = false;
        ledger.JournalDraftOverlayStripStatus = "Overlay Revision: Unsaved";
        ledger.JournalDraftPostingStripStatus = "Posting State: Not Posted";
        ledger.JournalDraftValidationStripStatus = "Validation State: Not checked";
        // Two blank lines, because validation needs at least two lines with amounts.
        AddJournalDraftLine();
        AddJournalDraftLine();
        ledger.IsJournalDraftModalOpen = true;
    }

    /// <summary>
    /// A selected local journal draft opens in the editor with its reference, date, revision and
    /// lines, so its next save is a revision and it can be posted.
    /// </summary>
    internal void OpenJournalDraft(WorkItemRowViewModel? row)
    {
        // Only local overlay rows can open. The draft list is fetched by blocking on
        // ListDraftsAsync until it returns. A journal is found only while its status is "Draft"
        // and its source reference equals the row's reference.
        if (row is not { IsLocalOverlay: true }
            || _accountingClient.ListDraftsAsync().GetAwaiter().GetResult().FirstOrDefault(draft =>
                draft is { DocumentType: FinancialDocumentKinds.ManualJournal, Status: "Draft" } && SourceReferenceForDraft(draft) == row.Reference) is not { } draft)
        {
            return;
        }

        // The reset also opens the modal. Its two blank lines are removed next, and _journalDraft
        // is set only after the reset, which nulls it.
        NewJournalDraft();
        var ledger = LedgerWorkspace;
        ledger.JournalDraftLines.Clear();
        _journalDraft = draft;
        DraftReference = draft.Reference;
        // A draft without a transaction date keeps the editor's current date.
        ledger.JournalDate = draft.TransactionDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? ledger.JournalDate;
        ledger.JournalDraftOverlayStripStatus = "Overlay Revision: " + draft.Revision.ToString(CultureInfo.InvariantCulture);
        foreach (var source in draft.Lines)
        {
            AddJournalDraftLine();
            var line = ledger.JournalDraftLines[^1];
            line.Description = source.Description;
            // The account is matched by code. A code with no option leaves the account null, which
            // validation then reports.
            line.SelectedAccount = line.AccountOptions.FirstOrDefault(option => option.Code == source.AccountCode);
            // A non-negative amount goes to the debit side and a negative one to the credit side,
            // so -150 shows as credit "150.00".
            var amount = Math.Abs(source.UnitAmount).ToString("0.00", CultureInfo.InvariantCulture);
            (line.DebitText, line.CreditText) = source.UnitAmount >= 0m ? (amount, string.Empty) : (string.Empty, amount);
        }
    }

    [RelayCommand]
    private void AddJournalDraftLine()
    {
        var ledger = LedgerWorkspace;
        // Every chart row becomes an option with its reference as the account code.
        var accounts = GetSectionRows("Ledger:Chart of Accounts")
            .Select(row => new InvoiceAccountOptionViewModel(row.Reference, row.Name, row.Type))
            .ToList();
        var line = new JournalDraftLineViewModel(ledger.JournalDraftLines.Count + 1, accounts);
        // Any edit to the line recomputes the editor totals.
        line.PropertyChanged += (_, _) => UpdateJournalDraftTotals();
        ledger.JournalDraftLines.Add(line);
        ledger.SelectedJournalDraftLine = line;
        UpdateJournalDraftTotals();
    }

    [RelayCommand]
    private void RemoveSelectedJournalDraftLine()
    {
        var ledger = LedgerWorkspace;
        if (ledger.SelectedJournalDraftLine is not { } line)
        {
            return;
        }

        ledger.JournalDraftLines.Remove(line);
        // After a removal the lines are renumbered so they stay 1 to n.
        for (var index = 0; index < ledger.JournalDraftLines.Count; index++)
        {
            ledger.JournalDraftLines[index].LineNumber = index + 1;
        }

        // Selection moves to the last line, or to null when none are left.
        ledger.SelectedJournalDraftLine = ledger.JournalDraftLines.LastOrDefault();
        UpdateJournalDraftTotals();
    }

    [RelayCommand]
    private void ValidateJournalDraft() => IsJournalDraftValid();

    [RelayCommand]
    private async Task SaveJournalDraftFromModal()
    {
        if (IsJournalDraftValid())
        {
            await SaveJournalDraftAsync();
        }
    }

    /// <summary>
    /// Saves the edited lines over the stored draft as its next revision.
    /// </summary>
    [RelayCommand]
    private async Task SaveJournalDraftRevisionFromModal()
    {
        // A revision needs a stored draft. Once one exists, this takes the same save path as a
        // first save, which then updates.
        if (_journalDraft is null)
        {
            LedgerWorkspace.JournalValidationStatus = "Save the draft before saving a revision.";
            return;
        }

        if (IsJournalDraftValid())
        {
            await SaveJournalDraftAsync();
        }
    }

    [RelayCommand]
    private async Task PostJournalDraftFromModal()
    {
        var ledger = LedgerWorkspace;
        if (!IsJournalDraftValid())
        {
            return;
        }

        try
        {
            // The saved record's revision goes to the post command, so the post refers to exactly
            // what was just stored.
            var draft = await SaveJournalDraftAsync();
            var entry = await _accountingClient.PostDraftAsync(new PostDraftAccountingDocumentCommand(
                _accountingClient.OrganisationId, draft.DraftId, _accountingClient.ActorUserId, draft.Revision));
            var row = PostedJournalRow(entry, draft.Reference);
            // The posted row replaces the draft row listed under the draft's source reference.
            InsertOrReplaceWorkItem("Ledger:Manual Journals", row, SourceReferenceForDraft(draft));
            await ShowPostedLedgerAsync([row]);

            // A posted journal can't be edited or posted again.
            ledger.IsJournalEditorReadOnly = true;
            ledger.CanPostJournalDraft = false;
            ledger.JournalDraftPostingStripStatus = "Posting State: Posted " + row.Reference;
            DraftWorkflowStatus = $"Posted {draft.Reference} as {row.Reference}.";
            ledger.JournalValidationStatus = DraftWorkflowStatus;
        }
        catch (Exception exception)
        {
            // A failure in either the save or the post shows only its message, and the editor
            // stays editable.
            ledger.JournalValidationStatus = exception.Message;
        }
    }

    /// <summary>
    /// Lists a posted entry among the journal entries and refreshes the posted trial balance rows
    /// from the accounting client.
    /// </summary>
    [RelayCommand]
    private void CloseJournalDraftModal() => LedgerWorkspace.IsJournalDraftModalOpen = false;

    private async Task<DraftAccountingDocumentRecord> SaveJournalDraftAsync()
    {
        var ledger = LedgerWorkspace;
        var lines = ledger.JournalDraftLines
            .Select(line => new DraftAccountingDocumentLineCommand(line.Description, line.SelectedAccount?.Code ?? string.Empty, 1m, line.SignedAmount, 0m))
            .ToList();
        // A blank reference becomes "Manual journal " followed by the journal date text.
        var reference = string.IsNullOrWhiteSpace(DraftReference) ? "Manual journal " + ledger.JournalDate : DraftReference;
        // A date that won't parse is sent as null.
        DateOnly? date = DateTime.TryParse(ledger.JournalDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? DateOnly.FromDateTime(parsed) : null;
        // The old listing key is captured before _journalDraft is replaced, so a renamed draft
        // replaces its old row instead of adding a second one.
        var listedAs = _journalDraft is null ? null : SourceReferenceForDraft(_journalDraft);
        // The currency is always "AUD". An update sends the stored revision along with the new
        // lines.
        _journalDraft = _journalDraft is null
            ? await _accountingClient.CreateDraftAsync(new CreateDraftAccountingDocumentCommand(
                _accountingClient.OrganisationId, _accountingClient.ActorUserId, FinancialDocumentKinds.ManualJournal, null, reference, "AUD", lines, date))
            : await _accountingClient.UpdateDraftAsync(new UpdateDraftAccountingDocumentCommand(
                _accountingClient.OrganisationId, _journalDraft.DraftId, _accountingClient.ActorUserId, _journalDraft.Revision, null, reference, "AUD", lines));
        DraftReference = _journalDraft.Reference;
        ledger.JournalDraftOverlayStripStatus = "Overlay Revision: " + _journalDraft.Revision.ToString(CultureInfo.InvariantCulture);
        DraftWorkflowStatus = $"Saved {_journalDraft.Reference} revision {_journalDraft.Revision}.";
        InsertOrReplaceWorkItem("Ledger:Manual Journals", JournalDraftRow(_journalDraft), listedAs);
        return _journalDraft;
    }

    /// <summary>
    /// The shown amount is the sum of positive line amounts, which is the debit total: lines of
    /// +100 and -100 show "100.00".
    /// </summary>
    private static WorkItemRowViewModel JournalDraftRow(DraftAccountingDocumentRecord draft) => new(
        SourceReferenceForDraft(draft), draft.Reference, "Local overlay Manual Journal", MoneyDisplay(draft.Lines.Where(line => line.UnitAmount > 0).Sum(line => line.UnitAmount)),
        draft.Status, "warning", "Local", draft.Status, LocalOverlayCount: 1);

    /// <summary>
    /// A journal needs at least two lines, each with an account and one side only, whose debits
    /// equal its credits.
    /// </summary>
    private bool IsJournalDraftValid()
    {
        var ledger = LedgerWorkspace;
        UpdateJournalDraftTotals();
        var lines = ledger.JournalDraftLines;
        var debits = lines.Sum(line => line.Debit);
        var credits = lines.Sum(line => line.Credit);
        // The checks run in order and only the first failure is reported. Lines with no amount on
        // either side are ignored. For example, debits of 100 against credits of 90 report
        // "Journal does not balance: debits 100.00, credits 90.00."
        string? problem =
            lines.Count(line => line.Debit != 0m || line.Credit != 0m) < 2 ? "Manual journal must have at least two balanced lines."
            : lines.Any(line => (line.Debit != 0m || line.Credit != 0m) && line.SelectedAccount is null) ? "Every journal line needs an account."
            : lines.Any(line => line.Debit != 0m && line.Credit != 0m) ? "A journal line takes a debit or a credit, not both."
            : debits != credits ? $"Journal does not balance: debits {MoneyDisplay(debits)}, credits {MoneyDisplay(credits)}."
            : null;
        ledger.JournalValidationStatus = problem ?? "Journal balances and is ready to post.";
        ledger.JournalDraftValidationStripStatus = problem is null ? "Validation State: Balanced" : "Validation State: Needs review";
        // Posting is enabled only for a valid journal whose editor is still editable.
        ledger.CanPostJournalDraft = problem is null && !ledger.IsJournalEditorReadOnly;
        return problem is null;
    }

    private void UpdateJournalDraftTotals()
    {
        var ledger = LedgerWorkspace;
        var debits = ledger.JournalDraftLines.Sum(line => line.Debit);
        var credits = ledger.JournalDraftLines.Sum(line => line.Credit);
        ledger.JournalDebitTotal = MoneyDisplay(debits);
        ledger.JournalCreditTotal = MoneyDisplay(credits);
        // The variance is debits minus credits: 100 and 90 show "10.00".
        ledger.JournalVariance = MoneyDisplay(debits - credits);
    }
}

/// <summary>
/// The banking workbench: the transaction queue of the Banking module.
/// </summary>
public partial class MainWindowViewModel
{
    private BankingWorkspaceViewModel? _bankingWorkspace;

    public BankingWorkspaceViewModel BankingWorkspace
    {
        get
        {
            // Built on first access. The shell's PropertyChanged is subscribed to at that moment,
            // so later changes to the section, page, search text or detail row refresh the
            // workbench.
            if (_bankingWorkspace is null)
            {
                _bankingWorkspace = new BankingWorkspaceViewModel(this);
                PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName is nameof(CurrentSection) or nameof(CurrentWorkItemPage) or nameof(SearchText) or nameof(SelectedReferenceDetailRow))
                    {
                        _bankingWorkspace.NotifyWorkbenchChanged();
                    }
                };
            }

            return _bankingWorkspace;
        }
    }

    /// <summary>
    /// Shows only for a Banking section that uses the work-queue list harness.
    /// </summary>
    public bool IsBankingWorkbenchVisible =>
        CurrentSection is { ModuleName: "Banking", ListHarness: ListHarnessKind.WorkQueueList };

    /// <summary>
    /// Sums the amounts parsed from each row's display text, so "1,200.00" and "-200.00" give
    /// "1,000.00". Unparseable amounts count as 0.
    /// </summary>
    internal static string BankingBalanceDisplay(IEnumerable<WorkItemRowViewModel> rows) =>
        MoneyDisplay(rows.Sum(row => ParseMoneyText(row.Amount)));

    /// <summary>
    /// Opens a queue row in the workbench's own detail pane rather than the reference modal.
    /// </summary>
    internal void SelectOperationalQueueRowInline(WorkItemRowViewModel row) => SelectedReferenceDetailRow = row;
}
