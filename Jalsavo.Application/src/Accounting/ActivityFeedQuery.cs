/*
 * Filters activity records to an inclusive whole-day date range and five optional text filters,
 * then orders them newest first with ties broken by title. It returns the records with counts per
 * category and per source, laid out in a fixed label order.
 */
namespace Jalsavo.Application.Accounting;

public sealed class ActivityFeedQuery
{
    public ActivityFeedProjection Build(ActivityFeedQueryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Only the date parts are compared, so both ends are whole days: a record late on the
        // ToDate day is kept.
        var records = request.Records
            .Where(record => record.OccurredAtUtc.Date >= request.FromDate.Date)
            .Where(record => record.OccurredAtUtc.Date <= request.ToDate.Date)
            .Where(record => Matches(request.Category, "All Activity", record.Category))
            .Where(record => Matches(request.ActivityType, "All types", record.Type))
            .Where(record => Matches(request.Source, "All sources", record.Source))
            .Where(record => Matches(request.Actor, "All users", record.Actor))
            .Where(record => Matches(request.EntityType, "All entities", record.EntityType))
            .OrderByDescending(record => record.OccurredAtUtc)
            .ThenBy(record => record.Title, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new ActivityFeedProjection(
            records,
            BuildCounts(records.Select(record => record.Category), ActivityFeedCategories.All),
            BuildCounts(records.Select(record => record.Source), ActivityFeedSources.All));
    }

    /// <summary>
    /// A filter passes when it is blank, equals its "all" label, or equals the value, all ignoring
    /// case. For example, "all sources" lets every record through.
    /// </summary>
    private static bool Matches(string selected, string allLabel, string value) => string.IsNullOrWhiteSpace(selected)
        || string.Equals(selected, allLabel, StringComparison.OrdinalIgnoreCase)
        || string.Equals(selected, value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every label in order appears once, with 0 when nothing matched. Values not in order are left
    /// out of the counts.
    /// </summary>
    private static IReadOnlyList<ActivityFeedCountProjection> BuildCounts(
        IEnumerable<string> values,
        IReadOnlyList<string> order)
    {
        var counts = values
            .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

        return order
            .Select(label => new ActivityFeedCountProjection(label, counts.GetValueOrDefault(label)))
            .ToArray();
    }
}
