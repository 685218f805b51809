/*
 * Exercises the stores kept in one company file. These cover overlay and event tables, versioned
 * entity snapshots feeding the temporal projection, the datapack and QBO evidence importers, the
 * evidence sync cursor, and the provider operation outbox. Each test instance creates its own
 * temporary folder and a fresh company file, and Dispose deletes the folder with everything in it.
 * Org and Actor are static, so every test uses the same organisation and actor ids, though each
 * writes to a different database. The datapack and QBO tests build their input files in the same
 * folder with helpers from other test classes.
 */
using System.Text.Json;
using Jalsavo.Application.Sync;
using Jalsavo.Import.Qbo;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.Tests.Persistence;

public sealed class CompanyFileStoresTests : IDisposable
{
    private static readonly Guid Org = Guid.NewGuid();
    private static readonly Guid Actor = Guid.NewGuid();
    /// <summary>
    /// CreateTempSubdirectory makes a uniquely named folder, so each instance's database and input
    /// files stay apart.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-stores-").FullName;
    private readonly LocalCompanyFileDatabase _db;

    public CompanyFileStoresTests()
    {
        // OpenOrCreate has to run before any store call. The slug "stores-co" is passed back later
        // as the company reference in the timeline test.
        _db = new LocalCompanyFileDatabase(Path.Combine(_folder, "stores.jalsavo"));
        _db.OpenOrCreate("Stores Co", "stores-co");
    }

    /// <summary>
    /// The recursive delete also removes the datapack and QBO window files the tests write into the
    /// folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void OverlaysAuditAndActivityEventsAreSavedAndLoaded()
    {
        var now = DateTime.UtcNow;
        _db.SaveContactOverlay(new(Guid.NewGuid(), Org, "LOCAL-CON-1", LocalContactOverlayType.LocalContact.ToString(), now, Actor, 1, "Active", """{"displayName":"Ann"}"""));
        var item = Guid.NewGuid();
        // Two saves with the same id, at revisions 1 and 2, must leave a single row holding the
        // later revision and payload. The item and invoice assertions below check this.
        _db.SaveItemOverlay(new(item, Org, "ITEM-1", "Note", now, Actor, 1, "Active", """{"note":"a"}"""));
        _db.SaveItemOverlay(new(item, Org, "ITEM-1", "Note", now, Actor, 2, "Active", """{"note":"b"}"""));
        var invoice = Guid.NewGuid();
        _db.SaveInvoiceOverlay(new(invoice, Org, "INV-1", "Draft", now, Actor, 1, "Draft", """{"reference":"a"}"""));
        _db.SaveInvoiceOverlay(new(invoice, Org, "INV-1", "Draft", now, Actor, 2, "Draft", """{"reference":"b"}"""));
        _db.SavePayrollEmployeeOverlay(new(Guid.NewGuid(), Org, "EMP-1", "Draft", now, Actor, 1, "Draft", "{}"));
        _db.SavePayrollAuditEvent(new(Guid.NewGuid(), Org, "EMP-1", "FieldChanged", "PayRate", "{}", now, Actor));
        _db.SaveActivityEvent(new(Guid.NewGuid(), Org, "INV-1", "Invoice", "Reviewed", "Local", now));

        Assert.Equal("LocalContact", _db.LoadContactOverlays(Org).Single().OverlayType);
        Assert.Equal((2, """{"note":"b"}"""), (_db.LoadItemOverlays(Org).Single().Revision, _db.LoadItemOverlays(Org).Single().PayloadJson));
        Assert.Equal((2, """{"reference":"b"}"""), (_db.LoadInvoiceOverlays(Org).Single().Revision, _db.LoadInvoiceOverlays(Org).Single().PayloadJson));
        Assert.Equal("EMP-1", _db.LoadPayrollEmployeeOverlays(Org).Single().SourceEmployeeId);
        Assert.Equal("PayRate", _db.LoadPayrollAuditEvents(Org).Single().FieldName);
        Assert.Equal("Reviewed", _db.LoadActivityEvents(Org, "INV-1").Single().Description);
        // Loads are filtered by organisation, so an unknown id returns an empty list.
        Assert.Empty(_db.LoadContactOverlays(Guid.NewGuid()));
    }

    [Fact]
    public void ANewEntityVersionClosesTheOldOneAndLeadsTheProjection()
    {
        var now = DateTime.UtcNow;
        // The import and its snapshot row exist so the entity snapshots below have a datapack
        // snapshot id to reference.
        var import = _db.SaveDatapackImport(new(Guid.NewGuid(), "pack", "pack.zip", "{}", "sha", now, now, """{"xeroTenantId":"tenant-1"}"""));
        var snapshot = Guid.NewGuid();
        _db.SaveDatapackSnapshot(new(snapshot, import, 1, now, now, now, "Full", "{}", null, null));
        // Two versions of one contact key, an hour apart: first "Ann", then "Ann Lee".
        foreach (var (name, at) in new[] { ("Ann", now.AddHours(-1)), ("Ann Lee", now) })
        {
            var payload = JsonSerializer.Serialize(new { SectionName = "Contacts", RecordElementName = "Contact", SourceKey = "xero:c1",
                RawXml = $"<Contact><ContactID>c1</ContactID><Name>{name}</Name></Contact>" });
            // The scope, entity type, source and key are the same in both passes, so the second
            // upsert becomes a newer version of the same record rather than a second record.
            _db.UpsertEntitySnapshot(new(Guid.NewGuid(), "xero-tenant:tenant-1", "Contact", "xero:c1", "GardeVo/Xero", "xero:c1",
                at, at, at, null, name, payload, null, snapshot, null));
        }

        var history = _db.LoadEntitySnapshots("xero-tenant:tenant-1", "GardeVo/Xero", "Contact", "xero:c1");
        Assert.Equal(2, history.Count);
        // Both versions are kept as history, but only one stays open with no ValidToObservedUtc.
        Assert.Single(history, version => version.ValidToObservedUtc is null);
        var projection = _db.LoadCurrentTemporalProjection()!;
        // The projection counts one source record for the key, not one per version, and its XML
        // carries the newer name.
        Assert.Equal(1, projection.SourceRecordCount);
        Assert.Contains("<Name>Ann Lee</Name>", projection.RawXml);
    }

    [Fact]
    public async Task ADatapackIsVerifiedAndImportedOnce()
    {
        // Writes a datapack into this test's folder using the reader tests' helper.
        var pack = Import.JalsavoDatapackReaderTests.WriteDatapack(_folder);

        var first = await new JalsavoDatapackPersistenceImporter().ImportAsync(_db, pack);
        // Importing the same pack again returns the first import's id and adds no entity snapshots
        // or stream outcomes.
        var again = await new JalsavoDatapackPersistenceImporter().ImportAsync(_db, pack);

        Assert.Equal((1, 2, 1), (first.SnapshotCount, first.NewEntitySnapshotCount, first.NewStreamOutcomeCount));
        Assert.Equal((first.DatapackImportId, 0, 0), (again.DatapackImportId, again.NewEntitySnapshotCount, again.NewStreamOutcomeCount));
        Assert.Equal("Passed", _db.GetLatestEvidenceLandingAttestation()!.Status);
        // The account code from the pack reaches the current temporal projection.
        Assert.Contains("<Code>090</Code>", _db.LoadCurrentTemporalProjection()!.RawXml);
    }

    [Fact]
    public async Task AVerifiedQboWindowIsAcceptedAndAFailingOneHoldsTheCursor()
    {
        var importer = new QboEvidencePersistenceImporter();
        // The window helper takes an amount. With 90.00 the window fails on accountsReceivable,
        // and with 100.00 it is verified, as the statuses below show.
        var failing = await new QboEvidenceWindowReader().ReadAsync(Import.QboEvidenceWindowTests.WriteWindow(_folder, "90.00"));
        var refused = importer.ImportAndVerify(_db, failing);
        Assert.Equal(("AccountingFailed", "accountsReceivable"), (refused.Finalization.Status, refused.Finalization.FailureCode));
        // A refused window leaves no accepted source identity or accounting state behind.
        Assert.Null(_db.GetAcceptedQboSourceIdentity());
        Assert.Empty(_db.LoadAcceptedQboAccountingState());

        var window = await new QboEvidenceWindowReader().ReadAsync(Import.QboEvidenceWindowTests.WriteWindow(_folder, "100.00"));
        var accepted = importer.ImportAndVerify(_db, window);

        // Acceptance moves the cursor to the window's end cursor and records one landing run.
        Assert.Equal(("AccountingVerified", window.WindowEndCursor, 1), (accepted.Finalization.Status, accepted.Finalization.AcceptedCursor, accepted.Landing.RunCount));
        Assert.Equal(new QboAcceptedSourceIdentity(3, "realm-1"), _db.GetAcceptedQboSourceIdentity());
        var projection = importer.LoadAcceptedProjection(_db);
        Assert.Equal(100m, projection.Documents.Single(document => document.DocumentNumber == "1001").OpenBalance);
        Assert.Equal("Passed", Assert.Single(projection.VerificationAttestations).Status);
    }

    [Fact]
    public async Task TheEvidenceCursorAdvancesOnlyFromTheAcceptedOne()
    {
        // The sync state store opens the same database by its path rather than through the _db
        // object.
        var store = new GardeVoEvidenceSyncStateStore(_db.DatabasePath);
        var attachment = Guid.NewGuid();
        // The first run starts with no cursor and completes at cursor-1, which becomes the
        // accepted cursor.
        var first = await store.BeginRunAsync(Org, attachment, "FullLatest", null, DateTime.UtcNow, default);
        await store.CompleteRunAndAdvanceCursorAsync(first.RunId, Org, null, "cursor-1", Guid.NewGuid(), Guid.NewGuid(), DateTime.UtcNow, default);
        // The second run claims to start from cursor-0, which is not the accepted cursor-1.
        var second = await store.BeginRunAsync(Org, attachment, "IncrementalSince", "cursor-0", DateTime.UtcNow, default);

        // Completing a run from a stale starting cursor throws. The accepted cursor, the
        // attachment and the report evidence frontier all keep the first run's values.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            store.CompleteRunAndAdvanceCursorAsync(second.RunId, Org, "cursor-0", "cursor-2", Guid.NewGuid(), Guid.NewGuid(), DateTime.UtcNow, default));
        Assert.Equal("cursor-1", (await store.GetStateAsync(Org, default))!.AcceptedCursor);
        Assert.Equal(attachment, _db.GetAcceptedEvidenceAttachmentId(Org));
        Assert.Equal("cursor-1", _db.LoadReportEvidenceFrontier().Reference);
    }

    [Fact]
    public void TheTimelineOfARecordJoinsItsLocalEventsAndItsOutbox()
    {
        var now = DateTime.UtcNow;
        _db.SaveActivityEvent(new(Guid.NewGuid(), Org, "c-1", "Contact", "Edited", "Local", now.AddMinutes(-5)));
        // Enqueueing an outbox operation for the same entity, c-1, adds a "created" entry to that
        // record's timeline.
        var operation = _db.EnqueueProviderOperation(new(Guid.NewGuid(), Org, Guid.NewGuid(), "Contact", "c-1", 1, ProviderRecordAuthority.JalsavoOwned,
            ProviderPublishingOperationKind.CreateContact, "contacts", "key-1", "hash", "{}", "Pending", now, now, null));

        var events = new Jalsavo.Application.Timeline.DocumentTimelineQuery(_db).Execute(new(new("stores-co", Org), "Contact", "c-1"));

        // The local edit, five minutes older than the enqueue, is expected as the first timeline
        // entry.
        Assert.Equal("Edited", events[0].Description);
        // Outbox entries use ids of the form provider-operation:{operation id}:created.
        Assert.Contains(events, item => item.EventId == $"provider-operation:{operation.OperationId:D}:created");
    }

    [Fact]
    public void AStatusMoveTheOutboxRulesForbidIsRefused()
    {
        var now = DateTime.UtcNow;
        var operation = _db.EnqueueProviderOperation(new(Guid.NewGuid(), Org, Guid.NewGuid(), "Contact", "c-1", 1, ProviderRecordAuthority.JalsavoOwned,
            ProviderPublishingOperationKind.CreateContact, "contacts", "key-1", "hash", "{}", "Pending", now, now, null));

        // Enqueueing the same operation under a new OperationId returns the existing operation
        // instead of adding a second one.
        Assert.Equal(operation.OperationId, _db.EnqueueProviderOperation(operation with { OperationId = Guid.NewGuid() }).OperationId);
        // The same operation with a different payload hash is refused rather than merged.
        Assert.Throws<InvalidOperationException>(() => _db.EnqueueProviderOperation(operation with { PayloadHash = "other" }));
        // Pending may not move straight to Confirmed, and the refused update leaves the stored
        // status as Pending.
        Assert.Throws<InvalidOperationException>(() => _db.UpdateProviderOperationStatus(operation.OperationId, "Confirmed", null, now));
        Assert.Equal("Pending", _db.GetProviderOperation(operation.OperationId)!.Status);
    }
}
