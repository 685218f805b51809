/*
 * Two immutable records hold local overlay values for a bank transaction's classification and for
 * its reconciliation match, with every field stored as a string.
 */
namespace Jalsavo.App.ViewModels;

public sealed record BankTransactionClassificationOverlayViewModel(
    string ClassificationType,
    string AccountCode,
    string TaxType,
    string Tracking,
    string ReviewState,
    string Note,
    string ModifiedAt);

/// <summary>
/// Amount and ModifiedAt are strings here, so any formatting or parsing happens outside this
/// record.
/// </summary>
public sealed record BankReconciliationMatchOverlayViewModel(
    string PaymentId,
    string CandidateReference,
    string PaymentReference,
    string Amount,
    string BankAccount,
    string MatchState,
    string MatchType,
    string Note,
    string ModifiedAt);
