/*
 * Decides whether a local record may produce an outbound provider create operation, checking in a
 * fixed order: record authority, then operation kind, then whether the entity type matches the
 * create operation, and finally the remote mapping state. Every refusal is a non-eligible result
 * carrying a short code and an explanation. The only eligible path is a non-provider-owned,
 * non-converted record with a supported create operation and an unmapped remote state.
 */
namespace Jalsavo.Application.Sync;

public sealed record ProviderRecordPublishingState(
    string EntityType,
    string LocalEntityId,
    ProviderRecordAuthority Authority,
    int LocalRevision,
    string BaseEvidenceRevision,
    RemoteMappingState RemoteMappingState);

public sealed record ProviderPublishingEligibility(
    bool IsEligible,
    string Code,
    string Explanation);

public sealed class ProviderPublishingEligibilityService
{
    /// <summary>
    /// Order of checks decides which code is reported: a provider-owned record asking for an update
    /// gets ProviderOwned, not UpdatesDeferred, because authority is checked first.
    /// </summary>
    public ProviderPublishingEligibility Evaluate(
        ProviderRecordPublishingState record,
        ProviderPublishingOperationKind operation)
    {
        ArgumentNullException.ThrowIfNull(record);

        if (record.Authority == ProviderRecordAuthority.ProviderOwned)
            return Blocked("ProviderOwned", "Provider-owned records cannot generate outbound accounting update or create operations.");

        if (record.Authority == ProviderRecordAuthority.Converted)
            return Blocked("OwnershipTransitionUnavailable", "Converted ownership is reserved for the later provider-record update programme.");

        if (operation == ProviderPublishingOperationKind.UpdateProviderRecord)
            return Blocked("UpdatesDeferred", "Programme 1 publishes new Jalsavo-owned outcomes and does not update provider records.");

        // Entity types match case-insensitively, so CreateContact with "contact" passes, while
        // CreateSalesInvoice with "Contact" is blocked as OperationNotSupported.
        if (!SupportsCreate(record.EntityType, operation))
            return Blocked("OperationNotSupported", $"{operation} is not supported for {record.EntityType}.");

        // Only Unmapped is eligible; a record already submitted, confirmed or changed remotely is
        // refused so the same create is not issued twice.
        return record.RemoteMappingState switch
        {
            RemoteMappingState.Unmapped => new ProviderPublishingEligibility(
                true,
                "Eligible",
                "The Jalsavo-owned record is eligible for an append-only provider create operation."),
            RemoteMappingState.AwaitingConfirmation => Blocked(
                "AwaitingConfirmation",
                "The provider operation was already executed or submitted and must be confirmed before retry."),
            RemoteMappingState.Confirmed => Blocked(
                "AlreadyConfirmed",
                "The Jalsavo-owned record already has a confirmed provider mapping."),
            RemoteMappingState.RemoteProjectionChanged => Blocked(
                "RemoteProjectionChanged",
                "The provider projection changed after confirmation; further publication is blocked for review."),
            _ => Blocked("UnknownMappingState", "The remote mapping state is not supported.")
        };
    }

    /// <summary>
    /// Any operation kind other than the two create kinds returns false.
    /// </summary>
    private static bool SupportsCreate(string entityType, ProviderPublishingOperationKind operation) =>
        operation switch
        {
            ProviderPublishingOperationKind.CreateContact => string.Equals(entityType, "Contact", StringComparison.OrdinalIgnoreCase),
            ProviderPublishingOperationKind.CreateSalesInvoice => string.Equals(entityType, "SalesInvoice", StringComparison.OrdinalIgnoreCase),
            _ => false
        };

    private static ProviderPublishingEligibility Blocked(string code, string explanation) => new(false, code, explanation);
}
