/*
 * Immutable record of a confirmation for one operation, with an optional evidence import, a status
 * and UTC timestamps.
 */
namespace Jalsavo.Application.Sync;

public sealed record ProviderConfirmationRecord(
    Guid ConfirmationId,
    Guid OperationId,
    Guid? EvidenceImportId,
    string EvidenceFrontier,
    string Status,
    string? DetailJson,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);
