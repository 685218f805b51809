/*
 * Immutable record holding one bank transaction's fields as preformatted strings, its line items
 * in an observable collection, and its raw XML.
 */
using System.Collections.ObjectModel;

namespace Jalsavo.App.ViewModels;

public sealed record BankTransactionSourceDocumentViewModel(
    string Reference,
    string SourceKey,
    string XeroId,
    string ContactName,
    string BankAccountName,
    string TransactionType,
    string ReconciliationState,
    string SourceStatus,
    string LocalOperationalStatus,
    string Date,
    string MatchingState,
    string CurrencyCode,
    string SubTotal,
    string TotalTax,
    string Total,
    int LineCount,
    ObservableCollection<BankTransactionSourceLineViewModel> Lines,
    string RawXml)
{
    /// <summary>
    /// N0 adds group separators and no decimals, so 1234 shows as "1,234 preserved line item(s)"
    /// under en-US culture.
    /// </summary>
    public string LineCountText => $"{LineCount:N0} preserved line item(s)";
}
