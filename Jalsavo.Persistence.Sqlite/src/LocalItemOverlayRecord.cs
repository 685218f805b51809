/*
 * Immutable record with the same fields as the contact overlay record, but keyed by a source item
 * ID string.
 */
using System;

namespace Jalsavo.Persistence.Sqlite;

public sealed record LocalItemOverlayRecord(
    Guid OverlayId,
    Guid OrganisationId,
    string SourceItemId,
    string OverlayType,
    DateTime CreatedAt,
    Guid CreatedBy,
    int Revision,
    string Status,
    string PayloadJson);
