/*
 * Immutable sync task record whose OperationId is nullable and whose details are held as a JSON
 * string.
 */
namespace Jalsavo.Application.Sync;

public sealed record ProviderSyncTaskRecord(
    Guid TaskId,
    Guid OrganisationId,
    Guid? OperationId,
    string TaskType,
    string Status,
    string Summary,
    string DetailJson,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);
