/*
 * Immutable records carrying the inputs for a dashboard snapshot: ledger account balances, bank
 * transactions with a reconciled flag, contacts with a status, and an overall health summary.
 */
namespace Jalsavo.Application.Accounting;

public sealed record DashboardSourceLedgerAccount(
    string AccountCode,
    string AccountName,
    string AccountType,
    decimal Balance);

public sealed record DashboardSourceBankTransaction(
    string Reference,
    DateTime? TransactionDate,
    decimal Total,
    bool IsReconciled);

public sealed record DashboardSourceContact(
    string Name,
    string Status);

/// <summary>
/// The open validation task count is the only nullable count here, so it can be absent where the
/// others always hold a number.
/// </summary>
public sealed record DashboardSourceHealth(
    bool IsCompanyOpen,
    string CompanyFileLoadState,
    string CompanyFileEvidenceState,
    int SourceRecordCount,
    int JournalCount,
    int UnbalancedJournalCount,
    int? OpenValidationTaskCount,
    bool XeroConnected,
    string BackupStatus,
    int MissingEvidenceCount,
    bool RecoveryReady,
    bool HasPayrollRunData,
    bool HasStockQuantityData)
{
    /// <summary>
    /// Shared default for when no company file is open: flags false, counts zero (the nullable
    /// validation count too), and status text saying nothing is loaded.
    /// </summary>
    public static DashboardSourceHealth Empty { get; } = new(
        IsCompanyOpen: false,
        CompanyFileLoadState: "No company file open",
        CompanyFileEvidenceState: "No source evidence loaded",
        SourceRecordCount: 0,
        JournalCount: 0,
        UnbalancedJournalCount: 0,
        OpenValidationTaskCount: 0,
        XeroConnected: false,
        BackupStatus: "Unavailable",
        MissingEvidenceCount: 0,
        RecoveryReady: false,
        HasPayrollRunData: false,
        HasStockQuantityData: false);
}
