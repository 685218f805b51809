/*
 * Keeps invoice overlay records in an in-memory list and returns them as already completed tasks.
 * Creating an overlay turns its payload into text, numbers it with the next revision for its
 * organisation and source invoice, and appends it. Listing returns that invoice's records newest
 * first. Both methods take one shared lock, and the seeding constructor lets new revisions
 * continue from existing records.
 */
using System.Linq;
using System.Text.Json;

namespace Jalsavo.Application.Accounting;

public sealed class InvoiceOverlayApplicationService
{
    /// <summary>
    /// Guards _overlays, so each read and write of the list in the two methods happens inside this
    /// lock.
    /// </summary>
    private readonly object _syncRoot = new();
    private readonly List<LocalInvoiceOverlayRecord> _overlays = new();

    public InvoiceOverlayApplicationService()
    {
    }

    public InvoiceOverlayApplicationService(IEnumerable<LocalInvoiceOverlayRecord> overlays)
    {
        ArgumentNullException.ThrowIfNull(overlays);
        _overlays.AddRange(overlays);
    }

    public Task<LocalInvoiceOverlayRecord> CreateOverlayAsync(
        Guid organisationId,
        Guid actorUserId,
        string sourceInvoiceId,
        LocalInvoiceOverlayType overlayType,
        object payload,
        string status = "Active",
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceInvoiceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(status);
        cancellationToken.ThrowIfCancellationRequested();

        // A string payload is stored as given rather than re-encoded as a JSON string; any other
        // object is serialized to JSON.
        var payloadJson = payload is string text ? text : JsonSerializer.Serialize(payload);

        // Revisions count per organisation and source invoice id, compared ignoring case. With no
        // match, DefaultIfEmpty yields 0 so the first revision is 1, and prior revisions 1 and 3
        // give 4.
        lock (_syncRoot)
        {
            // Revision must be calculated and assigned while the same lock covers the complete record.
            var revision = _overlays.Where(overlay => overlay.OrganisationId == organisationId
                && string.Equals(overlay.SourceInvoiceId, sourceInvoiceId, StringComparison.OrdinalIgnoreCase))
                .Select(overlay => overlay.Revision)
                .DefaultIfEmpty()
                .Max() + 1;
            var record = new LocalInvoiceOverlayRecord(
                Guid.NewGuid(),
                organisationId,
                sourceInvoiceId,
                overlayType.ToString(),
                DateTime.UtcNow,
                actorUserId,
                revision,
                status,
                payloadJson);
            _overlays.Add(record);
            return Task.FromResult(record);
        }
    }

    public Task<IReadOnlyList<LocalInvoiceOverlayRecord>> ListOverlaysAsync(
        Guid organisationId,
        string sourceInvoiceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceInvoiceId);
        cancellationToken.ThrowIfCancellationRequested();

        lock (_syncRoot)
        {
            // ToArray copies the matches while the lock is held, so later creates do not change
            // the returned list.
            return Task.FromResult<IReadOnlyList<LocalInvoiceOverlayRecord>>(
                _overlays.Where(overlay => overlay.OrganisationId == organisationId
                    && string.Equals(overlay.SourceInvoiceId, sourceInvoiceId, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(overlay => overlay.CreatedAt)
                    .ToArray());
        }
    }
}
