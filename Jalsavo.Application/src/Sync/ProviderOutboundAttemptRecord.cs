/*
 * Immutable record of one numbered attempt for an operation, with a start time and nullable
 * completion, HTTP status, request id, error and response-hash fields.
 */
namespace Jalsavo.Application.Sync;

public sealed record ProviderOutboundAttemptRecord(
    Guid AttemptId,
    Guid OperationId,
    int AttemptNumber,
    string Status,
    DateTime StartedAtUtc,
    DateTime? CompletedAtUtc,
    int? HttpStatusCode,
    string? ProviderRequestId,
    string? ErrorCode,
    string? ErrorMessage,
    string? ResponsePayloadHash);
