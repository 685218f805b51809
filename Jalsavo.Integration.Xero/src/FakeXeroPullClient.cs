/*
 * Simulates a Xero pull with fixed per-resource record counts. PullAsync looks up the cursor's
 * resource in SeedCounts and reports how many 100-record pages that would take. It also returns a
 * cursor position that marks the data as already pulled. Once the modified-since time reaches the
 * seed stamp, or the journal offset reaches the journal count, the resource yields zero records,
 * so feeding returned values back into the cursor makes the next pull empty.
 */
namespace Jalsavo.Integration.Xero;

/// <summary>
/// Deterministic in-memory pull source that returns fixed record counts without calling Xero.
/// </summary>
public sealed class FakeXeroPullClient : IXeroPullClient
{
    /// <summary>
    /// Reported as the last-modified time of every seeded record, and also used as the "already
    /// pulled" threshold.
    /// </summary>
    private static readonly DateTime SeedModifiedAtUtc = new(2026, 5, 27, 0, 0, 0, DateTimeKind.Utc);

    private static readonly IReadOnlyDictionary<string, int> SeedCounts = new Dictionary<string, int>
    {
        ["Organisation"] = 1,
        ["Accounts"] = 62,
        ["TaxRates"] = 11,
        ["TrackingCategories"] = 1,
        ["Contacts"] = 80,
        ["Currencies"] = 1,
        ["Items"] = 15,
        ["Invoices"] = 82,
        ["BankTransactions"] = 64,
        ["CreditNotes"] = 8,
        ["Payments"] = 61,
        ["ManualJournals"] = 4,
        ["PurchaseOrders"] = 7,
        ["Journals"] = 324
    };

    public Task<XeroPullPage> PullAsync(XeroTenantConnection connection, XeroSyncCursor cursor, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var resourceAlreadyPulled = (cursor.ModifiedSinceUtc >= SeedModifiedAtUtc) ||
                                    (cursor.Resource == "Journals" && cursor.JournalOffset >= SeedCounts["Journals"]);
        // Resources absent from SeedCounts get 0, which gives an empty page with no diagnostics.
        var availableRecords = resourceAlreadyPulled ? 0 : SeedCounts.GetValueOrDefault(cursor.Resource);
        var pageSize = 100;
        // Example: 324 journals give ceiling(3.24) = 4 pages, and 80 contacts give 1.
        var pageCount = availableRecords == 0 ? 0 : Math.Max(1, (int)Math.Ceiling(availableRecords / (decimal)pageSize));
        // Journals jump straight to the end of the seed (324), so the next Journals cursor meets
        // the offset check above.
        var nextJournalOffset = cursor.Resource == "Journals" && availableRecords > 0
            ? availableRecords
            : cursor.JournalOffset;
        var diagnostics = availableRecords == 0
            ? Array.Empty<XeroApiCallDiagnostic>()
            : new[]
            {
                new XeroApiCallDiagnostic(cursor.Resource, "/api.xro/2.0/" + cursor.Resource, "GET", 200, false, DateTime.UtcNow)
            };

        return Task.FromResult(new XeroPullPage(
            cursor.Resource,
            availableRecords,
            pageCount,
            availableRecords > 0 ? SeedModifiedAtUtc : cursor.ModifiedSinceUtc,
            nextJournalOffset,
            diagnostics));
    }
}
