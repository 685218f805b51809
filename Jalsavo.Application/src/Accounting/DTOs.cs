/*
 * Declares immutable records: a command for discarding a draft accounting document at an expected
 * revision, public chart points for dashboard cash-balance and trading-trend series, and internal
 * records for date buckets and their cash movement.
 */
namespace Jalsavo.Application.Accounting;

public sealed record DiscardDraftAccountingDocumentCommand(
    Guid OrganisationId,
    Guid DraftId,
    Guid ActorUserId,
    int ExpectedRevision);

public sealed record DashboardCashBalancePoint(
    string Label,
    DateTime Start,
    DateTime End,
    decimal Balance,
    decimal Movement,
    int TransactionCount);

public sealed record DashboardTradingTrendPoint(
    string Label,
    DateTime Start,
    DateTime End,
    decimal Revenue,
    decimal Expenses,
    decimal Profit,
    int RevenueDocumentCount,
    int ExpenseDocumentCount);

/// <summary>
/// Internal, so it can be used only inside this assembly, unlike the public point records above.
/// </summary>
internal sealed record DashboardDateBucket(
    DateTime Start,
    DateTime End,
    string Label);

internal sealed record DashboardCashMovementBucket(
    DateTime Start,
    DateTime End,
    string Label,
    decimal Movement,
    int TransactionCount);
