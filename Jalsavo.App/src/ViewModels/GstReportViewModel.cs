/*
 * Builds one TaxReportModel in the constructor from the tax detail lines and adjustment lines of a
 * period. Lines split into sales and purchases by IsSales, and any line carrying an Issue also
 * becomes a warning exception. Totals feed a return summary, six filing boxes, per-rate summaries
 * for each side and a filing pack. Every amount is rounded to two places with midpoints away from
 * zero. ModeFor maps a tax mode string to a report mode.
 */
namespace Jalsavo.App.ViewModels;

/// <summary>
/// The GST/VAT report for a period and basis: tax on sales and purchases by rate, the return's
/// boxes, adjustments and exceptions, from the tax lines the shell takes from the ledger.
/// </summary>
internal sealed class GstReportViewModel
{
    public GstReportViewModel(
        TaxReportMode mode,
        string jurisdiction,
        DateTime fromDate,
        DateTime toDate,
        TaxBasis basis,
        string currency,
        IReadOnlyList<TaxDetailLine> lines,
        IReadOnlyList<TaxAdjustmentLine> adjustments)
    {
        var profile = TaxJurisdictionProfile.For(jurisdiction);
        var sales = lines.Where(line => line.IsSales).ToArray();
        var purchases = lines.Where(line => !line.IsSales).ToArray();
        var exceptions = lines.Where(line => !string.IsNullOrWhiteSpace(line.Issue))
            .Select(line => new TaxExceptionLine("Warning", line.Date, line.DocumentType, line.Reference, line.Contact, line.Issue, line.GrossAmount, "Review the source document", false))
            .ToArray();
        // A debit to the tax account lowers the tax owed, so adjustments count against it.
        var adjustmentTax = Round(-adjustments.Sum(line => line.TaxAmount));
        var outputTax = Round(sales.Sum(line => line.TaxAmount));
        var inputTax = Round(purchases.Sum(line => line.TaxAmount));
        var summary = new TaxReturnSummary(
            Round(sales.Sum(line => line.NetAmount)),
            outputTax,
            Round(purchases.Sum(line => line.NetAmount)),
            inputTax,
            adjustmentTax,
            Round(outputTax - inputTax + adjustmentTax),
            exceptions.Length);
        // Every box gets the same status, decided by whether the jurisdiction profile has an exact
        // local mapping.
        var status = profile.HasExactLocalMapping ? "Mapped" : "Review";
        // Each box amount is rounded again here, so the gross totals of G1 and G11 are rounded as
        // well.
        TaxFilingBox Box(string code, string label, decimal amount, string detail) => new(code, label, Round(amount), detail, status, false, "Local ledger");
        var boxes = new[]
        {
            Box("G1", "Total sales including tax", sales.Sum(line => line.GrossAmount), SimpleReportTaxModes.SalesOutputTax),
            Box("1A", "Tax on sales", outputTax, SimpleReportTaxModes.SalesOutputTax),
            Box("G11", "Purchases including tax", purchases.Sum(line => line.GrossAmount), SimpleReportTaxModes.PurchasesInputTax),
            Box("1B", "Tax on purchases", inputTax, SimpleReportTaxModes.PurchasesInputTax),
            Box("ADJ", "Adjustments", adjustmentTax, SimpleReportTaxModes.Adjustments),
            Box("NET", "Net tax payable", summary.NetTaxPayable, SimpleReportTaxModes.Review),
        };
        Report = new TaxReportModel(
            mode,
            profile,
            fromDate,
            toDate,
            basis,
            "All",
            currency,
            summary,
            boxes,
            ByRate(sales),
            ByRate(purchases),
            lines,
            adjustments,
            exceptions,
            new TaxFilingPackModel(
                $"{fromDate:dd MMM yyyy} to {toDate:dd MMM yyyy}",
                profile.Name,
                basis,
                summary,
                exceptions.Length == 0 ? "Ready for review" : "Exceptions to review",
                exceptions.Length,
                lines.Select(line => line.Reference).Distinct(StringComparer.Ordinal).Count(),
                [],
                []));
    }

    public TaxReportModel Report { get; }

    /// <summary>
    /// Null or any unrecognised mode gives the tax return summary.
    /// </summary>
    public static TaxReportMode ModeFor(string? taxMode) => taxMode switch
    {
        SimpleReportTaxModes.SalesOutputTax => TaxReportMode.SalesOutputTax,
        SimpleReportTaxModes.PurchasesInputTax => TaxReportMode.PurchasesInputTax,
        SimpleReportTaxModes.Adjustments => TaxReportMode.Adjustments,
        SimpleReportTaxModes.Exceptions => TaxReportMode.Exceptions,
        _ => TaxReportMode.TaxReturnSummary,
    };

    /// <summary>
    /// Rates are grouped by name and code together. The effective rate is tax over net times 100;
    /// for example, net 200 and tax 30 give 15.00. A group whose net sums to zero gets 0 instead of
    /// dividing by zero. The sales flag is taken from the group's first line. Groups are ordered by
    /// rate name, compared ordinally.
    /// </summary>
    private static IReadOnlyList<TaxRateSummary> ByRate(IEnumerable<TaxDetailLine> lines) =>
        lines.GroupBy(line => (line.TaxRateName, line.TaxRateCode))
            .Select(group => new TaxRateSummary(
                group.Key.TaxRateName,
                group.Key.TaxRateCode,
                Round(group.Sum(line => line.NetAmount)),
                Round(group.Sum(line => line.TaxAmount)),
                Round(group.Sum(line => line.GrossAmount)),
                group.Select(line => line.Reference).Distinct(StringComparer.Ordinal).Count(),
                group.Where(line => line.IsCreditNote).Select(line => line.Reference).Distinct(StringComparer.Ordinal).Count(),
                Round(group.Where(line => line.IsCreditNote).Sum(line => line.GrossAmount)),
                group.Sum(line => line.NetAmount) == 0m ? 0m : Round(group.Sum(line => line.TaxAmount) / group.Sum(line => line.NetAmount) * 100m),
                group.Count(line => !string.IsNullOrWhiteSpace(line.Issue)),
                group.First().IsSales))
            .OrderBy(rate => rate.TaxRateName, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round(decimal amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);
}
