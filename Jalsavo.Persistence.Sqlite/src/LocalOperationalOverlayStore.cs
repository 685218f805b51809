/*
 * Two immutable records: one holds an overlay's current state with its identifiers, states,
 * revision number and JSON payload, and one holds a single past revision of that payload with who
 * changed it and when.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Persistence.Sqlite;

public sealed record LocalOperationalOverlayRecord(
    Guid OverlayId,
    Guid OrganisationId,
    string EntityType,
    string SourceEntityId,
    string LocalEntityId,
    string OverlayType,
    DateTime CreatedAt,
    Guid CreatedBy,
    DateTime UpdatedAt,
    Guid UpdatedBy,
    int Revision,
    string Status,
    string ValidationState,
    string ConflictState,
    string RemoteSyncState,
    string? SourceSnapshotId,
    string? SourceSystem,
    string? SourceEntityType,
    string? SourceEntityVersion,
    string PayloadJson)
{
    /// <summary>
    /// Revision 1 yields "Created overlay"; any other value, including 0 or a negative, yields
    /// "Updated overlay".
    /// </summary>
    public string ChangeReason => Revision == 1 ? "Created overlay" : "Updated overlay";
}

/// <summary>
/// ChangeReason is a stored string here, not computed from Revision as on the overlay record.
/// </summary>
public sealed record LocalOperationalOverlayRevisionRecord(
    Guid OverlayRevisionId,
    Guid OverlayId,
    int Revision,
    string PayloadJson,
    DateTime ChangedAt,
    Guid ChangedBy,
    string ChangeReason,
    string? ValidationSummary,
    string? SourceSnapshotId);
