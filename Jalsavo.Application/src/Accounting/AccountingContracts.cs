
/*
 * Immutable records that carry accounting report results: one row per general ledger line, plus
 * profit-and-loss and balance sheet summaries that each hold a basis, per-account rows and totals.
 */
namespace Jalsavo.Application.Accounting;

/// <summary>
/// SourceDraftId is nullable, so a ledger row may have no draft link.
/// </summary>
public sealed record GeneralLedgerReportRow(
    Guid LedgerEntryId,
    Guid? SourceDraftId,
    int JournalNumber,
    DateTime PostedAtUtc,
    string SourceType,
    string Reference,
    string AccountCode,
    string AccountName,
    string Description,
    decimal Debit,
    decimal Credit,
    decimal Amount);

public sealed record ProfitAndLossReport(
    LedgerReportBasis Basis,
    IReadOnlyList<FinancialReportRow> Rows,
    decimal Income,
    decimal Expenses,
    decimal NetProfit);

public sealed record BalanceSheetReport(
    LedgerReportBasis Basis,
    IReadOnlyList<FinancialReportRow> Rows,
    decimal Assets,
    decimal Liabilities,
    decimal Equity,
    decimal Variance);

/// <summary>
/// Row shape used by both summary reports; Category is a plain string.
/// </summary>
public sealed record FinancialReportRow(
    string AccountCode,
    string AccountName,
    string Category,
    decimal Amount);
