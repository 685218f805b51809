/*
 * Immutable record pairing a source contact ID with an overlay's type, revision, status and JSON
 * payload string.
 */
namespace Jalsavo.Persistence.Sqlite;

public sealed record LocalContactOverlayRecord(
    Guid OverlayId,
    Guid OrganisationId,
    string SourceContactId,
    string OverlayType,
    DateTime CreatedAt,
    Guid CreatedBy,
    int Revision,
    string Status,
    string PayloadJson);
