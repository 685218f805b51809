/*
 * Keeps connections, per-resource sync cursors, pull and push runs, and the outbox in
 * dictionaries, all guarded by one lock so each method reads and changes them as a unit. Outbox
 * items are indexed by both id and idempotency key, which makes enqueueing repeat-safe.
 * ListPendingOutbox releases an item only after every item it depends on has succeeded.
 */
namespace Jalsavo.Integration.Xero;

/// <summary>
/// Deterministic in-memory store for the Xero integration test path.
/// </summary>
public sealed class InMemoryXeroSyncStore
{
    /// <summary>
    /// ListPendingOutbox takes this lock and then calls ListOutbox, which takes it again; this
    /// works because C# locks are reentrant on the same thread.
    /// </summary>
    private readonly object _syncRoot = new();
    private readonly Dictionary<Guid, XeroTenantConnection> _connections = new();
    private readonly Dictionary<(Guid OrganisationId, Guid TenantId, string Resource), XeroSyncCursor> _cursors = new();
    private readonly Dictionary<Guid, XeroSyncRun> _runs = new();
    private readonly Dictionary<Guid, XeroOutboxItem> _outbox = new();
    /// <summary>
    /// Maps each idempotency key to the outbox id that first claimed it.
    /// </summary>
    private readonly Dictionary<string, Guid> _outboxByIdempotencyKey = new();
    private readonly Dictionary<Guid, XeroPushRun> _pushRuns = new();

    public XeroTenantConnection SaveConnection(XeroTenantConnection connection)
    {
        lock (_syncRoot)
        {
            _connections[connection.ConnectionId] = connection;
            return connection;
        }
    }

    public XeroTenantConnection? GetConnection(Guid organisationId, Guid tenantId)
    {
        lock (_syncRoot)
        {
            // Connections are keyed by ConnectionId, so if two stored connections share an
            // organisation and tenant, SingleOrDefault throws InvalidOperationException rather
            // than picking one.
            return _connections.Values.SingleOrDefault(connection => connection.OrganisationId == organisationId && connection.TenantId == tenantId);
        }
    }

    public IReadOnlyList<XeroTenantConnection> ListConnections(Guid organisationId)
    {
        lock (_syncRoot)
        {
            return _connections.Values.Where(connection => connection.OrganisationId == organisationId).OrderBy(connection => connection.TenantName).ToArray();
        }
    }

    public XeroSyncCursor GetCursor(Guid organisationId, Guid tenantId, string resource)
    {
        lock (_syncRoot)
        {
            // A resource with no saved cursor gets a fresh cursor holding only its name, and that
            // default is not stored.
            return _cursors.GetValueOrDefault((organisationId, tenantId, resource), new XeroSyncCursor(resource));
        }
    }

    public void SaveCursor(Guid organisationId, Guid tenantId, XeroSyncCursor cursor)
    {
        lock (_syncRoot)
        {
            // The key takes the resource from the cursor itself, so GetCursor needs the same
            // resource string to read it back.
            _cursors[(organisationId, tenantId, cursor.Resource)] = cursor;
        }
    }

    public XeroSyncRun SaveRun(XeroSyncRun run)
    {
        lock (_syncRoot)
        {
            _runs[run.RunId] = run;
            return run;
        }
    }

    public XeroSyncRun? GetRun(Guid runId)
    {
        lock (_syncRoot)
        {
            return _runs.GetValueOrDefault(runId);
        }
    }

    public XeroOutboxItem EnqueueOutboxItem(XeroOutboxItem item)
    {
        lock (_syncRoot)
        {
            // A repeated key returns the stored item and discards the new one, even if its id or
            // payload differ.
            if (_outboxByIdempotencyKey.TryGetValue(item.IdempotencyKey, out var existingId))
            {
                return _outbox[existingId];
            }

            _outbox[item.OutboxItemId] = item;
            _outboxByIdempotencyKey[item.IdempotencyKey] = item.OutboxItemId;
            return item;
        }
    }

    public IReadOnlyList<XeroOutboxItem> ListOutbox(Guid organisationId, Guid tenantId)
    {
        lock (_syncRoot)
        {
            return _outbox.Values
                .Where(item => item.OrganisationId == organisationId && item.TenantId == tenantId)
                .OrderBy(item => item.CreatedAtUtc)
                .ToArray();
        }
    }

    public IReadOnlyList<XeroOutboxItem> ListPendingOutbox(Guid organisationId, Guid tenantId)
    {
        lock (_syncRoot)
        {
            var all = ListOutbox(organisationId, tenantId);
            // Only succeeded items of this organisation and tenant count, so a dependency on an
            // item outside this list never clears.
            var succeededIds = all.Where(item => item.Status == "Succeeded").Select(item => item.OutboxItemId).ToHashSet();
            // Example: B depends on A. While A is Pending only A is returned, and once A is saved
            // as Succeeded, B is returned. An empty DependsOn passes All, so such items are ready
            // at once.
            return all.Where(item => item.Status == "Pending" && item.DependsOn.All(succeededIds.Contains)).ToArray();
        }
    }

    public XeroOutboxItem SaveOutboxItem(XeroOutboxItem item)
    {
        lock (_syncRoot)
        {
            // Status changes persist by saving the updated item here, which overwrites it by id.
            _outbox[item.OutboxItemId] = item;
            _outboxByIdempotencyKey[item.IdempotencyKey] = item.OutboxItemId;
            return item;
        }
    }

    public XeroPushRun SavePushRun(XeroPushRun run)
    {
        lock (_syncRoot)
        {
            _pushRuns[run.RunId] = run;
            return run;
        }
    }

    public XeroPushRun? GetPushRun(Guid runId)
    {
        lock (_syncRoot)
        {
            return _pushRuns.GetValueOrDefault(runId);
        }
    }
}
