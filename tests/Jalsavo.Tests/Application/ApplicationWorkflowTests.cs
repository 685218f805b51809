/*
 * Exercises the application services directly, without the UI: company backup and restore, bank
 * reconciliation, invoice overlays, dashboard and activity feed projections, attachment sync,
 * document timelines and temporal snapshot resolution. Every date derives from the fixed UTC Day,
 * so results do not depend on the clock. Two small in-memory stores at the end hand the timeline
 * and temporal queries fixed lists whatever the request. Dispose removes the temporary root that
 * the backup and attachment tests write under.
 */
using System.IO.Compression;
using System.Text;
using Jalsavo.Application.Accounting;
using Jalsavo.Application.Attachments;
using Jalsavo.Application.Banking;
using Jalsavo.Application.Operations;
using Jalsavo.Application.Temporal;
using Jalsavo.Application.Timeline;

namespace Jalsavo.Tests.Application;

public sealed class ApplicationWorkflowTests : IDisposable
{
    private static readonly DateTime Day = new(2026, 3, 10, 0, 0, 0, DateTimeKind.Utc);
    private readonly string _root = Directory.CreateTempSubdirectory("jalsavo-app-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task BackupRestoresTheFolderAndRefusesAnEntryThatNoLongerMatchesTheManifest()
    {
        // Creating company/docs and taking its parent yields the company folder with one
        // subfolder, so the backup has a nested entry.
        var source = Directory.CreateDirectory(Path.Combine(_root, "company", "docs")).Parent!.FullName;
        File.WriteAllText(Path.Combine(source, "company.db"), "ledger");
        File.WriteAllText(Path.Combine(source, "docs", "note.txt"), "note");
        var backup = Path.Combine(_root, "backup.zip");
        var service = new CompanyBackupService();

        var manifest = await service.CreateBackupAsync(source, backup);
        await service.RestoreBackupAsync(backup, Path.Combine(_root, "restored"));

        // Manifest paths are relative to the source folder and use forward slashes, even for the
        // nested file.
        Assert.Equal(["company.db", "docs/note.txt"], manifest.Files.Select(file => file.RelativePath));
        Assert.Equal("note", File.ReadAllText(Path.Combine(_root, "restored", "docs", "note.txt")));
        // Replaces company.db inside the zip with different content under the same name; the inner
        // using ends before the archive is disposed, so the writer flushes before the archive is
        // saved.
        using (var archive = ZipFile.Open(backup, ZipArchiveMode.Update))
        {
            archive.GetEntry("company.db")!.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("company.db").Open());
            writer.Write("tampered");
        }

        // The tampered entry no longer matches the checksum recorded in the manifest, so the
        // restore throws instead of writing it out.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.RestoreBackupAsync(backup, Path.Combine(_root, "again")));
        Assert.Contains("Checksum mismatch", error.Message);
    }

    [Fact]
    public void BankReconciliationSuggestsMatchesSplitsUnmatchesAndCompletes()
    {
        var service = new BankReconciliationWorkflowService();
        var bankLine = new BankReconciliationMatchCandidate("bank-1", "Deposit", 220m, Day, "Acme Pty", "INV-0001", "In", "090");
        // The two candidates differ from the bank line in different ways: one only by amount, the
        // other by party casing and display reference while keeping the 220 amount.
        var wrongAmount = bankLine with { Reference = "pay-0", Amount = 200m };
        var payment = bankLine with { Reference = "pay-1", DisplayReference = "Payment INV-0001", Party = "ACME" };

        // The candidate with the matching amount is chosen even though its party text differs from
        // the bank line's.
        var suggestion = service.SuggestMatch(bankLine, [wrongAmount, payment]);
        Assert.Equal("pay-1", suggestion!.BookCandidate.Reference);
        // A list holding only the 200 candidate yields no suggestion at all.
        Assert.Null(service.SuggestMatch(bankLine, [wrongAmount]));

        var matched = service.MatchImportedBankTransaction(Guid.NewGuid(), "bank-1", "Deposit", "Payment INV-0001", "$220.00", "090", "Tester", Day);
        Assert.True(BankReconciliationWorkflowService.IsReconciled(matched.MatchState));
        // Unmatching keeps the payment id, but the match state is no longer active.
        var unmatched = service.Unmatch(matched, "Deposit", "Tester", Day);
        Assert.False(BankReconciliationWorkflowService.IsActiveMatch(unmatched.MatchState));
        Assert.Equal(matched.PaymentId, unmatched.PaymentId);
        // Worked split: 10.01 cannot halve evenly, so the reference shows $5.01 and $5.00, with
        // the odd cent going to the first part.
        var split = service.SplitImportedBankTransaction("bank-2", "Fees", "$10.01", 10.01m, "090", "Tester", Day);
        Assert.True(BankReconciliationWorkflowService.IsSplit(split.MatchState));
        Assert.Contains("$5.01 / $5.00", split.PaymentReference);

        // A review listing bank-2 as still open is incomplete and names bank-2 as the first
        // blocker; CompleteReview is called twice so each tuple member reads its own result.
        Assert.Equal((false, "bank-2"), (service.CompleteReview(2, ["bank-2"], "Main").IsComplete, service.CompleteReview(2, ["bank-2"], "Main").FirstIncompleteReference));
        // With no open references, the same review completes.
        Assert.True(service.CompleteReview(2, [], "Main").IsComplete);
    }

    [Fact]
    public async Task InvoiceOverlaysNumberRevisionsPerInvoiceAndListNewestFirst()
    {
        var organisationId = Guid.NewGuid();
        var service = new InvoiceOverlayApplicationService();

        // The first payload is an object that the service turns into JSON; the JSON text passed to
        // the second call is checked below to come back as given.
        await service.CreateOverlayAsync(organisationId, Guid.NewGuid(), "inv-7", LocalInvoiceOverlayType.Note, new { Text = "Call customer" });
        await service.CreateOverlayAsync(organisationId, Guid.NewGuid(), "INV-7", LocalInvoiceOverlayType.SentState, "{\"sent\":true}");
        await service.CreateOverlayAsync(organisationId, Guid.NewGuid(), "inv-8", LocalInvoiceOverlayType.Note, "{}");

        // inv-7, INV-7 and Inv-7 count as one invoice, so its two overlays get revisions 1 and 2,
        // while inv-8 is left out of the list.
        var overlays = await service.ListOverlaysAsync(organisationId, "Inv-7");
        Assert.Equal([2, 1], overlays.Select(overlay => overlay.Revision));
        Assert.Equal(("SentState", "{\"sent\":true}"), (overlays[0].OverlayType, overlays[0].PayloadJson));
        Assert.Contains("Call customer", overlays[1].PayloadJson);
    }

    [Fact]
    public void DashboardProjectsOpenOverdueAndPeriodFiguresAndTheActivityFeedFilters()
    {
        // Starts from the empty source, so only the documents, bank lines and accounts set here
        // take part.
        var source = DashboardProjectionSource.Empty with
        {
            Documents =
            [
                new(DashboardSourceDocumentKind.SalesInvoice, "INV-1", "Acme", "Authorised", Day.AddDays(-40), Day.AddDays(-10), 300m, 200m, 100m),
                new(DashboardSourceDocumentKind.SalesInvoice, "INV-2", "Acme", "Voided", Day.AddDays(-5), Day.AddDays(-1), 999m, 999m, 0m),
                new(DashboardSourceDocumentKind.PurchaseBill, "BILL-1", "Supplier", "Authorised", Day.AddDays(-3), Day.AddDays(7), 80m, 80m, 0m),
            ],
            BankTransactions = [new("DEP-1", Day.AddDays(-2), 100m, false), new("FEE-1", Day.AddDays(-1), -5m, true)],
            LedgerAccounts = [new("090", "Business Bank", "Bank", 1000m), new("200", "Sales", "Revenue", -300m)],
        };

        // Builds the projection from Day, Day minus 30 days and Day; the checks below treat the
        // last two as the trading period.
        var dashboard = new DashboardProjectionQuery().Build(new DashboardProjectionRequest(Day, Day.AddDays(-30), Day, source));

        // Worked figures: INV-1 has 200 outstanding and fell due ten days before Day, so it is
        // both open and overdue; INV-2 is voided and counts nowhere.
        Assert.Equal((200m, 200m, 1, 1), (dashboard.Receivables.OpenAmount, dashboard.Receivables.OverdueAmount, dashboard.Receivables.OpenCount, dashboard.Receivables.OverdueCount));
        // BILL-1 falls due seven days after Day, so its 80 counts as due soon.
        Assert.Equal((80m, 1), (dashboard.Payables.DueSoonAmount, dashboard.Payables.DueSoonCount));
        // Revenue is zero because INV-1 is dated 40 days back, before the period starts; BILL-1
        // gives 80 of expenses; the bank movement is 100 plus -5, or 95.
        Assert.Equal((0m, 80m, 95m), (dashboard.PeriodTrading.Revenue, dashboard.PeriodTrading.Expenses, dashboard.Cash.PeriodBankMovement));
        // The cash balance is the 1000 held on the Bank-type account, and only DEP-1 is
        // unreconciled.
        Assert.Equal((1000m, 1), (dashboard.Cash.Balance, dashboard.Attention.UnreconciledBankTransactionCount));
        Assert.Equal(200m, dashboard.Charts.AgedReceivables[0].Amount);
        Assert.Equal(1000m, dashboard.Charts.CashBalance[^1].Balance);
        Assert.True(dashboard.RecentActivity.Single(item => item.Type == DashboardActivityType.InvoicePayment).IsAvailable);
        Assert.False(dashboard.RecentActivity.Single(item => item.Type == DashboardActivityType.ContactAdded).IsAvailable);

        // Builds a feed record dated the given number of days from Day, varying only the id,
        // category and source.
        ActivityFeedRecord Record(string id, int day, string category, string source) =>
            new(id, Day.AddDays(day), category, "Posted", id, "", "Invoice", id, id, 10m, "AUD", source, "Tester", false, "", "");
        // The category filter is written in lower case, yet it matches the Accounting records.
        var feed = new ActivityFeedQuery().Build(new ActivityFeedQueryRequest(Day.AddDays(-7), Day, "accounting", "", "", "All users", "",
            [Record("a", -1, "Accounting", "Jalsavo"), Record("b", -2, "Accounting", "Xero"), Record("c", -1, "Banking", "Jalsavo"), Record("d", -9, "Accounting", "Jalsavo")]));

        // Worked filter: c is dropped by category, and d, nine days back, falls outside the
        // seven-day window; a and b stay, newest first.
        Assert.Equal(["a", "b"], feed.Records.Select(record => record.Id));
        Assert.Equal(2, feed.CategoryCounts.Single(count => count.Label == "Accounting").Count);
        // Category counts follow the filtered set, so Banking shows zero even though c falls
        // inside the window.
        Assert.Equal(0, feed.CategoryCounts.Single(count => count.Label == "Banking").Count);
    }

    [Fact]
    public async Task AttachmentsAreStoredPushedAndPulledOnce()
    {
        var organisationId = Guid.NewGuid();
        var service = new AttachmentApplicationService(_root);
        // The relative segment and the question mark in the file name do not carry the stored file
        // out of the root: it lands directly in it.
        var saved = await service.SaveLocalAttachmentAsync(organisationId, "Invoices", Guid.NewGuid(), "../terms?.pdf", "application/pdf", Encoding.UTF8.GetBytes("terms"));
        Assert.Equal(Path.GetFullPath(_root), Path.GetDirectoryName(saved.StoragePath));
        // Empty content is refused with an ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => service.SaveLocalAttachmentAsync(organisationId, "Invoices", Guid.NewGuid(), "x", "text/plain", []));

        var push = await service.RunFakePushAsync(organisationId);
        // With 1 as its second argument, the first pull stops as Interrupted; the next pull,
        // without it, completes.
        var firstPull = await service.RunFakePullAsync(organisationId, 1);
        var secondPull = await service.RunFakePullAsync(organisationId);

        Assert.Equal("Pushed", push.Steps.Single().Status);
        Assert.Equal(("Interrupted", "Completed"), (firstPull.Status, secondPull.Status));
        // After the completed pull three attachments are synced, and a further pull runs no steps.
        Assert.Equal(3, (await service.ListAttachmentsAsync(organisationId)).Count(attachment => attachment.SyncStatus == "Synced"));
        Assert.Empty((await service.RunFakePullAsync(organisationId)).Steps);
    }

    [Fact]
    public void TimelineOrdersEvidenceAndStopsAtTheAsAtInstant()
    {
        var snapshotId = Guid.NewGuid();
        // One source snapshot captured an hour after Day, and local events at Day and two days
        // later, so the merged order is Created, snapshot, Posted.
        var store = new TimelineStore(
            [new(snapshotId, "Xero", "INV-1", null, Day.AddHours(1), Guid.NewGuid(), null, null, null)],
            [new(Guid.NewGuid(), "Created", "Draft created", "overlay", Day, "Tester", 1), new(Guid.NewGuid(), "Posted", "Posted", "posting", Day.AddDays(2), "Tester", 2)]);
        var query = new DocumentTimelineQuery(store);
        var request = new DocumentTimelineQueryRequest(new("company-1", Guid.NewGuid()), "Invoice", "draft-1");

        var all = query.Execute(request);
        // Cutting off one day after Day keeps Created and the snapshot and drops Posted.
        var asAt = query.Execute(request with { AsAtUtc = Day.AddDays(1) });

        Assert.Equal(["Created", "Source snapshot captured", "Posted"], all.Select(item => item.Category));
        Assert.Equal(DocumentTimelineCompletenessState.OccurrenceTimeUnavailable, all[1].CompletenessState);
        Assert.Equal(DocumentTimelineEvidenceLayer.PostingLedger, all[2].EvidenceLayer);
        Assert.Equal(2, asAt.Count);
        // A request without a local entity id is rejected.
        Assert.Throws<ArgumentException>(() => query.Execute(request with { LocalEntityId = null }));

        // A provider fact may come without its operation; its mapping still shows.
        var mapping = new Jalsavo.Application.Sync.ProviderRemoteMappingRecord(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "Invoice", "draft-1",
            Jalsavo.Application.Sync.ProviderRecordAuthority.JalsavoOwned, "Xero", null, "remote-1", null, Jalsavo.Application.Sync.RemoteMappingState.Confirmed, Day, Day);
        var mapped = new DocumentTimelineQuery(new TimelineStore([], [], [new(null, [], mapping, null)])).Execute(request);
        Assert.Equal(("Provider mapping recorded", null), (Assert.Single(mapped).Category, mapped[0].LocalRevision));
        Assert.StartsWith("Jalsavo-owned record mapping to Xero", mapped[0].Description);
    }

    [Fact]
    public void TemporalResolverPicksTheObservedWindowOrTheNearestEvidence()
    {
        // Each snapshot's observed window runs from fromDay to toDay days after Day; a null toDay
        // leaves it open-ended.
        TemporalEntitySnapshot Snapshot(int fromDay, int? toDay) =>
            new(Guid.NewGuid(), "company-1", "Invoice", "INV-1", "Xero", "INV-1", null, Day.AddDays(fromDay), Day.AddDays(fromDay), toDay is null ? null : Day.AddDays(toDay.Value), "hash", "{}");
        var first = Snapshot(0, 5);
        var second = Snapshot(10, null);
        // The store hands over the snapshots newest first, so the resolver must order them itself.
        var resolver = new TemporalStateResolver(new TemporalStore([second, first]));
        TemporalEntityResolution At(int day) => resolver.ResolveEntityAt("company-1", "Xero", "Invoice", "INV-1", Day.AddDays(day));

        // Worked cases: day 2 lies in first's window of 0 to 5; day 7 lies in the gap, so the
        // nearest earlier snapshot, first, is used; day 30 lies in second's open window; day -3
        // precedes all evidence, so the earliest later snapshot, first, is used.
        Assert.Equal((first, TemporalResolutionConfidence.ExactObserved), (At(2).Snapshot, At(2).Confidence));
        Assert.Equal((first, TemporalResolutionConfidence.ObservedNearestBefore), (At(7).Snapshot, At(7).Confidence));
        Assert.Equal((second, TemporalResolutionConfidence.ExactObserved), (At(30).Snapshot, At(30).Confidence));
        Assert.Equal((first, TemporalResolutionConfidence.ObservedAfterOnly), (At(-3).Snapshot, At(-3).Confidence));
        // With no snapshots at all, nothing resolves.
        Assert.False(new TemporalStateResolver(new TemporalStore([])).ResolveEntityAt("c", "s", "t", "e", Day).HasSnapshot);
    }

    /// <summary>
    /// Returns the same fixed lists for any request, so the results come from the query's own
    /// ordering and filtering; missing provider facts become an empty list.
    /// </summary>
    private sealed class TimelineStore(
        IReadOnlyList<DocumentTimelineSourceSnapshotFact> snapshots,
        IReadOnlyList<DocumentTimelineLocalEventFact> events,
        IReadOnlyList<DocumentTimelineProviderFact>? providerFacts = null) : IDocumentTimelineEvidenceStore
    {
        public IReadOnlyList<DocumentTimelineSourceSnapshotFact> LoadSourceSnapshotFacts(DocumentTimelineQueryRequest request) => snapshots;
        public IReadOnlyList<DocumentTimelineLocalEventFact> LoadLocalEventFacts(DocumentTimelineQueryRequest request) => events;
        public IReadOnlyList<DocumentTimelineProviderFact> LoadProviderFacts(DocumentTimelineQueryRequest request) => providerFacts ?? [];
    }

    /// <summary>
    /// Returns every snapshot for any key, so the store does no selecting for the resolver.
    /// </summary>
    private sealed class TemporalStore(IReadOnlyList<TemporalEntitySnapshot> snapshots) : ITemporalSnapshotStore
    {
        public IReadOnlyList<TemporalEntitySnapshot> LoadEntitySnapshots(string companyId, string sourceSystem, string entityType, string entityId) => snapshots;
    }
}
