/*
 * Pulls accounting data for one connected tenant, resource by resource, and records the outcome as
 * a sync run. The shared store holds connections, per-resource cursors and runs across calls.
 * RunPullAsync first needs a saved connection, which ConnectDemoTenant can create. For each name
 * in PullResources it reads the cursor, fetches a page through the pull client, writes the
 * advanced cursor back, and collects a step and the page's diagnostics. A later run therefore
 * resumes from wherever the cursors were left.
 */
namespace Jalsavo.Integration.Xero;

public sealed class XeroPullSyncService
{
    private readonly InMemoryXeroSyncStore store;
    private readonly IXeroPullClient pullClient;

    public XeroPullSyncService(InMemoryXeroSyncStore store, IXeroPullClient pullClient)
    {
        this.store = store;
        this.pullClient = pullClient;
    }

    public XeroTenantConnection ConnectDemoTenant(Guid organisationId)
    {
        // Reuses the organisation's first stored connection, so repeated calls return it instead
        // of adding another.
        var existing = store.ListConnections(organisationId).FirstOrDefault();
        if (existing is not null)
        {
            return existing;
        }

        // Otherwise saves a new connection whose access expiry is 30 minutes after the current UTC
        // time.
        return store.SaveConnection(new XeroTenantConnection(
            Guid.NewGuid(),
            organisationId,
            Guid.Parse("44444444-4444-4444-4444-444444444444"),
            "Demo Company (AU)",
            "demo-access-token",
            "demo-refresh-token",
            DateTime.UtcNow.AddMinutes(30),
            XeroOAuthOptions.DefaultPullScopes,
            DateTime.UtcNow));
    }

    public IReadOnlyList<XeroTenantConnection> ListConnections(Guid organisationId) => store.ListConnections(organisationId);

    public async Task<XeroSyncRun> RunPullAsync(Guid organisationId, Guid tenantId, CancellationToken cancellationToken = default)
    {
        // Throws before any cursor is read or changed when this organisation has no connection for
        // the tenant.
        var connection = store.GetConnection(organisationId, tenantId)
            ?? throw new InvalidOperationException("Xero tenant is not connected.");

        var runId = Guid.NewGuid();
        var startedAt = DateTime.UtcNow;
        var steps = new List<XeroSyncStep>();
        var diagnostics = new List<XeroApiCallDiagnostic>();

        foreach (var resource in PullResources)
        {
            // Cancellation is checked between resources; cursors already saved stay advanced, but
            // the throw means no run is stored.
            cancellationToken.ThrowIfCancellationRequested();
            var cursor = store.GetCursor(organisationId, tenantId, resource);
            var page = await pullClient.PullAsync(connection, cursor, cancellationToken);

            // Saving the cursor right after each page lets the next run start from the page's next
            // modified-since time and journal offset, even if a later resource fails.
            store.SaveCursor(organisationId, tenantId, cursor with
            {
                ModifiedSinceUtc = page.NextModifiedSinceUtc,
                JournalOffset = page.NextJournalOffset,
            });

            steps.Add(new XeroSyncStep(resource, "Completed", page.RecordsRead, page.PagesRead, page.NextModifiedSinceUtc, page.NextJournalOffset));
            diagnostics.AddRange(page.Diagnostics);
        }

        // Every step and the run are marked Completed; a failure throws instead of producing a
        // failed run.
        return store.SaveRun(new XeroSyncRun(runId, organisationId, tenantId, startedAt, DateTime.UtcNow, "Completed", steps, diagnostics));
    }

    public XeroSyncRun? GetRun(Guid runId) => store.GetRun(runId);

    /// <summary>
    /// The pull walks these resources in this order, one cursor each.
    /// </summary>
    private static readonly IReadOnlyList<string> PullResources =
    [
        "Organisation",
        "Accounts",
        "TaxRates",
        "TrackingCategories",
        "Contacts",
        "Currencies",
        "Items",
        "Invoices",
        "BankTransactions",
        "CreditNotes",
        "Payments",
        "ManualJournals",
        "PurchaseOrders",
        "Journals",
    ];
}
