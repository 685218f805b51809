/*
 * Immutable record of one activity event, compared by value; its source invoice ID may be null.
 */
namespace Jalsavo.Persistence.Sqlite;

public sealed record LocalActivityEventRecord(
    Guid ActivityEventId,
    Guid OrganisationId,
    string? SourceInvoiceId,
    string Category,
    string Description,
    string Layer,
    DateTime OccurredAtUtc);
