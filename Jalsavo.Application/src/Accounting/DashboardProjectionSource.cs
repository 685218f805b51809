/*
 * Immutable records carrying the documents, bank transactions, ledger accounts, contacts, snapshot
 * history and health that a dashboard projection reads.
 */
namespace Jalsavo.Application.Accounting;

public sealed record DashboardProjectionSource(
    IReadOnlyList<DashboardSourceDocument> Documents,
    IReadOnlyList<DashboardSourceBankTransaction> BankTransactions,
    IReadOnlyList<DashboardSourceLedgerAccount> LedgerAccounts,
    IReadOnlyList<DashboardSourceContact> Contacts,
    IReadOnlyList<DashboardSourceSnapshot> SnapshotHistory,
    DashboardSourceHealth Health)
{
    /// <summary>
    /// Built once and shared; every list is empty, so consumers see zero items rather than null.
    /// </summary>
    public static DashboardProjectionSource Empty { get; } = new(
        [],
        [],
        [],
        [],
        [],
        DashboardSourceHealth.Empty);
}

/// <summary>
/// Record equality compares all five values, including ContentHash.
/// </summary>
public sealed record DashboardSourceSnapshot(
    string Label,
    DateTime CapturedAtUtc,
    int SourceRecordCount,
    string Detail,
    string ContentHash);

/// <summary>
/// Both dates are nullable, so any sorting or filtering by them must handle missing values.
/// </summary>
public sealed record DashboardSourceDocument(
    DashboardSourceDocumentKind Kind,
    string Reference,
    string? ContactName,
    string Status,
    DateTime? DocumentDate,
    DateTime? DueDate,
    decimal Total,
    decimal AmountDue,
    decimal AmountPaid);
