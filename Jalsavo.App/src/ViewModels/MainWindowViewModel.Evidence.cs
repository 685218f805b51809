/*
 * Loads the open company's imported data and local ledger state, and records bank reconciliation
 * decisions. LoadCompanyImport prefers the current temporal projection's raw XML and falls back to
 * the latest import batch. LoadLocalLedgerState blocks on the accounting client to put posted
 * journals, open manual-journal drafts and stored reconciliation overlays into the sections.
 * ReconcileBankTransaction turns a banking action into a decision from the workflow service, saves
 * it as an overlay keyed by the bank row's reference and applies it. ApplyBankDecision keeps
 * _bankDecisions and the section rows in step.
 */
using System.Globalization;
using System.Text.Json;
using Jalsavo.Application.Accounting;
using Jalsavo.Application.Banking;
using Jalsavo.Import.GardeVo;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// What the open company holds beside its sections' source: its imported evidence as one backup
/// (the backup set its current entity snapshots project, as a datapack or a sync landed them, or
/// else the imported XML), the journals posted in its store and its bank reconciliation decisions.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// Used both to filter the overlays read back on load and to tag the overlays saved for each
    /// decision.
    /// </summary>
    private const string BankReconciliationEntityType = "BankTransaction";

    private readonly BankReconciliationWorkflowService _bankReconciliation = new();
    /// <summary>
    /// Latest decision per bank row reference, compared ordinally; Match and Unmatch read it, and
    /// loading a company rebuilds it from stored overlays.
    /// </summary>
    private readonly Dictionary<string, BankReconciliationDecision> _bankDecisions = new(StringComparer.Ordinal);

    private static GardeVoImportResult? LoadCompanyImport(LocalCompanyFileDatabase database)
    {
        // A projected snapshot takes precedence, and the latest import batch is read only when no
        // projection exists.
        if (database.LoadCurrentTemporalProjection() is { } projection)
        {
            return DemoAccountingWorkspace.LoadImportResultFromRawXml(projection.RawXml, projection.SourceFileName, projection.SourceChecksumSha256);
        }

        return database.GetLatestImportBatch() is { } batch
            ? DemoAccountingWorkspace.LoadImportResultFromRawXml(batch.RawXml, batch.SourceFileName, batch.SourceChecksumSha256)
            : null;
    }

    /// <summary>
    /// The journals posted in the company file go back into the ledger when it opens, its saved
    /// journal drafts into its manual journals, and its saved reconciliation decisions onto their
    /// bank rows.
    /// </summary>
    private void LoadLocalLedgerState(LocalCompanyFileDatabase database)
    {
        // The async client calls are blocked on here. Manual journals keep the default type, while
        // other entries take their source type and so stay out of the Manual Journals section.
        var journals = _accountingClient.ListLedgerEntriesAsync().GetAwaiter().GetResult()
            .Select(entry => entry.SourceType == FinancialDocumentKinds.ManualJournal ? PostedJournalRow(entry, null) : PostedJournalRow(entry, null, entry.SourceType));
        ShowPostedLedgerAsync(journals).GetAwaiter().GetResult();
        // Only manual-journal drafts still in Draft status are listed.
        foreach (var draft in _accountingClient.ListDraftsAsync().GetAwaiter().GetResult().Where(draft => draft.DocumentType == FinancialDocumentKinds.ManualJournal && draft.Status == "Draft"))
        {
            InsertOrReplaceWorkItem("Ledger:Manual Journals", JournalDraftRow(draft));
        }

        // Cleared before reloading so decisions from a previously opened company do not carry
        // over.
        _bankDecisions.Clear();
        foreach (var overlay in database.LoadOperationalOverlays(_accountingClient.OrganisationId).Where(item => item.EntityType == BankReconciliationEntityType))
        {
            // Each payload is a decision that ReconcileBankTransaction serialised and saved.
            ApplyBankDecision(overlay.SourceEntityId, JsonSerializer.Deserialize<BankReconciliationDecision>(overlay.PayloadJson)!);
        }
    }

    /// <summary>
    /// The reference falls back from the given one to the entry's own, then to its source type. The
    /// amount shows the debit total, with debit and credit totals in the paid and due columns;
    /// journal 42 becomes JNL-42.
    /// </summary>
    private static WorkItemRowViewModel PostedJournalRow(PostedLedgerEntryRecord entry, string? reference, string type = "Manual Journal") =>
        new(
            "JNL-" + entry.JournalNumber.ToString(CultureInfo.InvariantCulture),
            reference ?? entry.Reference ?? entry.SourceType,
            type,
            MoneyDisplay(entry.Lines.Sum(line => line.Debit)),
            "Posted",
            "success",
            "Local",
            "Posted",
            AmountPaid: MoneyDisplay(entry.Lines.Sum(line => line.Debit)),
            AmountDue: MoneyDisplay(entry.Lines.Sum(line => line.Credit)),
            LocalOverlayCount: 1);

    /// <summary>
    /// Lists posted journals in the ledger's journals and the posted balances in its trial balance,
    /// and counts them in the Reports overview.
    /// </summary>
    private async Task ShowPostedLedgerAsync(IEnumerable<WorkItemRowViewModel> journals)
    {
        // The Reports overview count is updated before any rows are inserted.
        await CountPostedInReportRowsAsync();
        foreach (var row in journals)
        {
            // Manual journals appear in both their own section and Journal Entries; other types
            // appear only in Journal Entries.
            if (row.Type == "Manual Journal")
            {
                InsertOrReplaceWorkItem("Ledger:Manual Journals", row);
            }

            InsertOrReplaceWorkItem("Ledger:Journal Entries", row);
        }

        foreach (var balance in (await _accountingClient.BuildTrialBalanceAsync()).Rows)
        {
            // The posted suffix on the account code keeps these rows apart from rows keyed by the
            // bare code.
            InsertOrReplaceWorkItem("Ledger:Trial Balance", new WorkItemRowViewModel(
                balance.AccountCode + " (posted)", balance.AccountName, "Posted ledger", MoneyDisplay(balance.NetAmount), "Posted", "success", "Local", "Posted",
                AmountPaid: MoneyDisplay(balance.Debit), AmountDue: MoneyDisplay(balance.Credit)));
        }
    }

    /// <summary>
    /// The banking workspace's reconciliation actions on the selected bank row: suggest a payment
    /// match, match the suggestion, split, unmatch, or complete the review of the queue. Each
    /// decision is saved in the company file as an overlay; the bank evidence stays as imported.
    /// </summary>
    internal string ReconcileBankTransaction(string action, WorkItemRowViewModel? row, IReadOnlyList<WorkItemRowViewModel> queue, string title)
    {
        if (_companyFileDatabase is null)
        {
            return "Open a company file before reconciling.";
        }

        // Completing needs no selected row; rows that are neither reconciled nor split are counted
        // as incomplete.
        if (action == "Complete")
        {
            var incomplete = queue
                .Where(item => !BankingWorkspaceViewModel.IsBankingReconciledRow(item) && !BankReconciliationWorkflowService.IsSplit(item.LocalOperationalStatus))
                .Select(item => item.Reference)
                .ToList();
            return _bankReconciliation.CompleteReview(queue.Count, incomplete, title).Status;
        }

        if (row is null)
        {
            return "Select a bank transaction first.";
        }

        // The company file name is recorded as the actor, and the time is taken in UTC.
        var (actor, now) = (CompanyFileName, DateTime.UtcNow);
        var existing = _bankDecisions.GetValueOrDefault(row.Reference);
        // Match needs an earlier suggestion and Unmatch any earlier decision. An unparseable
        // payment ID is sent as Guid.Empty, Split uses the absolute amount, and other actions give
        // null.
        var decision = action switch
        {
            "Suggest" => _bankReconciliation.SuggestMatch(BankLineCandidate(row), BankBookCandidates()) is { } suggestion
                ? _bankReconciliation.SuggestImportedBankTransactionMatch(suggestion, actor, now)
                : null,
            "Match" when existing is { MatchState: "Suggested" } => _bankReconciliation.MatchImportedBankTransaction(
                Guid.TryParse(existing.PaymentId, out var paymentId) ? paymentId : Guid.Empty,
                row.Reference, row.Reference, existing.PaymentReference, row.Amount, row.PaymentState, actor, now),
            "Split" => _bankReconciliation.SplitImportedBankTransaction(row.Reference, row.Reference, row.Amount, Math.Abs(ParseMoneyText(row.Amount)), row.PaymentState, actor, now),
            "Unmatch" when existing is not null => _bankReconciliation.Unmatch(existing, row.Reference, actor, now),
            _ => null
        };
        if (decision is null)
        {
            // Any action besides Suggest and Match that gives no decision gets the unmatch
            // message.
            return action switch
            {
                "Suggest" => $"No payment matches {row.Reference} by amount, date, bank account and party or reference.",
                "Match" => $"Suggest a match for {row.Reference} before matching it.",
                _ => $"{row.Reference} has no reconciliation decision to unmatch."
            };
        }

        // An earlier overlay for the row keeps its ID and creation time, and the revision goes up
        // by one, so the first save is revision 1 and the next is 2.
        var overlay = _companyFileDatabase.LoadOperationalOverlays(_accountingClient.OrganisationId, BankReconciliationEntityType, row.Reference).FirstOrDefault();
        _companyFileDatabase.SaveOperationalOverlay(new LocalOperationalOverlayRecord(
            overlay?.OverlayId ?? Guid.NewGuid(), _accountingClient.OrganisationId, BankReconciliationEntityType, row.Reference, row.Reference, "BankReconciliationMatch",
            overlay?.CreatedAt ?? now, _accountingClient.ActorUserId, now, _accountingClient.ActorUserId, (overlay?.Revision ?? 0) + 1, decision.MatchState, "Valid", "None", "NotMapped",
            string.Empty, "Jalsavo", BankReconciliationEntityType, "1", JsonSerializer.Serialize(decision)));
        // The decision is applied in memory only after the overlay is saved.
        ApplyBankDecision(row.Reference, decision);
        return decision.ReviewStatus;
    }

    private void ApplyBankDecision(string reference, BankReconciliationDecision decision)
    {
        _bankDecisions[reference] = decision;
        // The loop enumerates a snapshot, so rows can be replaced in sections without enumerating
        // the live collection.
        foreach (var (key, section) in _sections.ToList())
        {
            // Only the first row with the reference in each section is updated.
            if (section.Rows.FirstOrDefault(row => string.Equals(row.Reference, reference, StringComparison.Ordinal)) is { } row)
            {
                InsertOrReplaceWorkItem(key, row with { LocalOperationalStatus = decision.MatchState, LocalOverlayCount = 1 });
            }
        }
    }

    /// <summary>
    /// The bank row's reference serves as both ID and reference, and an unparseable date in
    /// SentState becomes DateTime.MinValue.
    /// </summary>
    private static BankReconciliationMatchCandidate BankLineCandidate(WorkItemRowViewModel row) =>
        new(row.Reference, row.Reference, ParseMoneyText(row.Amount), TryParseReportDate(row.SentState, out var date) ? date : DateTime.MinValue,
            row.Name, row.Reference, row.Type, row.PaymentState);

    /// <summary>
    /// The book side: the company's imported payments with their invoice's contact and bank account.
    /// </summary>
    private IReadOnlyList<BankReconciliationMatchCandidate> BankBookCandidates()
    {
        // Without an import there are no book candidates, so Suggest finds no match.
        if (RecordsImport() is not { } result)
        {
            return [];
        }

        // Lookups are keyed by external ID; the first of any duplicates wins, and missing names
        // become empty.
        var contacts = result.Contacts.Where(contact => contact.XeroId is not null).GroupBy(contact => contact.XeroId!.Value).ToDictionary(group => group.Key, group => group.First().Name ?? string.Empty);
        var invoices = result.Invoices.Where(invoice => invoice.XeroId is not null).GroupBy(invoice => invoice.XeroId!.Value).ToDictionary(group => group.Key, group => group.First());
        var accounts = result.Accounts.Where(account => account.XeroId is not null).GroupBy(account => account.XeroId!.Value).ToDictionary(group => group.Key, group => group.First().Name ?? string.Empty);
        // Payments lacking an ID, amount or date are skipped.
        return result.Payments
            .Where(payment => payment is { XeroId: not null, Amount: not null, Date: not null })
            .Select(payment =>
            {
                var invoice = payment.InvoiceId is { } invoiceId ? invoices.GetValueOrDefault(invoiceId) : null;
                // The reference is the payment's own, else its invoice number, else empty; the
                // display reference falls back to the source key via SafeText.
                var reference = payment.Reference ?? invoice?.Number ?? string.Empty;
                return new BankReconciliationMatchCandidate(
                    payment.XeroId!.Value.ToString(), SafeText(reference, payment.SourceKey), payment.Amount!.Value, payment.Date!.Value,
                    invoice?.ContactId is { } contactId ? contacts.GetValueOrDefault(contactId, string.Empty) : string.Empty,
                    reference, payment.PaymentType ?? string.Empty,
                    payment.AccountId is { } accountId ? accounts.GetValueOrDefault(accountId, string.Empty) : string.Empty);
            })
            .ToList();
    }
}
