using Jalsavo.Contracts.Files;
using Jalsavo.Domain;
using Jalsavo.Domain.Workflow;
using Microsoft.Extensions.DependencyInjection;

namespace Jalsavo.Application.Accounting;

/// <summary>
/// Equality is member-wise, but RecentActivity compares by the list's own Equals, which for arrays
/// and List&lt;T&gt; means reference, not contents.
/// </summary>
public sealed record BusinessDashboardProjection(
    DashboardCashProjection Cash,
    DashboardReceivablesProjection Receivables,
    DashboardPayablesProjection Payables,
    DashboardPeriodTradingProjection PeriodTrading,
    DashboardAttentionProjection Attention,
    IReadOnlyList<DashboardActivityProjection> RecentActivity,
    DashboardBusinessSnapshotProjection BusinessSnapshot,
    DashboardContinuityProjection Continuity,
    DashboardSystemHealthProjection SystemHealth,
    DashboardChartsProjection Charts);
