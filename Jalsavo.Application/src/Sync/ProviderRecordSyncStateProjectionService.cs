/*
 * Reports one sync stage for a posted sales invoice: it finds the candidate for a source draft,
 * picks the latest current SalesInvoice operation for that invoice, and translates its status.
 */
namespace Jalsavo.Application.Sync;

public sealed class ProviderRecordSyncStateProjectionService
{
    private readonly IProviderPublishingCandidateSource _candidateSource;
    private readonly IProviderPublishingStore _store;

    public ProviderRecordSyncStateProjectionService(
        IProviderPublishingCandidateSource candidateSource,
        IProviderPublishingStore store)
    {
        _candidateSource = candidateSource;
        _store = store;
    }

    public ProviderRecordSyncStage LoadSalesInvoice(Guid organisationId, Guid sourceDraftId)
    {
        // SingleOrDefault throws if two candidates share the same SourceDraftId.
        var candidate = _candidateSource.LoadPostedSalesInvoicePublishingCandidates(organisationId)
            .SingleOrDefault(invoice => invoice.SourceDraftId == sourceDraftId);

        // A draft without a posted candidate is reported as Local.
        if (candidate is null)
            return ProviderRecordSyncStage.Local;

        // Entity type and invoice id match case-insensitively; the most recently updated current
        // operation wins.
        var latestIntent = ProviderPublishingOperationSupersession.Current(_store.ListProviderOperations(organisationId))
            .Where(item => string.Equals(item.EntityType, "SalesInvoice", StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.LocalEntityId, candidate.LocalInvoiceId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.UpdatedAtUtc)
            .FirstOrDefault();

        // No matching operation gives a null status, which maps to Local.
        return FromOperationStatus(latestIntent?.Status);
    }

    /// <summary>
    /// Status strings match case-sensitively; any unrecognised or null status falls back to Local.
    /// </summary>
    public static ProviderRecordSyncStage FromOperationStatus(string? status) => status switch
    {
        "Pending" or "Ready" or "Submitted" or "Executing" => ProviderRecordSyncStage.Publishing,
        "ExecutedAwaitingConfirmation" or "UnknownOutcome" => ProviderRecordSyncStage.AwaitingConfirmation,
        "Confirmed" => ProviderRecordSyncStage.Synced,
        "Rejected" or "Conflict" or "RetryableFailure" => ProviderRecordSyncStage.FailedOrConflict,
        _ => ProviderRecordSyncStage.Local
    };
}
