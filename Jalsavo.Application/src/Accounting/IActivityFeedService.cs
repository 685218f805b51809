/*
 * Immutable records for an activity feed query: the request pairs filter strings and a date range
 * with the candidate records, and the projection returns records with tallies by category and by
 * source.
 */
namespace Jalsavo.Application.Accounting;

public sealed record ActivityFeedQueryRequest(
    DateTime FromDate,
    DateTime ToDate,
    string Category,
    string ActivityType,
    string Source,
    string Actor,
    string EntityType,
    IReadOnlyList<ActivityFeedRecord> Records);

public sealed record ActivityFeedProjection(
    IReadOnlyList<ActivityFeedRecord> Records,
    IReadOnlyList<ActivityFeedCountProjection> CategoryCounts,
    IReadOnlyList<ActivityFeedCountProjection> SourceCounts);

/// <summary>
/// One label and its tally, shared by category and source counts.
/// </summary>
public sealed record ActivityFeedCountProjection(string Label, int Count);

/// <summary>
/// Amount is nullable, so entries without a monetary value leave it null.
/// </summary>
public sealed record ActivityFeedRecord(
    string Id,
    DateTime OccurredAtUtc,
    string Category,
    string Type,
    string Title,
    string Description,
    string EntityType,
    string EntityId,
    string EntityReference,
    decimal? Amount,
    string Currency,
    string Source,
    string Actor,
    bool HasEvidence,
    string EvidenceReference,
    string RouteTarget);
