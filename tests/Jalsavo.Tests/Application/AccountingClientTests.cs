/*
 * Tests LocalAccountingClient against an InMemoryJalsavoStore that is seeded with one organisation
 * and a membership for the actor in a chosen role. The helpers chain: DraftAsync creates a draft,
 * PostAsync posts it at the draft's current revision, and PayAsync allocates a receipt to bank
 * account 090 at the revision it is given. Each step raises the revision, so a test must pass the
 * latest record to the next call. The tests cover draft editing and concurrency, status
 * transitions, posting and reports, payment limits, voids, credit notes and write-offs, journals,
 * tax checks, cutover opening balances, posting authority and contact audit events.
 */
using Jalsavo.Application.Accounting;
using Jalsavo.Application.Common;
using Jalsavo.Application.Contacts;
using Jalsavo.Application.Persistence;
using Jalsavo.Domain.Identity;
using Jalsavo.Domain.Organisations;
using Jalsavo.Domain.Security;

namespace Jalsavo.Tests.Application;

public sealed class AccountingClientTests
{
    /// <summary>
    /// Company and Actor are shared by all tests, but each Open builds a new store, so no state
    /// carries over from one test to another.
    /// </summary>
    private static readonly Organisation Company = new(OrganisationId.New(), "Test Company");
    private static readonly UserId Actor = UserId.New();

    /// <summary>
    /// Defaults to the Owner role; the authority test passes Bookkeeper to see posting refused.
    /// </summary>
    private static (InMemoryJalsavoStore Store, LocalAccountingClient Client) Open(JalsavoUserRole role = JalsavoUserRole.Owner)
    {
        var store = new InMemoryJalsavoStore(Company, new OrganisationMembership(Company.Id, Actor, role));
        return (store, new LocalAccountingClient(store, Company, Actor));
    }

    /// <summary>
    /// The default lines are 1 × 100 and 2 × 50, each with 10 tax, giving net 200, tax 20 and gross
    /// 220. The currency is passed as "aud", and the test expects it back as "AUD".
    /// </summary>
    private static Task<DraftAccountingDocumentRecord> DraftAsync(
        IAccountingClient client, string type = "SalesInvoice", params DraftAccountingDocumentLineCommand[] lines) =>
        client.CreateDraftAsync(new CreateDraftAccountingDocumentCommand(
            client.OrganisationId, client.ActorUserId, type, null, "REF-1", "aud",
            lines.Length > 0 ? lines : [new("Consulting", "200", 1m, 100m, 10m), new("Support", "200", 2m, 50m, 10m)]));

    private static Task<PostedLedgerEntryRecord> PostAsync(IAccountingClient client, DraftAccountingDocumentRecord draft) =>
        client.PostDraftAsync(new PostDraftAccountingDocumentCommand(client.OrganisationId, draft.DraftId, client.ActorUserId, draft.Revision));

    /// <summary>
    /// Allocates the whole payment to one document at the revision given, so callers must pass a
    /// freshly fetched record after posting.
    /// </summary>
    private static Task<PaymentRecord> PayAsync(IAccountingClient client, DraftAccountingDocumentRecord draft, decimal amount) =>
        client.RecordPaymentAsync(new RecordPaymentCommand(client.OrganisationId, client.ActorUserId, null, "090", "Receipt", null!,
            [new RecordPaymentAllocationCommand(draft.DraftId, draft.Revision, amount)]));

    [Fact]
    public async Task DraftsAreCreatedUpdatedListedAndDiscarded()
    {
        var (_, client) = Open();
        var draft = await DraftAsync(client);
        // A new draft starts at revision 1 with totals 200 + 20 = 220.
        Assert.Equal(("Draft", 1, "AUD", 200m, 20m, 220m), (draft.Status, draft.Revision, draft.CurrencyCode, draft.NetTotal, draft.TaxTotal, draft.GrossTotal));

        // Updating at revision 1 gives revision 2; one line of 3 × 100 with 30 tax gives gross
        // 330.
        var updated = await client.UpdateDraftAsync(new UpdateDraftAccountingDocumentCommand(
            client.OrganisationId, draft.DraftId, client.ActorUserId, 1, null, "REF-2", "AUD", [new("Consulting", "200", 3m, 100m, 30m)]));
        Assert.Equal((2, "REF-2", 330m), (updated.Revision, updated.Reference, updated.GrossTotal));
        Assert.Equal(330m, (await client.GetDraftAsync(draft.DraftId)).GrossTotal);
        // Revision 1 is stale once the draft is at 2, so the update is refused with a concurrency
        // conflict.
        await Assert.ThrowsAsync<ConcurrencyConflictException>(() => client.UpdateDraftAsync(new UpdateDraftAccountingDocumentCommand(
            client.OrganisationId, draft.DraftId, client.ActorUserId, 1, null, "stale", "AUD", [new("x", "200", 1m, 1m, 0m)])));

        await client.DiscardDraftAsync(new DiscardDraftAccountingDocumentCommand(client.OrganisationId, draft.DraftId, client.ActorUserId, 2));
        Assert.Empty(await client.ListDraftsAsync());
    }

    [Fact]
    public async Task LifecycleNumbersOnAuthoriseAndRefusesTransitionsTheStatusForbids()
    {
        var (_, client) = Open();
        var draft = await DraftAsync(client);
        // Move always sends the revision of the record it is given, so each transition has to
        // chain from the result of the previous one.
        Task<DraftAccountingDocumentRecord> Move(DraftAccountingDocumentRecord current, string action) =>
            client.TransitionDraftAsync(new TransitionDraftAccountingDocumentCommand(client.OrganisationId, current.DraftId, client.ActorUserId, current.Revision, action));

        // MarkSent is refused while the document is still a draft.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Move(draft, "MarkSent"));
        var submitted = await Move(draft, "Submit");
        // The lowercase "approve" is accepted. Approval numbers the invoice INV-000001 at revision
        // 3: 1 at creation, 2 after Submit, 3 after approve.
        var authorised = await Move(submitted, "approve");
        Assert.Equal(("Authorised", "INV-000001", 3), (authorised.Status, authorised.DocumentNumber, authorised.Revision));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Move(authorised, "Submit"));

        await PostAsync(client, authorised);
        var posted = await client.GetDraftAsync(draft.DraftId);
        Assert.Equal(("Posted", "INV-000001"), (posted.Status, posted.DocumentNumber));
        // Posting keeps the document number, and MarkSent is allowed only once the document is
        // posted.
        Assert.Equal("Sent", (await Move(posted, "MarkSent")).Status);
        // A revision one ahead of the posted record is refused with an ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => client.DiscardDraftAsync(
            new DiscardDraftAccountingDocumentCommand(client.OrganisationId, draft.DraftId, client.ActorUserId, posted.Revision + 1)));
    }

    [Fact]
    public async Task PostedInvoiceAndPaymentGiveBalancedReportsAndPaidSettlement()
    {
        var (_, client) = Open();
        var draft = await DraftAsync(client);
        var entry = await PostAsync(client, draft);
        var posted = await client.GetDraftAsync(draft.DraftId);
        Assert.Equal("Unpaid", (await client.GetSettlementStateAsync(draft.DraftId)).SettlementStatus);
        Assert.Single((await client.BuildAgedDocumentsAsync("SalesInvoice")).Rows);

        // Pays the full gross of 220.
        var payment = await PayAsync(client, posted, 220m);

        Assert.Equal(220m, payment.Amount);
        var settlement = await client.GetSettlementStateAsync(draft.DraftId);
        Assert.Equal(("Paid", 220m, 0m), (settlement.SettlementStatus, settlement.PaidAmount, settlement.DueAmount));
        Assert.Equal("Paid", (await client.GetDraftAsync(draft.DraftId)).Status);
        var trialBalance = await client.BuildTrialBalanceAsync();
        // After posting and payment, 610 nets to 0, bank 090 has a 220 debit, and 200 and GST
        // together have 200 + 20 = 220 in credits, so the totals match with no variance.
        Assert.Equal((220m, 220m, 0m), (trialBalance.TotalDebits, trialBalance.TotalCredits, trialBalance.Variance));
        Assert.Equal(220m, trialBalance.Rows.Single(row => row.AccountCode == "090").Debit);
        Assert.Equal(0m, trialBalance.Rows.Single(row => row.AccountCode == "610").NetAmount);
        Assert.Equal(3, (await client.BuildGeneralLedgerAsync("200")).Rows.Count + (await client.BuildGeneralLedgerAsync("090")).Rows.Count);
        Assert.Equal(200m, (await client.BuildProfitAndLossAsync()).NetProfit);
        var balanceSheet = await client.BuildBalanceSheetAsync();
        // Assets are the 220 in the bank, liabilities the 20 GST, and equity the 200 profit, with
        // no variance.
        Assert.Equal((220m, 20m, 200m, 0m), (balanceSheet.Assets, balanceSheet.Liabilities, balanceSheet.Equity, balanceSheet.Variance));
        Assert.Equal(20m, (await client.BuildTaxSummaryAsync()).NetGstPayable);
        // A fully paid invoice no longer appears in aged receivables.
        Assert.Empty((await client.BuildAgedDocumentsAsync("SalesInvoice")).Rows);
        var drilldown = await client.BuildLedgerEntryDrilldownAsync(entry.LedgerEntryId);
        Assert.Equal((draft.DraftId, "Paid"), (drilldown.SourceDraftId!.Value, drilldown.PostedDocumentState));
        Assert.Single(await client.ListPaymentsAsync());
    }

    [Fact]
    public async Task PaymentsBeyondTheAmountDueOrOnUnpostedDraftsAreRefused()
    {
        var (_, client) = Open();
        var draft = await DraftAsync(client);
        // A payment against a draft that has not been posted is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => PayAsync(client, draft, 10m));
        await PostAsync(client, draft);
        var posted = await client.GetDraftAsync(draft.DraftId);
        // Paying 100 of 220 leaves the invoice PartPaid with 120 due.
        await PayAsync(client, posted, 100m);
        var partPaid = await client.GetDraftAsync(draft.DraftId);
        Assert.Equal("PartPaid", partPaid.Status);

        // 120.01 is one cent over the 120 due, so it is refused. The failed attempt records no
        // payment, so the list still holds one.
        await Assert.ThrowsAsync<ArgumentException>(() => PayAsync(client, partPaid, 120.01m));
        Assert.Equal(120m, (await client.GetSettlementStateAsync(draft.DraftId)).DueAmount);
        Assert.Single(await client.ListPaymentsAsync());
    }

    [Fact]
    public async Task VoidReversesThePostingAndCreditNoteAndWriteOffSettleTheBalance()
    {
        var (_, client) = Open();
        var voidable = await DraftAsync(client);
        var entry = await PostAsync(client, voidable);
        var posted = await client.GetDraftAsync(voidable.DraftId);

        var voided = await client.VoidPostedDocumentAsync(new VoidPostedDocumentCommand(client.OrganisationId, voidable.DraftId, client.ActorUserId, posted.Revision, "Void", "void-1"));

        Assert.Equal("Voided", voided.SettlementState.SettlementStatus);
        Assert.Equal("Voided", (await client.GetDraftAsync(voidable.DraftId)).Status);
        var ledger = await client.ListLedgerEntriesAsync();
        // Exactly one ledger entry is a reversal, and it points at the original posting.
        Assert.Equal(entry.LedgerEntryId, ledger.Single(item => item.ReversesLedgerEntryId is not null).ReversesLedgerEntryId);
        // After the void, every account nets back to zero.
        Assert.All((await client.BuildTrialBalanceAsync()).Rows, row => Assert.Equal(0m, row.NetAmount));

        var invoice = await DraftAsync(client);
        await PostAsync(client, invoice);
        // Revision 2 is the invoice's revision after posting. A 20 credit against the 220 leaves
        // 200 due, so the invoice is PartSettled.
        var credit = await client.CreateCreditNoteAsync(new CreateCreditNoteCommand(client.OrganisationId, invoice.DraftId, client.ActorUserId, 2, 20m, "CN-1", "cn-1"));
        Assert.Equal(("PartSettled", 200m), (credit.SettlementState.SettlementStatus, credit.SettlementState.DueAmount));
        // The credit note raised the revision to 3. Writing off the remaining 200 to account 470
        // leaves nothing due.
        var writeOff = await client.WriteOffDocumentBalanceAsync(new WriteOffDocumentBalanceCommand(client.OrganisationId, invoice.DraftId, client.ActorUserId, 3, 200m, "470", "WO-1", "wo-1"));
        Assert.Equal(("WrittenOff", 0m), (writeOff.SettlementState.SettlementStatus, writeOff.SettlementState.DueAmount));
        Assert.Equal("WrittenOff", (await client.GetDraftAsync(invoice.DraftId)).Status);
        // The three corrections are the void, the credit note and the write-off.
        Assert.Equal(3, (await client.ListCorrectionsAsync()).Count);
        Assert.Equal(0m, (await client.BuildTrialBalanceAsync()).Variance);
    }

    [Fact]
    public async Task UnbalancedJournalsAndArchivedDraftsPostNothing()
    {
        var (_, client) = Open();
        // The lines are a debit of 100 against a credit of 60, out by 40, so posting is refused
        // and the draft stays a Draft.
        var unbalanced = await DraftAsync(client, "ManualJournal", new("Debit", "400", 1m, 100m, 0m), new("Credit", "800", 1m, -60m, 0m));
        await Assert.ThrowsAsync<ArgumentException>(() => PostAsync(client, unbalanced));
        Assert.Equal("Draft", (await client.GetDraftAsync(unbalanced.DraftId)).Status);

        var journal = await DraftAsync(client, "ManualJournal", new("Debit", "400", 1m, 100m, 0m), new("Credit", "800", 1m, -100m, 0m));
        // An archived journal cannot be posted, and no ledger entry has been written so far.
        var archived = await client.TransitionDraftAsync(new TransitionDraftAccountingDocumentCommand(client.OrganisationId, journal.DraftId, client.ActorUserId, 1, "Archive"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => PostAsync(client, archived));
        Assert.Empty(await client.ListLedgerEntriesAsync());

        var reversible = await DraftAsync(client, "ManualJournal", new("Debit", "400", 1m, 100m, 0m), new("Credit", "800", 1m, -100m, 0m));
        var entry = await PostAsync(client, reversible);
        var reversal = await client.ReverseLedgerEntryAsync(new ReverseLedgerEntryCommand(client.OrganisationId, entry.LedgerEntryId, client.ActorUserId, "Undo"));
        Assert.Equal(entry.LedgerEntryId, reversal.ReversesLedgerEntryId);
        // An entry that has already been reversed cannot be reversed again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ReverseLedgerEntryAsync(
            new ReverseLedgerEntryCommand(client.OrganisationId, entry.LedgerEntryId, client.ActorUserId, "Again")));
    }

    [Fact]
    public async Task TaxCalculationFlagsAVarianceThatBlocksPosting()
    {
        var (_, client) = Open();
        // Ten percent of 123.45 is 12.345, which the client expects as 12.35. The given 12
        // differs, so the check fails and posting is refused.
        var draft = await DraftAsync(client, "SalesInvoice", new DraftAccountingDocumentLineCommand("Goods", "200", 1m, 123.45m, 12m));

        var tax = await client.CalculateDraftTaxAsync(draft.DraftId);

        Assert.False(tax.IsValid);
        Assert.Equal(12.35m, tax.Lines.Single().ExpectedTaxAmount);
        await Assert.ThrowsAsync<ArgumentException>(() => PostAsync(client, draft));
    }

    [Fact]
    public async Task CutoverOpeningBalancesPostOnceAndUnblockPosting()
    {
        var (store, client) = Open();
        // With the cutover recorded and posting not yet allowed, the draft cannot post.
        await client.UpdateCutoverStateAsync("MigrationCutover", new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), false, "Closing TB");
        var draft = await DraftAsync(client);
        await Assert.ThrowsAsync<ArgumentException>(() => PostAsync(client, draft));

        var cutover = new CutoverApplicationService(store);
        // Bank 1000 and loan −400 sum to 600, so the accepted entry adds a −600 line to account
        // 390 to balance it.
        var command = new AcceptOpeningBalancesCommand(Company.Id.Value, Actor.Value, "MigrationCutover",
            new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), "Closing TB", [new("090", "Bank", 1000m), new("800", "Loan", -400m)]);
        var result = await cutover.AcceptOpeningBalancesAsync(command);

        Assert.True(result.CutoverState.PostingAllowed);
        Assert.Equal(-600m, result.OpeningBalanceEntry.Lines.Single(line => line.AccountCode == "390").Amount);
        // Accepting opening balances a second time is refused, and after the first acceptance the
        // earlier draft posts.
        await Assert.ThrowsAsync<InvalidOperationException>(() => cutover.AcceptOpeningBalancesAsync(command));
        await PostAsync(client, draft);
    }

    [Fact]
    public async Task PostingAuthorityFollowsRoleAndOperatingMode()
    {
        var (_, bookkeeper) = Open(JalsavoUserRole.Bookkeeper);
        var draft = await DraftAsync(bookkeeper);
        // The Bookkeeper role is denied posting.
        await Assert.ThrowsAsync<AccountingAuthorityDeniedException>(() => PostAsync(bookkeeper, draft));

        var (_, owner) = Open();
        // Even for an owner, the TeamServerOfflineCache mode removes the PostDraft capability, so
        // posting is denied.
        var state = await owner.UpdatePostingAuthorityStateAsync(new UpdatePostingAuthorityCommand(Company.Id.Value, Actor.Value, "TeamServerOfflineCache", "Owner"));
        Assert.False(state.CapabilityFor(PostingAuthorityOperation.PostDraft).IsAvailable);
        var offline = await DraftAsync(owner);
        await Assert.ThrowsAsync<AccountingAuthorityDeniedException>(() => PostAsync(owner, offline));
    }

    [Fact]
    public async Task ContactsAreCreatedAndUpdatedUnderRevisionsWithAuditEvents()
    {
        var (_, client) = Open();
        var contact = await client.CreateContactAsync(new CreateContactCommand(Company.Id.Value, Actor.Value, " Acme Pty Ltd ", ""));
        // The display name is trimmed, the empty email comes back as null, and the contact starts
        // at revision 1.
        Assert.Equal(("Acme Pty Ltd", null, 1), (contact.DisplayName, (string?)contact.Email, contact.Revision));

        var updated = await client.UpdateContactAsync(new UpdateContactCommand(Company.Id.Value, contact.ContactId, Actor.Value, 1, "Acme", "ap@acme.test"));

        Assert.Equal(("Acme", "ap@acme.test", 2), (updated.DisplayName, updated.Email, updated.Revision));
        Assert.Equal("Acme", (await client.GetContactAsync(contact.ContactId)).DisplayName);
        await Assert.ThrowsAsync<ConcurrencyConflictException>(() => client.UpdateContactAsync(
            new UpdateContactCommand(Company.Id.Value, contact.ContactId, Actor.Value, 1, "Stale", null)));
        // One audit event is recorded for each contact change, in the order the changes were made.
        Assert.Equal(["ContactCreated", "ContactUpdated"], (await client.ListAuditEventsAsync()).Select(item => item.Action));
    }
}
