/*
 * Queues test changes for Xero and pushes each pending one through an injected client. The
 * outcomes are saved back to an in-memory store, then a run summary is recorded.
 * EnqueueSupportedTestChange only builds Invoice or Contact upserts, each with a deterministic
 * idempotency key. RunPushAsync needs a stored connection for the organisation and tenant. It
 * walks the pending items in store order and saves each updated item before moving to the next.
 * When any item succeeds, it triggers a pull sync and links that run's id to the push run.
 */
using System.Security.Cryptography;
using System.Text;

namespace Jalsavo.Integration.Xero;

public sealed record XeroPushStep(
    Guid OutboxItemId,
    string EntityType,
    string Operation,
    string Status,
    string? RemoteId,
    IReadOnlyList<string> ValidationErrors,
    string IdempotencyKey);

public sealed record XeroPushResult(
    bool Succeeded,
    string? RemoteId,
    IReadOnlyList<string> ValidationErrors);

public sealed class XeroPushSyncService
{
    private readonly InMemoryXeroSyncStore _store;
    private readonly IXeroPushClient _pushClient;
    private readonly XeroPullSyncService _pullSync;

    public XeroPushSyncService(InMemoryXeroSyncStore store, IXeroPushClient pushClient, XeroPullSyncService pullSync)
    {
        _store = store;
        _pushClient = pushClient;
        _pullSync = pullSync;
    }

    /// <summary>
    /// Throws ArgumentException for any entity type other than Invoice or Contact. Every item
    /// starts as a pending Upsert with a fresh id and the current UTC time.
    /// </summary>
    public XeroOutboxItem EnqueueSupportedTestChange(
        Guid organisationId,
        Guid tenantId,
        string entityType,
        Guid entityId,
        bool forceValidationError = false)
    {
        var supportedEntityType = NormalizeSupportedEntityType(entityType);
        // With forceValidationError set, the payload leaves out entityId and carries only the
        // flag.
        var payloadJson = forceValidationError
            ? $$"""{"entityType":"{{supportedEntityType}}","forceValidationError":true}"""
            : $$"""{"entityType":"{{supportedEntityType}}","entityId":"{{entityId:D}}"}""";
        // The flag is not part of the key, so both payload variants for one entity share a key.
        var idempotencyKey = CreateIdempotencyKey(organisationId, tenantId, supportedEntityType, entityId, "Upsert");
        var item = new XeroOutboxItem(
            Guid.NewGuid(),
            organisationId,
            tenantId,
            supportedEntityType,
            entityId,
            "Upsert",
            idempotencyKey,
            [],
            payloadJson,
            "Pending",
            null,
            [],
            DateTime.UtcNow,
            null);

        return _store.EnqueueOutboxItem(item);
    }

    public IReadOnlyList<XeroOutboxItem> ListOutbox(Guid organisationId, Guid tenantId)
    {
        return _store.ListOutbox(organisationId, tenantId);
    }

    public async Task<XeroPushRun> RunPushAsync(
        Guid organisationId,
        Guid tenantId,
        CancellationToken cancellationToken = default)
    {
        // Fails before anything is pushed when the tenant has no saved connection.
        var connection = _store.GetConnection(organisationId, tenantId)
            ?? throw new InvalidOperationException("Xero tenant is not connected.");
        var startedAt = DateTime.UtcNow;
        var steps = new List<XeroPushStep>();

        // Each item is saved as soon as its push returns, so a cancellation or exception keeps the
        // earlier results stored.
        foreach (var item in _store.ListPendingOutbox(organisationId, tenantId))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await _pushClient.PushAsync(connection, item, cancellationToken);
            var updated = result.Succeeded
                ? item.MarkSucceeded(result.RemoteId ?? string.Empty, DateTime.UtcNow)
                : item.MarkFailed(result.ValidationErrors, DateTime.UtcNow);
            _store.SaveOutboxItem(updated);
            steps.Add(new XeroPushStep(
                updated.OutboxItemId,
                updated.EntityType,
                updated.Operation,
                updated.Status,
                updated.RemoteId,
                updated.ValidationErrors,
                updated.IdempotencyKey));
        }

        XeroSyncRun? pullRun = null;
        // The pull only runs if at least one step ended with status "Succeeded". Otherwise the run
        // keeps a null pull-run id.
        if (steps.Any(step => step.Status == "Succeeded"))
        {
            pullRun = await _pullSync.RunPullAsync(organisationId, tenantId, cancellationToken);
        }

        // A single failed step marks the whole run CompletedWithErrors. An empty outbox gives
        // Completed.
        var status = steps.Any(step => step.Status == "Failed") ? "CompletedWithErrors" : "Completed";
        var pushRun = new XeroPushRun(
            Guid.NewGuid(),
            organisationId,
            tenantId,
            startedAt,
            DateTime.UtcNow,
            status,
            steps,
            pullRun?.RunId);
        return _store.SavePushRun(pushRun);
    }

    public XeroPushRun? GetPushRun(Guid runId)
    {
        return _store.GetPushRun(runId);
    }

    private static string CreateIdempotencyKey(
        Guid organisationId,
        Guid tenantId,
        string entityType,
        Guid entityId,
        string operation)
    {
        // Uppercasing the type and operation makes "invoice" and "Invoice" produce the same key.
        var value = $"{organisationId:D}:{tenantId:D}:{entityType.ToUpperInvariant()}:{entityId:D}:{operation.ToUpperInvariant()}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        // SHA-256 gives 64 hex characters. The first 32 are kept and lowercased, which covers 128
        // bits of the hash.
        return Convert.ToHexString(hash)[..32].ToLowerInvariant();
    }

    private static string NormalizeSupportedEntityType(string entityType)
    {
        // Matching ignores case and surrounding spaces, so " invoice " becomes "Invoice".
        var trimmed = entityType.Trim();
        if (string.Equals(trimmed, "Invoice", StringComparison.OrdinalIgnoreCase))
        {
            return "Invoice";
        }

        if (string.Equals(trimmed, "Contact", StringComparison.OrdinalIgnoreCase))
        {
            return "Contact";
        }

        throw new ArgumentException("Only Invoice and Contact test changes can be queued for Xero push sync.", nameof(entityType));
    }
}
