/*
 * Flattens aged receivables and payables summary rows into one shared row shape of display
 * strings, so a single ageing grid can show either report. The report definition and tab records
 * carry the report metadata and the tab selection state. Font weight is exposed as a string for
 * binding.
 */
using System.Globalization;

namespace Jalsavo.App.ViewModels;

public sealed record OperationalReportDefinitionViewModel(
    string ReportId,
    string Title,
    string Description,
    string SourceLabel,
    bool IsAgeingSummary);

public sealed record OperationalReportTabViewModel(
    string ReportId,
    string Title,
    bool IsSelected)
{
    /// <summary>
    /// The selected tab renders SemiBold and all others Normal.
    /// </summary>
    public string FontWeight => IsSelected ? "SemiBold" : "Normal";
}

public sealed record OperationalAgeingReportRowViewModel(
    string EntityName,
    string TotalOutstanding,
    string CurrentBucket,
    string SecondBucket,
    string ThirdBucket,
    string FourthBucket,
    string DocumentCount,
    bool IsTotal)
{
    /// <summary>
    /// Both factory methods below set IsTotal to false, so their rows render Normal.
    /// </summary>
    public string FontWeight => IsTotal ? "SemiBold" : "Normal";

    public static OperationalAgeingReportRowViewModel FromReceivables(
        AgedReceivablesSummaryRowViewModel row)
    {
        // Bucket and total strings pass through already formatted. Only the count is formatted
        // here, with invariant N0, so 1234 becomes "1,234" whatever the user's culture.
        return new OperationalAgeingReportRowViewModel(
            row.ContactName,
            row.TotalOutstandingDisplay,
            row.CurrentBucketDisplay,
            row.SecondBucketDisplay,
            row.ThirdBucketDisplay,
            row.FourthBucketDisplay,
            row.InvoiceCount.ToString("N0", CultureInfo.InvariantCulture),
            IsTotal: false);
    }

    /// <summary>
    /// Same mapping for payables: the supplier name fills the entity column and the bill count
    /// fills the document count.
    /// </summary>
    public static OperationalAgeingReportRowViewModel FromPayables(
        AgedPayablesSummaryRowViewModel row)
    {
        return new OperationalAgeingReportRowViewModel(
            row.SupplierName,
            row.TotalOutstandingDisplay,
            row.CurrentBucketDisplay,
            row.SecondBucketDisplay,
            row.ThirdBucketDisplay,
            row.FourthBucketDisplay,
            row.BillCount.ToString("N0", CultureInfo.InvariantCulture),
            IsTotal: false);
    }
}
