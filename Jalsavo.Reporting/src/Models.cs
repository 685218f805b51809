/*
 * Immutable records carry trial balance and general ledger report data, where a ledger report
 * groups its rows and totals for one account.
 */
namespace Jalsavo.Reporting;

public sealed record TrialBalanceRow(
    string AccountCode,
    string AccountName,
    string AccountType,
    decimal Debit,
    decimal Credit,
    decimal NetAmount);

public sealed record GeneralLedgerReport(
    string AccountCode,
    string AccountName,
    IReadOnlyList<GeneralLedgerRow> Rows,
    decimal TotalDebits,
    decimal TotalCredits,
    decimal NetAmount);

/// <summary>
/// Journal number, date, source id and description are nullable, so code reading these rows must
/// handle them being absent.
/// </summary>
public sealed record GeneralLedgerRow(
    int? JournalNumber,
    DateTime? JournalDate,
    Guid? SourceId,
    string SourceType,
    string AccountCode,
    string AccountName,
    string? Description,
    decimal Debit,
    decimal Credit,
    decimal NetAmount);

public sealed class ReportingMarker
{
    /// <summary>
    /// This always returns the same fixed text, "Reporting".
    /// </summary>
    public string ModuleName => "Reporting";
}
