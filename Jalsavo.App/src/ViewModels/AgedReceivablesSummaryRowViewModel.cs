/*
 * Models one contact's aged-receivables summary line as an immutable record: the current bucket
 * plus three later buckets form the total, and the later three alone form the overdue amount.
 * Percentages, money text, count text and colour strings are all computed from these on each
 * access.
 */
using System.Globalization;

namespace Jalsavo.App.ViewModels;

public sealed record AgedReceivablesSummaryRowViewModel(
    string ContactReference,
    string ContactName,
    string ContactCode,
    decimal CurrentBucketAmount,
    decimal SecondBucketAmount,
    decimal ThirdBucketAmount,
    decimal FourthBucketAmount,
    int InvoiceCount,
    string CurrencyCode,
    bool UsedInvoiceDateFallback)
{
    public decimal TotalOutstanding => CurrentBucketAmount + SecondBucketAmount + ThirdBucketAmount + FourthBucketAmount;

    public decimal OverdueAmount => SecondBucketAmount + ThirdBucketAmount + FourthBucketAmount;

    public decimal PercentOverdue
    {
        get
        {
            // This guard covers an all-zero row and also buckets that cancel out to zero.
            if (TotalOutstanding == 0m)
            {
                return 0m;
            }

            // Example: buckets 0, 50, 25, 25 give overdue 100 of total 100, so 100.00; the result
            // keeps two decimal places with midpoint values rounded away from zero.
            return decimal.Round(OverdueAmount / TotalOutstanding * 100m, 2, MidpointRounding.AwayFromZero);
        }
    }

    public string CurrentBucketDisplay => Money(CurrentBucketAmount);

    public string SecondBucketDisplay => Money(SecondBucketAmount);

    public string ThirdBucketDisplay => Money(ThirdBucketAmount);

    public string FourthBucketDisplay => Money(FourthBucketAmount);

    public string TotalOutstandingDisplay => Money(TotalOutstanding);

    public string PercentOverdueDisplay => $"{PercentOverdue:0.00}%";

    /// <summary>
    /// Only exactly 1 takes the singular form, so 0 reads "0 invoices".
    /// </summary>
    public string InvoiceCountDisplay => InvoiceCount == 1 ? "1 invoice" : $"{InvoiceCount:N0} invoices";

    /// <summary>
    /// An empty string, not null, is returned when no fallback occurred.
    /// </summary>
    public string WarningDisplay => UsedInvoiceDateFallback ? "Missing due date: invoice date used" : string.Empty;

    public string SecondBucketBrush => SecondBucketAmount > 0m ? "#DC2626" : "#0F2147";

    public string ThirdBucketBrush => ThirdBucketAmount > 0m ? "#DC2626" : "#0F2147";

    public string FourthBucketBrush => FourthBucketAmount > 0m ? "#DC2626" : "#0F2147";

    /// <summary>
    /// Uses the rounded percentage, so a tiny overdue share that rounds to 0.00 keeps the second
    /// colour.
    /// </summary>
    public string PercentBrush => PercentOverdue > 0m ? "#DC2626" : "#0F2147";

    /// <summary>
    /// Currency text always follows en-AU conventions, whatever the current culture.
    /// </summary>
    private string Money(decimal value) => value.ToString("C", CultureInfo.GetCultureInfo("en-AU"));
}
