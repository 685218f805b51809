/*
 * Queues a new outbound operation for a local record. It first checks that the record is eligible
 * for the requested kind. It then builds a Pending record with payload and idempotency hashes and
 * returns whatever the store gives back.
 */
using System.Security.Cryptography;
using System.Text;

namespace Jalsavo.Application.Sync;

public sealed class ProviderPublishingOutboxService(
    IProviderPublishingStore store,
    ProviderPublishingEligibilityService eligibility)
{
    public ProviderOutboundOperationRecord QueueCreate(
        Guid organisationId,
        Guid bindingId,
        ProviderRecordPublishingState record,
        ProviderPublishingOperationKind operationKind,
        string dependencyGroup,
        string payloadJson,
        DateTime? nowUtc = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dependencyGroup);
        ArgumentException.ThrowIfNullOrWhiteSpace(payloadJson);

        var result = eligibility.Evaluate(record, operationKind);
        // An ineligible record throws with the result's code and explanation, and nothing is
        // enqueued.
        if (!result.IsEligible)
        {
            throw new InvalidOperationException(
                $"{result.Code}: {result.Explanation}");
        }

        var now = nowUtc ?? DateTime.UtcNow;
        var payloadHash = Sha256(payloadJson);
        // The key uses only binding, kind, entity type, entity id and revision, not the payload,
        // so requeuing the same revision with a different payload gives the same key.
        var idempotencyKey = Sha256(
            $"{bindingId:D}|{operationKind}|{record.EntityType}|{record.LocalEntityId}|{record.LocalRevision}");
        return store.EnqueueProviderOperation(new ProviderOutboundOperationRecord(
            Guid.NewGuid(),
            organisationId,
            bindingId,
            record.EntityType,
            record.LocalEntityId,
            record.LocalRevision,
            record.Authority,
            operationKind,
            dependencyGroup,
            idempotencyKey,
            payloadHash,
            payloadJson,
            ProviderOutboundOperationStatuses.Pending,
            now,
            now,
            null));
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string Sha256(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
