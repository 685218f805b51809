/*
 * Names the status strings an outbound operation moves through and decides which moves between two
 * statuses are allowed.
 */
namespace Jalsavo.Application.Sync;

public static class ProviderOutboundOperationStatuses
{
    public const string Pending = "Pending";
    public const string Ready = "Ready";
    public const string Submitted = "Submitted";
    public const string Executing = "Executing";
    public const string ExecutedAwaitingConfirmation = "ExecutedAwaitingConfirmation";
    public const string Confirmed = "Confirmed";
    public const string Rejected = "Rejected";
    public const string Conflict = "Conflict";
    public const string RetryableFailure = "RetryableFailure";
    public const string UnknownOutcome = "UnknownOutcome";

    /// <summary>
    /// A status may always stay as it is; otherwise only the listed pairs pass, so Confirmed,
    /// Rejected and Conflict have no exit, RetryableFailure can only return to Ready, and
    /// UnknownOutcome can still resolve. Matching is exact and case-sensitive, and an unknown
    /// string passes only when unchanged. For example, Pending to Submitted is false because Ready
    /// must come first.
    /// </summary>
    public static bool CanTransition(string from, string to)
        => from == to ||
        (from, to) switch
        {
            (Pending, Ready) => true,
            (Pending, Rejected) => true,
            (Pending, Conflict) => true,
            (Ready, Submitted) => true,
            (Ready, Rejected) => true,
            (Ready, Conflict) => true,
            (Submitted, Executing) => true,
            (Submitted, RetryableFailure) => true,
            (Submitted, UnknownOutcome) => true,
            (Executing, ExecutedAwaitingConfirmation) => true,
            (Executing, Rejected) => true,
            (Executing, Conflict) => true,
            (Executing, RetryableFailure) => true,
            (Executing, UnknownOutcome) => true,
            (ExecutedAwaitingConfirmation, Confirmed) => true,
            (ExecutedAwaitingConfirmation, Conflict) => true,
            (ExecutedAwaitingConfirmation, RetryableFailure) => true,
            (ExecutedAwaitingConfirmation, UnknownOutcome) => true,
            (RetryableFailure, Ready) => true,
            (UnknownOutcome, ExecutedAwaitingConfirmation) => true,
            (UnknownOutcome, Confirmed) => true,
            (UnknownOutcome, Conflict) => true,
            _ => false
        };
}
