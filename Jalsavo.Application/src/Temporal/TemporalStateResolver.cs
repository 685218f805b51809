/*
 * Picks the stored snapshot that best represents one entity's state at a given instant and tags
 * that choice with a confidence level and a warning. ResolveEntityAt loads the entity's snapshots
 * from the injected store and sorts them by observed start. It then tries four outcomes in turn:
 * an exact window match, an earlier snapshot, a later snapshot, and finally no snapshot.
 */
using System;
using System.Linq;

namespace Jalsavo.Application.Temporal;

/// <summary>
/// Observed validity is half-open, running from ValidFromObservedUtc up to but excluding
/// ValidToObservedUtc. A null end means the state is still current.
/// </summary>
public sealed record TemporalEntitySnapshot(
    Guid SnapshotId,
    string CompanyId,
    string EntityType,
    string EntityId,
    string SourceSystem,
    string SourceRecordId,
    DateTime? SourceUpdatedAtUtc,
    DateTime CapturedAtUtc,
    DateTime ValidFromObservedUtc,
    DateTime? ValidToObservedUtc,
    string PayloadHash,
    string PayloadJson);

/// <summary>
/// Warning is empty only for an exact match, and Snapshot is null only when the store returned no
/// snapshots.
/// </summary>
public sealed record TemporalEntityResolution(
    TemporalEntitySnapshot? Snapshot,
    TemporalResolutionConfidence Confidence,
    DateTime TargetInstantUtc,
    string Warning)
{
    public bool HasSnapshot => Snapshot is not null;
}

public sealed class TemporalStateResolver
{
    private readonly ITemporalSnapshotStore _snapshots;

    public TemporalStateResolver(ITemporalSnapshotStore snapshots)
    {
        _snapshots = snapshots;
    }

    public TemporalEntityResolution ResolveEntityAt(
        string companyId,
        string sourceSystem,
        string entityType,
        string entityId,
        DateTime instantUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(companyId);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceSystem);
        ArgumentException.ThrowIfNullOrWhiteSpace(entityType);
        ArgumentException.ThrowIfNullOrWhiteSpace(entityId);

        // ToUniversalTime treats Unspecified as local time, so only values already marked Utc pass
        // through unchanged.
        var target = instantUtc.Kind == DateTimeKind.Utc ? instantUtc : instantUtc.ToUniversalTime();
        var candidates = _snapshots
            .LoadEntitySnapshots(companyId, sourceSystem, entityType, entityId)
            .OrderBy(snapshot => snapshot.ValidFromObservedUtc)
            .ToArray();

        // With A valid from 09:00 to 12:00 and B valid from 12:00 open-ended, a 12:00 target
        // matches only B. If windows overlap, the match that starts latest wins.
        var exact = candidates.LastOrDefault(snapshot =>
            snapshot.ValidFromObservedUtc <= target
            && (snapshot.ValidToObservedUtc is null || target < snapshot.ValidToObservedUtc.Value));

        if (exact is not null)
            return new TemporalEntityResolution(exact, TemporalResolutionConfidence.ExactObserved, target, string.Empty);

        var nearestBefore = candidates
            .Where(snapshot => snapshot.ValidFromObservedUtc <= target || snapshot.CapturedAtUtc <= target)
            .OrderBy(snapshot => snapshot.ValidFromObservedUtc)
            .LastOrDefault();

        if (nearestBefore is not null)
        {
            return new TemporalEntityResolution(
                nearestBefore,
                TemporalResolutionConfidence.ObservedNearestBefore,
                target,
                $"{entityType} {entityId} was not exactly observed at {target:O}; using nearest earlier captured state.");
        }

        // Reached only when every candidate both starts and was captured after the target. This
        // therefore yields the earliest-starting snapshot.
        var nearestAfter = candidates
            .OrderBy(snapshot => snapshot.ValidFromObservedUtc)
            .FirstOrDefault(snapshot => snapshot.ValidFromObservedUtc > target || snapshot.CapturedAtUtc > target);

        if (nearestAfter is not null)
        {
            return new TemporalEntityResolution(
                nearestAfter,
                TemporalResolutionConfidence.ObservedAfterOnly,
                target,
                $"{entityType} {entityId} has no earlier observed state for {target:O}; using later evidence with warning.");
        }

        return new TemporalEntityResolution(
            null,
            TemporalResolutionConfidence.IncompleteRelatedState,
            target,
            $"{entityType} {entityId} has no temporal evidence.");
    }
}
