/*
 * Builds a publishing health snapshot for one organisation from the store. It takes the current
 * operations, keeps the sync tasks tied to them, loads outbound attempts per operation, and
 * reduces all three into counts, ages, latencies and the newest unresolved task summaries.
 */
namespace Jalsavo.Application.Sync;

public sealed class ProviderPublishingStatusProjectionService
{
    private readonly IProviderPublishingStore _store;

    public ProviderPublishingStatusProjectionService(IProviderPublishingStore store)
    {
        _store = store;
    }

    public ProviderPublishingStatusProjection Load(Guid organisationId, DateTime? observedAtUtc = null)
    {
        // Every later count and the task filter use only the set returned by Current, not the raw
        // store list.
        var operations = ProviderPublishingOperationSupersession.Current(_store.ListProviderOperations(organisationId));
        var currentOperationIds = operations.Select(static operation => operation.OperationId).ToHashSet();
        // Tasks with no OperationId are always kept; tasks pointing at an operation outside the
        // current set are dropped.
        var tasks = _store.LoadProviderSyncTasks(organisationId).Where(task => task.OperationId is null || currentOperationIds.Contains(task.OperationId.Value)).ToArray();
        // One store call per operation; ToDictionary throws if two current operations share an
        // OperationId.
        var attemptsByOperation = operations.ToDictionary(operation => operation.OperationId, operation => _store.LoadProviderOutboundAttempts(operation.OperationId));
        // RetryableFailure and UnknownOutcome count as active here, so they also affect the
        // oldest-active age.
        var active = operations.Where(operation => operation.Status is "Pending" or "Ready" or "Submitted" or "Executing"
            or "ExecutedAwaitingConfirmation" or "RetryableFailure" or "UnknownOutcome").ToArray();
        // Passing observedAtUtc gives a repeatable age; otherwise the current UTC clock is used.
        var observedAt = observedAtUtc ?? DateTime.UtcNow;
        // Latency is UpdatedAtUtc minus CreatedAtUtc, e.g. created 10:00 and updated 10:05 gives
        // five minutes; negative values are discarded before averaging.
        var confirmationLatencies = operations.Where(operation => operation.Status == "Confirmed")
            .Select(operation => operation.UpdatedAtUtc - operation.CreatedAtUtc)
            .Where(latency => latency >= TimeSpan.Zero)
            .ToArray();
        // Retries are attempts minus one per operation, so 3 attempts give 2 and 0 attempts give 0
        // through Math.Max; the average latency is truncated to whole ticks, and the summaries are
        // up to three distinct non-blank ones from unresolved tasks, newest first.
        return new ProviderPublishingStatusProjection(
            operations.Count(operation => operation.Status is "Pending" or "Ready"),
            operations.Count(operation => operation.Status is "Submitted" or "Executing"),
            operations.Count(operation => operation.Status is "ExecutedAwaitingConfirmation" or "UnknownOutcome"),
            operations.Count(operation => operation.Status == "Confirmed"),
            operations.Count(operation => operation.Status is "Rejected" or "Conflict" or "RetryableFailure"),
            tasks.Count(task => !string.Equals(task.Status, "Resolved", StringComparison.OrdinalIgnoreCase)),
            active.Length == 0 ? null : observedAt - active.Min(operation => operation.CreatedAtUtc),
            confirmationLatencies.Length == 0 ? null : TimeSpan.FromTicks((long)confirmationLatencies.Average(latency => latency.Ticks)),
            attemptsByOperation.Values.Sum(operationAttempts => Math.Max(0, operationAttempts.Count - 1)),
            operations.Count(operation => operation.Status == "Conflict"),
            attemptsByOperation.Values.Sum(operationAttempts => operationAttempts.Count(attempt => string.Equals(attempt.ErrorCode, "gardevo_throttled", StringComparison.OrdinalIgnoreCase))),
            operations.Count(operation => operation.Status == "UnknownOutcome"),
            tasks.Where(task => !string.Equals(task.Status, "Resolved", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(task => task.UpdatedAtUtc)
                .Select(task => task.Summary)
                .Where(summary => !string.IsNullOrWhiteSpace(summary))
                .Distinct(StringComparer.Ordinal)
                .Take(3)
                .ToArray());
    }
}
