/*
 * Holds one supplier's row of an aged-payables summary as an immutable record, deriving a total
 * (all four buckets) and an overdue amount (every bucket except the current one), then exposing
 * each figure as formatted text or a colour string. Each derived value is recomputed on every
 * read.
 */
using System.Globalization;

namespace Jalsavo.App.ViewModels;

public sealed record AgedPayablesSummaryRowViewModel(
    string SupplierReference,
    string SupplierName,
    string SupplierCode,
    decimal CurrentBucketAmount,
    decimal SecondBucketAmount,
    decimal ThirdBucketAmount,
    decimal FourthBucketAmount,
    int BillCount,
    string CurrencyCode,
    bool UsedBillDateFallback)
{
    public decimal TotalOutstanding => CurrentBucketAmount + SecondBucketAmount + ThirdBucketAmount + FourthBucketAmount;

    public decimal OverdueAmount => SecondBucketAmount + ThirdBucketAmount + FourthBucketAmount;

    public decimal PercentOverdue
    {
        get
        {
            // A zero total returns 0 rather than dividing by zero.
            if (TotalOutstanding == 0m)
            {
                return 0m;
            }

            // For example, current 300 and overdue 200 give 200 / 500 × 100 = 40.00; overdue 1 of
            // 3 gives 33.33, with exact halves rounded away from zero.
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
    /// N0 inside the interpolation uses the current culture, so 1234 shows as "1,234 bills" under
    /// en-AU.
    /// </summary>
    public string BillCountDisplay => BillCount == 1 ? "1 bill" : $"{BillCount:N0} bills";

    public string WarningDisplay => UsedBillDateFallback ? "Missing due date: bill date used" : string.Empty;

    /// <summary>
    /// Each bucket gets the first colour only when its amount is positive, so zero and negative
    /// amounts both get the second.
    /// </summary>
    public string SecondBucketBrush => SecondBucketAmount > 0m ? "#DC2626" : "#0F2147";

    public string ThirdBucketBrush => ThirdBucketAmount > 0m ? "#DC2626" : "#0F2147";

    public string FourthBucketBrush => FourthBucketAmount > 0m ? "#DC2626" : "#0F2147";

    public string PercentBrush => PercentOverdue > 0m ? "#DC2626" : "#0F2147";

    /// <summary>
    /// The en-AU culture supplies the currency symbol and separators; the CurrencyCode field plays
    /// no part in this formatting.
    /// </summary>
    private string Money(decimal value) => value.ToString("C", CultureInfo.GetCultureInfo("en-AU"));
}
