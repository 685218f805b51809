/*
 * Holds one purchase order with its amounts and dates as strings, its lines in an observable
 * collection, and the raw XML it came from.
 */
using System.Collections.ObjectModel;

namespace Jalsavo.App.ViewModels;

public sealed record PurchaseOrderSourceDocumentViewModel(
    string Reference,
    string SourceKey,
    string XeroId,
    string XeroContactId,
    string ContactName,
    string PurchaseOrderNumber,
    string SupplierReference,
    string SourceStatus,
    string CurrencyCode,
    string OrderDate,
    string DeliveryDate,
    string SubTotal,
    string TotalTax,
    string Total,
    string LineAmountTypes,
    int LineCount,
    ObservableCollection<InvoiceSourceLineViewModel> Lines,
    string RawXml)
{
    /// <summary>
    /// Zero gets a fixed message; otherwise N0 adds group separators, so 1234 shows as "1,234
    /// preserved line item(s)" under an en-US culture.
    /// </summary>
    public string LineCountText => LineCount == 0 ? "No source lines" : $"{LineCount:N0} preserved line item(s)";
}
