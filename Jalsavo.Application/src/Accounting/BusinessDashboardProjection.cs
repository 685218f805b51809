/*
 * Defines immutable positional records that carry the figures for a business dashboard, with one
 * top-level record that gathers the cash, receivables, payables, trading, attention, activity,
 * snapshot, continuity, health and chart sections. The records only hold data and get value
 * equality from being records, so each section can be built on its own and then passed into the
 * top-level constructor.
 */
using Jalsavo.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace Jalsavo.Application.Accounting;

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

/// <summary>
/// Balance is null when the source has no bank or cash account.
/// </summary>
public sealed record DashboardCashProjection(
    decimal? Balance,
    int AccountCount,
    decimal PeriodBankMovement,
    int BankTransactionCount);

public sealed record DashboardReceivablesProjection(
    decimal OpenAmount,
    decimal OverdueAmount,
    int OpenCount,
    int OverdueCount);

public sealed record DashboardPayablesProjection(
    decimal OpenAmount,
    decimal DueSoonAmount,
    int OpenCount,
    int DueSoonCount);

public sealed record DashboardPeriodTradingProjection(
    decimal Revenue,
    decimal Expenses,
    decimal Profit,
    int SalesInvoiceCount,
    int PurchaseBillCount);

/// <summary>
/// Repeats overdue receivable and due-soon payable figures that also exist on the receivables and
/// payables records; nothing here keeps the copies in step.
/// </summary>
public sealed record DashboardAttentionProjection(
    int OverdueReceivableCount,
    decimal OverdueReceivableAmount,
    int DueSoonPayableCount,
    decimal DueSoonPayableAmount,
    int UnreconciledBankTransactionCount,
    int OpenTaskCount,
    bool HasPayrollRunData,
    bool HasStockQuantityData);

/// <summary>
/// Value is whatever the activity shows: an amount, a count or a text.
/// </summary>
public sealed record DashboardActivityProjection(
    DashboardActivityType Type,
    string Title,
    object? Value,
    string Detail,
    bool IsAvailable)
{
    /// <summary>
    /// Builds an entry whose Value is null and IsAvailable is false, while Title and Detail still
    /// carry text to display.
    /// </summary>
    public static DashboardActivityProjection Unavailable(DashboardActivityType type, string title, string detail) =>
        new(type, title, null, detail, false);
}

/// <summary>
/// PeriodBankMovement also appears on the cash record, and these two fields are set independently.
/// </summary>
public sealed record DashboardBusinessSnapshotProjection(
    decimal PeriodBankMovement,
    decimal ReceivablesAmount,
    int ReceivablesCount,
    decimal PayablesAmount,
    int PayablesCount);

public sealed record DashboardContinuityProjection(
    bool IsCompanyOpen,
    string CompanyFileLoadState,
    string CompanyFileEvidenceState,
    int SourceRecordCount,
    int MissingEvidenceCount,
    bool RecoveryReady);

/// <summary>
/// SourceRecordCount duplicates the continuity field of the same name, and no code here ties the
/// two values together.
/// </summary>
public sealed record DashboardSystemHealthProjection(
    bool XeroConnected,
    int SourceRecordCount,
    int JournalCount,
    bool JournalsBalanced,
    int OpenTaskCount,
    string BackupStatus);
