/*
 * Covers GardeVoPartnerSessionService token handling and GardeVoPublishingSyncCycle's dispatch of
 * queued provider operations. StubPartner acts as both the authorization client and the token
 * store. It counts sign-ins and refreshes and holds one token set that every organisation shares.
 * The publishing tests use Queue to create a fresh LocalCompanyFileDatabase holding one pending
 * CreateContact operation. They then run the cycle against an HttpGardeVoBridgeClient whose
 * StubHandler returns one canned response, and read the operation, attempts, confirmation, remote
 * mapping and sync tasks back from the store. The database is passed to the cycle twice: once as
 * the outbox store and once as its third dependency.
 */
using System.Net;
using Jalsavo.Application.Sync;
using Jalsavo.Integration.GardeVo;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.Tests.Integration;

public sealed class GardeVoSessionAndPublishingTests
{
    private static readonly Guid Org = Guid.NewGuid();

    [Fact]
    public async Task SessionReusesRefreshesAndSignsInOnlyWhenAsked()
    {
        // A token with an hour left must be returned as cached, with no refresh.
        var partner = new StubPartner { Tokens = Tokens("cached", TimeSpan.FromHours(1), "user-1") };
        var session = new GardeVoPartnerSessionService(partner, partner);

        Assert.Equal("cached", (await session.GetTokensAsync(Org)).AccessToken);
        // A token with only 30 seconds left must be refreshed, not reused.
        partner.Tokens = Tokens("expired", TimeSpan.FromSeconds(30), "user-1");
        var refreshed = await session.GetTokensAsync(Org);
        var signedIn = await session.GetTokensAsync(Org, forceInteractive: true);

        // The stub's refresh returns no subject, yet the result keeps user-1 from the earlier
        // tokens. forceInteractive signs in even though the refreshed tokens are still valid. That
        // gives one refresh and one sign-in.
        Assert.Equal(("refreshed", "user-1", "signed-in", 1, 1), (refreshed.AccessToken, refreshed.Subject, signedIn.AccessToken, partner.Refreshes, partner.SignIns));
    }

    [Fact]
    public async Task ARefusedRefreshClearsTheTokensAndAsksForSignIn()
    {
        // TimeSpan.Zero makes the stored tokens expire the moment they are created, so a refresh
        // is attempted straight away.
        var partner = new StubPartner { RefuseRefresh = true, Tokens = Tokens("expired", TimeSpan.Zero, null) };

        await Assert.ThrowsAsync<GardeVoPartnerReauthenticationRequiredException>(() =>
            new GardeVoPartnerSessionService(partner, partner).GetTokensAsync(Org));
        // After the refused refresh the stored tokens are cleared, and the service throws instead
        // of falling back to an interactive sign-in (SignIns stays 0).
        Assert.Null(partner.Tokens);
        Assert.Equal((1, 0), (partner.Refreshes, partner.SignIns));
    }

    [Fact]
    public async Task SyncCycleDispatchesAQueuedContactAndConfirmsItFromEvidence()
    {
        var jobId = Guid.NewGuid();
        var (store, operation) = Queue();
        // The numeric job status 3 and operation status 8 in this response are expected to count
        // as a confirmed dispatch, as the counts below show.
        var cycle = Cycle(store, () => StubHandler.Json($$"""{"jobId":"{{jobId}}","status":3,"operations":[{"status":8,"remoteEntityId":"remote-1","remoteUpdatedUtc":"2026-07-09T10:00:00Z","message":""}]}"""));
        var stages = new List<GardeVoPublishingSyncStage>();

        // The evidence callback lands remote-1 at cursor-2. That lets reconciliation confirm the
        // operation from evidence and record cursor-2 as the frontier. stages.Add records the
        // order of the stages.
        var result = await cycle.RunAsync(Org, Guid.NewGuid(), "XB", "tenant-1", "token", _ => LandEvidenceAsync(store, "remote-1", "cursor-2"), default, stages.Add);

        Assert.Equal((1, 1, 0, 0), (result.DispatchedCount, result.ConfirmedCount, result.AwaitingConfirmationCount, result.FailedCount));
        Assert.Equal("Confirmed", store.GetProviderOperation(operation.OperationId)!.Status);
        Assert.Equal(jobId.ToString("D"), store.LoadProviderOutboundAttempts(operation.OperationId).Single().ProviderRequestId);
        Assert.Equal("cursor-2", store.GetProviderConfirmation(operation.OperationId)!.EvidenceFrontier);
        Assert.Equal(RemoteMappingState.Confirmed, store.GetProviderRemoteMapping(Org, operation.BindingId, "Contact", "contact-1")!.State);
        // The stages must run in exactly this order.
        Assert.Equal([GardeVoPublishingSyncStage.Dispatching, GardeVoPublishingSyncStage.RepairingOutcome,
            GardeVoPublishingSyncStage.BootstrappingEvidence, GardeVoPublishingSyncStage.Reconciling, GardeVoPublishingSyncStage.Complete], stages);
    }

    [Fact]
    public async Task AContactGardeVoConfirmsAtOnceKeepsAConfirmedLinkToItsRemoteRecord()
    {
        var (store, operation) = Queue();
        // The operation status here is the text "Confirmed" rather than a number, and the evidence
        // callback does nothing. The mapping must still end up confirmed to remote-1.
        var cycle = Cycle(store, () => StubHandler.Json($$"""{"jobId":"{{Guid.NewGuid()}}","status":3,"operations":[{"status":"Confirmed","remoteEntityId":"remote-1","message":""}]}"""));

        await cycle.RunAsync(Org, Guid.NewGuid(), "XB", "tenant-1", "token", _ => Task.CompletedTask, default);

        Assert.Equal("Confirmed", store.GetProviderOperation(operation.OperationId)!.Status);
        var mapping = store.GetProviderRemoteMapping(Org, operation.BindingId, "Contact", "contact-1");
        Assert.Equal(("remote-1", RemoteMappingState.Confirmed), (mapping?.RemoteEntityId, mapping?.State));
    }

    [Fact]
    public async Task AConflictFromGardeVoIsRecordedWithAFailureTask()
    {
        var (store, operation) = Queue();
        // Every request gets a 409. The cycle must record it as a failed Conflict attempt and open
        // one sync task.
        var cycle = Cycle(store, () => StubHandler.Json("""{"error":"duplicate"}""", HttpStatusCode.Conflict));

        var result = await cycle.RunAsync(Org, Guid.NewGuid(), "XB", "tenant-1", "token", _ => Task.CompletedTask, default);

        Assert.Equal(1, result.FailedCount);
        Assert.Equal("Conflict", store.GetProviderOperation(operation.OperationId)!.Status);
        var attempt = store.LoadProviderOutboundAttempts(operation.OperationId).Single();
        Assert.Equal((409, "gardevo_conflict"), (attempt.HttpStatusCode, attempt.ErrorCode));
        Assert.Equal("Open", store.LoadProviderSyncTasks(Org).Single().Status);
    }

    /// <summary>
    /// The handler ignores each request and calls respond for every one, so each call gets a fresh
    /// response object.
    /// </summary>
    private static GardeVoPublishingSyncCycle Cycle(LocalCompanyFileDatabase store, Func<HttpResponseMessage> respond) =>
        new(store, new HttpGardeVoBridgeClient(new HttpClient(new StubHandler(_ => respond())) { BaseAddress = new Uri("https://bridge.test/") }), store);

    private static (LocalCompanyFileDatabase, ProviderOutboundOperationRecord) Queue()
    {
        // Each call uses a new temp folder, so each test starts with an empty outbox. OpenOrCreate
        // must run before the enqueue.
        var store = new LocalCompanyFileDatabase(Path.Combine(Directory.CreateTempSubdirectory("jalsavo-outbox-").FullName, "outbox.jalsavo"));
        store.OpenOrCreate("Outbox Co", "outbox-co");
        var now = DateTime.UtcNow;
        // The operation is bound to Org and to local contact contact-1. The tests later read its
        // mapping by this binding id and that contact id.
        var operation = store.EnqueueProviderOperation(new(Guid.NewGuid(), Org, Guid.NewGuid(), "Contact", "contact-1", 1,
            ProviderRecordAuthority.JalsavoOwned, ProviderPublishingOperationKind.CreateContact, "contacts", "key-1", "hash",
            """{"displayName":"Ann Lee","localContactId":"contact-1","localRevision":1}""", "Pending", now, now, null));
        return (store, operation);
    }

    // Lands one datapack holding the remote contact and accepts it through a completed evidence sync run.
    private static async Task LandEvidenceAsync(LocalCompanyFileDatabase store, string remoteId, string cursor)
    {
        var now = DateTime.UtcNow;
        // The tenant id in the import metadata matches the tenant-1 passed to RunAsync. The cursor
        // becomes the import's window end.
        var import = store.SaveDatapackImport(new(Guid.NewGuid(), "pack", "pack.zip", "{}", cursor, now, now, """{"xeroTenantId":"tenant-1"}"""));
        var snapshot = Guid.NewGuid();
        // The snapshot refers to the import, and the entity snapshot below refers to the snapshot,
        // so the saves must happen in this order.
        store.SaveDatapackSnapshot(new(snapshot, import, 1, now, now, now, "Incremental", "{}", null, null));
        store.UpsertEntitySnapshot(new(Guid.NewGuid(), "xero-tenant:tenant-1", "Contact", remoteId, "GardeVo/Xero", remoteId,
            now, now, now, null, "payload-hash", "{}", null, snapshot, null));
        var runs = new GardeVoEvidenceSyncStateStore(store.DatabasePath);
        // A run that has begun and then completed with the cursor advanced is what makes this
        // import accepted evidence.
        var run = await runs.BeginRunAsync(Org, Guid.NewGuid(), "IncrementalSince", null, now, default);
        await runs.CompleteRunAndAdvanceCursorAsync(run.RunId, Org, null, cursor, Guid.NewGuid(), import, now, default);
    }

    /// <summary>
    /// The refresh token is derived from the access token. Expiry is now plus life, so a zero life
    /// gives tokens that are already expired.
    /// </summary>
    private static GardeVoPartnerTokenSet Tokens(string access, TimeSpan life, string? subject) =>
        new(access, "refresh-" + access, null, DateTimeOffset.UtcNow + life, subject, null, null);

    /// <summary>
    /// Acts as both sides of the session service. Saves and clears write to the shared Tokens
    /// property, which lets tests inspect what the service stored.
    /// </summary>
    private sealed class StubPartner : IGardeVoPartnerAuthorizationClient, IGardeVoPartnerTokenStore
    {
        public bool RefuseRefresh { get; init; }
        public int SignIns { get; private set; }
        public int Refreshes { get; private set; }
        public GardeVoPartnerTokenSet? Tokens { get; set; }

        public Task<GardeVoPartnerTokenSet> SignInAsync(CancellationToken ct)
        {
            SignIns++;
            return Task.FromResult(Tokens("signed-in", TimeSpan.FromHours(1), "user-1"));
        }

        public Task<GardeVoPartnerTokenSet> RefreshAsync(string refreshToken, CancellationToken ct)
        {
            Refreshes++;
            // With RefuseRefresh set, the refresh fails with invalid_grant; otherwise it returns
            // new tokens with no subject.
            return RefuseRefresh
                ? Task.FromException<GardeVoPartnerTokenSet>(new InvalidOperationException("invalid_grant"))
                : Task.FromResult(Tokens("refreshed", TimeSpan.FromHours(1), null));
        }

        public Task RevokeRefreshTokenAsync(string refreshToken, CancellationToken ct) => Task.CompletedTask;
        public Task<GardeVoPartnerTokenSet?> GetAsync(Guid org, CancellationToken ct) => Task.FromResult(Tokens);
        /// <summary>
        /// The assignment inside FromResult stores the tokens and hands back a completed task in
        /// one step.
        /// </summary>
        public Task SaveAsync(Guid org, GardeVoPartnerTokenSet tokens, CancellationToken ct) => Task.FromResult(Tokens = tokens);
        public Task ClearAsync(Guid org, CancellationToken ct) => Task.FromResult(Tokens = null);
    }
}
