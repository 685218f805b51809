/*
 * Immutable record with the same overlay fields as the contact and item records, keyed by a source
 * employee ID string.
 */
namespace Jalsavo.Persistence.Sqlite;

public sealed record LocalPayrollEmployeeOverlayRecord(
    Guid OverlayId,
    Guid OrganisationId,
    string SourceEmployeeId,
    string OverlayType,
    DateTime CreatedAt,
    Guid CreatedBy,
    int Revision,
    string Status,
    string PayloadJson);
