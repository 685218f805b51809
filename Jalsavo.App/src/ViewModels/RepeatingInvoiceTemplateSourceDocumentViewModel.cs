using System.Collections.ObjectModel;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Read-only Xero RepeatingInvoices / Templates source-document presentation model.
/// Repeating invoice preservation never changes Repeat, Recur, email, PDF, or online invoice settings.
/// </summary>
public sealed record RepeatingInvoiceTemplateSourceDocumentViewModel(
    string Reference,
    string SourceKey,
    string XeroId,
    string ContactName,
    string TemplateId,
    string ReferenceValue,
    string SourceType,
    string SourceStatus,
    string CurrencyCode,
    string NextScheduledDate,
    string StartDate,
    string EndDate,
    string Frequency,
    string DueDateRule,
    string SubTotal,
    string TotalTax,
    string Total,
    string LineAmountTypes,
    string ApprovedForSending,
    string SendCopy,
    string MarkAsSent,
    string IncludePdf,
    int LineCount,
    ObservableCollection<InvoiceSourceLineViewModel> Lines,
    string RawXml)
{
    /// <summary>
    /// Built from LineCount, not Lines.Count, so the text follows the count passed in. Zero reads
    /// "No source lines"; otherwise N0 groups digits by current culture, e.g. 1234 gives "1,234
    /// preserved line item(s)" in en-US.
    /// </summary>
    public string LineCountText => LineCount == 0
        ? "No source lines"
        : $"{LineCount:N0} preserved line item(s)";
}
