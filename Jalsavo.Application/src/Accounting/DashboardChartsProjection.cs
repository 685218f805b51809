/*
 * Immutable records that carry precomputed dashboard chart series: cash flow points, aged
 * receivable and payable buckets, and decimal trend lists.
 */
namespace Jalsavo.Application.Accounting;

public sealed record DashboardChartsProjection(
    IReadOnlyList<DashboardCashFlowPoint> CashFlow,
    IReadOnlyList<DashboardAgedBucketProjection> AgedReceivables,
    IReadOnlyList<DashboardAgedBucketProjection> AgedPayables,
    IReadOnlyList<decimal> CashTrend,
    IReadOnlyList<decimal> RevenueTrend,
    IReadOnlyList<decimal> ExpenseTrend,
    IReadOnlyList<decimal> ProfitTrend,
    IReadOnlyList<DashboardCashBalancePoint> CashBalance,
    IReadOnlyList<DashboardTradingTrendPoint> TradingTrend);

/// <summary>
/// Net is stored next to Inflow and Outflow rather than computed, so nothing here checks that it
/// equals their difference.
/// </summary>
public sealed record DashboardCashFlowPoint(
    string Label,
    decimal Inflow,
    decimal Outflow,
    decimal Net);

/// <summary>
/// Amount and Count are held independently, so a bucket records a decimal total and an integer
/// tally side by side.
/// </summary>
public sealed record DashboardAgedBucketProjection(
    string Label,
    decimal Amount,
    int Count);
