/*
 * Immutable snapshot of publishing counts per state, alongside open-task, latency and event
 * tallies.
 */
namespace Jalsavo.Application.Sync;

public sealed record ProviderPublishingStatusProjection(
    int Pending,
    int InProgress,
    int AwaitingConfirmation,
    int Confirmed,
    int FailedOrBlocked,
    int OpenTasks,
    TimeSpan? OldestOpenOperationAge,
    TimeSpan? AverageConfirmationLatency,
    int RetryCount,
    int ConflictCount,
    int ThrottleCount,
    int UnknownOutcomeCount,
    IReadOnlyList<string> OpenTaskSummaries)
{
    /// <summary>
    /// Sums only the five state counts, so OpenTasks and the retry, conflict, throttle and
    /// unknown-outcome tallies are excluded.
    /// </summary>
    public int Total => Pending + InProgress + AwaitingConfirmation + Confirmed + FailedOrBlocked;
}
