/*
 * Immutable records that carry a quote's source document and its line items as strings for
 * display, with computed labels that fall back to fixed text when data is blank or absent.
 */
using System.Collections.ObjectModel;

namespace Jalsavo.App.ViewModels;

public sealed record InvoiceSourceLineViewModel(
    string Number,
    string Description,
    string Account,
    string Quantity,
    string UnitAmount,
    string TaxType,
    string TaxAmount,
    string LineAmount,
    string Tracking,
    string AccountCode,
    string ItemCode,
    string QuantityValue,
    string UnitAmountValue,
    string TaxAmountValue,
    string LineAmountValue,
    string TaxTypeCode)
{
    /// <summary>
    /// Null, empty or whitespace-only item codes show the fallback text.
    /// </summary>
    public string ItemDisplay => string.IsNullOrWhiteSpace(ItemCode) ? "No item code" : ItemCode;

    /// <summary>
    /// Uses the same blank test as ItemDisplay, so both labels agree on whether a line has an item
    /// code.
    /// </summary>
    public string ItemEvidence => string.IsNullOrWhiteSpace(ItemCode) ? "Description/account line" : "Source item code";
}

public sealed record QuoteSourceDocumentViewModel(
    string Reference,
    string SourceKey,
    string XeroId,
    string ContactName,
    string QuoteNumber,
    string CustomerReference,
    string SourceStatus,
    string CurrencyCode,
    string QuoteDate,
    string ExpiryDate,
    string SubTotal,
    string TotalTax,
    string Total,
    string Title,
    string Summary,
    string LineAmountTypes,
    int LineCount,
    ObservableCollection<InvoiceSourceLineViewModel> Lines,
    string RawXml)
{
    /// <summary>
    /// Uses LineCount, not Lines.Count; N0 groups digits, so 1234 gives "1,234 preserved line
    /// item(s)" in an English culture.
    /// </summary>
    public string LineCountText => LineCount == 0
        ? "No source lines"
        : $"{LineCount:N0} preserved line item(s)";
}
