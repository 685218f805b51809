/*
 * Carries the basis a general ledger report was built on, with its rows and debit and credit
 * totals.
 */
namespace Jalsavo.Application.Accounting;

public sealed record LedgerReportBasis(
    string Basis,
    bool LocalPostedLedger,
    bool ImportedSourceProjectionIncluded,
    bool LocalOverlaysExcluded,
    string CutoverWarning);

public sealed record GeneralLedgerReport(
    LedgerReportBasis Basis,
    IReadOnlyList<GeneralLedgerReportRow> Rows,
    decimal TotalDebits,
    decimal TotalCredits);
