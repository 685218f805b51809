/*
 * Holds one queued outbound provider operation: its binding and local entity revision, operation
 * kind, payload and hash, idempotency key, status string, timestamps and last error.
 */
namespace Jalsavo.Application.Sync;

public sealed record ProviderOutboundOperationRecord(
    Guid OperationId,
    Guid OrganisationId,
    Guid BindingId,
    string EntityType,
    string LocalEntityId,
    int LocalRevision,
    ProviderRecordAuthority RecordAuthority,
    ProviderPublishingOperationKind OperationKind,
    string DependencyGroup,
    string IdempotencyKey,
    string PayloadHash,
    string PayloadJson,
    string Status,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    string? LastError);
