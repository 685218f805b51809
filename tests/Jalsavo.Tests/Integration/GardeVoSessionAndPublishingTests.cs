using System.Net;
using Jalsavo.Application.Sync;
using Jalsavo.Integration.GardeVo;

namespace Jalsavo.Tests.Integration;

public sealed class GardeVoSessionAndPublishingTests
{
    private static readonly Guid Org = Guid.NewGuid();

    [Fact]
    public async Task SessionReusesRefreshesAndSignsInOnlyWhenAsked()
    {
        var partner = new StubPartner { Tokens = Tokens("cached", TimeSpan.FromHours(1), "user-1") };
        var session = new GardeVoPartnerSessionService(partner, partner);

        Assert.Equal("cached", (await session.GetTokensAsync(Org)).AccessToken);
        partner.Tokens = Tokens("expired", TimeSpan.FromSeconds(30), "user-1");
        var refreshed = await session.GetTokensAsync(Org);
        var signedIn = await session.GetTokensAsync(Org, forceInteractive: true);

        Assert.Equal(("refreshed", "user-1", "signed-in", 1, 1), (refreshed.AccessToken, refreshed.Subject, signedIn.AccessToken, partner.Refreshes, partner.SignIns));
    }

    [Fact]
    public async Task ARefusedRefreshClearsTheTokensAndAsksForSignIn()
    {
        var partner = new StubPartner { RefuseRefresh = true, Tokens = Tokens("expired", TimeSpan.Zero, null) };

        await Assert.ThrowsAsync<GardeVoPartnerReauthenticationRequiredException>(() =>
            new GardeVoPartnerSessionService(partner, partner).GetTokensAsync(Org));
        Assert.Null(partner.Tokens);
        Assert.Equal((1, 0), (partner.Refreshes, partner.SignIns));
    }

    [Fact]
    public async Task SyncCycleDispatchesAQueuedContactAndConfirmsItFromEvidence()
    {
        var jobId = Guid.NewGuid();
        var (store, operation) = Queue();
        var cycle = Cycle(store, () => StubHandler.Json($$"""{"jobId":"{{jobId}}","status":3,"operations":[{"status":8,"remoteEntityId":"remote-1","remoteUpdatedUtc":"2026-07-09T10:00:00Z","message":""}]}"""));
        var stages = new List<GardeVoPublishingSyncStage>();

        var result = await cycle.RunAsync(Org, Guid.NewGuid(), "XB", "tenant-1", "token", _ =>
        {
            store.Evidence = new("XB", "tenant-1", "Contact", "remote-1", "r2", Guid.NewGuid(), "cursor-2", DateTime.UtcNow);
            return Task.CompletedTask;
        }, default, stages.Add);

        Assert.Equal((1, 1, 0, 0), (result.DispatchedCount, result.ConfirmedCount, result.AwaitingConfirmationCount, result.FailedCount));
        Assert.Equal("Confirmed", store.GetProviderOperation(operation.OperationId)!.Status);
        Assert.Equal(jobId.ToString("D"), store.Attempts.Single().ProviderRequestId);
        Assert.Equal("cursor-2", store.GetProviderConfirmation(operation.OperationId)!.EvidenceFrontier);
        Assert.Equal([GardeVoPublishingSyncStage.Dispatching, GardeVoPublishingSyncStage.RepairingOutcome,
            GardeVoPublishingSyncStage.BootstrappingEvidence, GardeVoPublishingSyncStage.Reconciling, GardeVoPublishingSyncStage.Complete], stages);
    }

    [Fact]
    public async Task AConflictFromGardeVoIsRecordedWithAFailureTask()
    {
        var (store, operation) = Queue();
        var cycle = Cycle(store, () => StubHandler.Json("""{"error":"duplicate"}""", HttpStatusCode.Conflict));

        var result = await cycle.RunAsync(Org, Guid.NewGuid(), "XB", "tenant-1", "token", _ => Task.CompletedTask, default);

        Assert.Equal(1, result.FailedCount);
        Assert.Equal("Conflict", store.GetProviderOperation(operation.OperationId)!.Status);
        Assert.Equal((409, "gardevo_conflict"), (store.Attempts.Single().HttpStatusCode, store.Attempts.Single().ErrorCode));
        Assert.Equal("Open", store.LoadProviderSyncTasks(Org).Single().Status);
    }

    private static GardeVoPublishingSyncCycle Cycle(OutboxStore store, Func<HttpResponseMessage> respond) =>
        new(store, new HttpGardeVoBridgeClient(new HttpClient(new StubHandler(_ => respond())) { BaseAddress = new Uri("https://bridge.test/") }), store);

    private static (OutboxStore, ProviderOutboundOperationRecord) Queue()
    {
        var store = new OutboxStore();
        var now = DateTime.UtcNow;
        var operation = store.EnqueueProviderOperation(new(Guid.NewGuid(), Org, Guid.NewGuid(), "Contact", "contact-1", 1,
            ProviderRecordAuthority.JalsavoOwned, ProviderPublishingOperationKind.CreateContact, "contacts", "key-1", "hash",
            """{"displayName":"Ann Lee","localContactId":"contact-1","localRevision":1}""", "Pending", now, now, null));
        return (store, operation);
    }

    private static GardeVoPartnerTokenSet Tokens(string access, TimeSpan life, string? subject) =>
        new(access, "refresh-" + access, null, DateTimeOffset.UtcNow + life, subject, null, null);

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
            return RefuseRefresh
                ? Task.FromException<GardeVoPartnerTokenSet>(new InvalidOperationException("invalid_grant"))
                : Task.FromResult(Tokens("refreshed", TimeSpan.FromHours(1), null));
        }

        public Task RevokeRefreshTokenAsync(string refreshToken, CancellationToken ct) => Task.CompletedTask;
        public Task<GardeVoPartnerTokenSet?> GetAsync(Guid org, CancellationToken ct) => Task.FromResult(Tokens);
        public Task SaveAsync(Guid org, GardeVoPartnerTokenSet tokens, CancellationToken ct) => Task.FromResult(Tokens = tokens);
        public Task ClearAsync(Guid org, CancellationToken ct) => Task.FromResult(Tokens = null);
    }

    // Like the company file, the outbox refuses status moves its rules do not list.
    private sealed class OutboxStore : IProviderPublishingStore, IAcceptedProviderEvidenceLookup
    {
        private readonly Dictionary<Guid, ProviderOutboundOperationRecord> _operations = [];
        private readonly List<ProviderRemoteMappingRecord> _mappings = [];
        private readonly Dictionary<Guid, ProviderConfirmationRecord> _confirmations = [];
        private readonly Dictionary<Guid, ProviderSyncTaskRecord> _tasks = [];
        public List<ProviderOutboundAttemptRecord> Attempts { get; } = [];
        public AcceptedProviderEvidenceRecord? Evidence { get; set; }

        public ProviderOutboundOperationRecord EnqueueProviderOperation(ProviderOutboundOperationRecord o) => _operations[o.OperationId] = o;
        public ProviderOutboundOperationRecord? GetProviderOperation(Guid id) => _operations.GetValueOrDefault(id);
        public IReadOnlyList<ProviderOutboundOperationRecord> ListProviderOperations(Guid org) => _operations.Values.ToArray();

        public void UpdateProviderOperationStatus(Guid id, string status, string? error, DateTime at)
        {
            if (!ProviderOutboundOperationStatuses.CanTransition(_operations[id].Status, status))
                throw new InvalidOperationException($"{_operations[id].Status} -> {status}");
            _operations[id] = _operations[id] with { Status = status, LastError = error, UpdatedAtUtc = at };
        }

        public void SaveProviderOutboundAttempt(ProviderOutboundAttemptRecord a) => Attempts.Add(a);
        public IReadOnlyList<ProviderOutboundAttemptRecord> LoadProviderOutboundAttempts(Guid id) => Attempts.Where(a => a.OperationId == id).ToArray();
        public void SaveProviderRemoteMapping(ProviderRemoteMappingRecord m) => _mappings.Add(m);
        public ProviderRemoteMappingRecord? GetProviderRemoteMapping(Guid org, Guid binding, string type, string id) => _mappings.LastOrDefault(m => m.LocalEntityId == id);
        public void SaveProviderConfirmation(ProviderConfirmationRecord c) => _confirmations[c.OperationId] = c;
        public ProviderConfirmationRecord? GetProviderConfirmation(Guid id) => _confirmations.GetValueOrDefault(id);

        public void AcceptProviderConfirmation(ProviderConfirmationAcceptance a)
        {
            SaveProviderConfirmation(a.Confirmation);
            UpdateProviderOperationStatus(a.OperationId, "Confirmed", null, a.AcceptedAtUtc);
        }

        public void SaveProviderSyncTask(ProviderSyncTaskRecord t) => _tasks[t.TaskId] = t;
        public IReadOnlyList<ProviderSyncTaskRecord> LoadProviderSyncTasks(Guid org) => _tasks.Values.ToArray();
        public AcceptedProviderEvidenceRecord? FindAcceptedProviderEvidence(string provider, string org, string type, string id) =>
            Evidence?.RemoteEntityId == id ? Evidence : null;
    }
}
