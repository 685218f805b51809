/*
 * Immutable value records that carry bank reconciliation data: a suggested pairing of two match
 * candidates, a per-payment decision, two decisions under one review status, and a completion
 * outcome. They hold data only.
 */
namespace Jalsavo.Application.Banking;

public sealed record BankReconciliationSuggestedMatch(
    BankReconciliationMatchCandidate BankLine,
    BankReconciliationMatchCandidate BookCandidate,
    string MatchState,
    string ReviewStatus);

/// <summary>
/// Every field, Amount and ModifiedAt included, is a string, so parsing and formatting fall to the
/// code that builds or reads a decision.
/// </summary>
public sealed record BankReconciliationDecision(
    string PaymentId,
    string CandidateReference,
    string PaymentReference,
    string Amount,
    string BankAccount,
    string MatchState,
    string MatchType,
    string Note,
    string ModifiedAt,
    string ReviewStatus);

/// <summary>
/// ReviewStatus here is separate from the ReviewStatus inside each of the two decisions.
/// </summary>
public sealed record BankReconciliationTransferDecision(
    BankReconciliationDecision SelectedRowDecision,
    BankReconciliationDecision CandidateRowDecision,
    string ReviewStatus);

/// <summary>
/// Record equality compares all four fields by value, so two results are equal only when the flag
/// and every string agree.
/// </summary>
public sealed record BankReconciliationCompletionResult(
    bool IsComplete,
    string FirstIncompleteReference,
    string Status,
    string InspectorEventDescription);
