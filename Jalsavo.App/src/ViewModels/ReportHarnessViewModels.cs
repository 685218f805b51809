/*
 * Holds the data behind a report harness view. A report record carries the title, KPI cards,
 * column headers, rows and action summary. A row record turns its numeric fields into ready-made
 * cell text when it is built, and any cell can be overridden with an init setter.
 */
using Avalonia.Media;
using System.Globalization;

namespace Jalsavo.App.ViewModels;

internal sealed record SimpleReportHarnessModel(
    string Title,
    string Breadcrumb,
    string Subtitle,
    string Harness,
    IReadOnlyList<ReportHarnessKpiCardViewModel> Kpis,
    IReadOnlyList<string> Columns,
    IReadOnlyList<ReportHarnessTableRowViewModel> Rows,
    string ActionSummary)
{
    /// <summary>
    /// Builds a report with fixed breadcrumb, subtitle and summary text, nine column headers, and
    /// no KPI cards or rows.
    /// </summary>
    public static SimpleReportHarnessModel Empty(string title, string harness)
    {
        return new(
            title,
            "Reports",
            "Current projection",
            harness,
            Array.Empty<ReportHarnessKpiCardViewModel>(),
            ["Name", "Reference", "Value", "Count", "Status", "Source", "Last activity", "Basis", "Actions"],
            Array.Empty<ReportHarnessTableRowViewModel>(),
            "Report basis: current projection.");
    }
}

public sealed record ReportHarnessTableRowViewModel(
    string Key,
    string Title,
    string Reference,
    decimal Quantity,
    decimal GrossAmount,
    decimal CreditAmount,
    decimal NetAmount,
    int Count,
    decimal PercentOfTotal,
    DateTime? LastDateValue,
    string PrimaryDrilldown,
    string SecondaryDrilldown)
{
    public decimal PaidAmount { get; init; }
    public decimal OutstandingAmount { get; init; }
    public decimal OverdueAmount { get; init; }
    public decimal TaxAmount { get; init; }
    /// <summary>
    /// These defaults run once, when the row is constructed, so a with-expression that changes
    /// Quantity or another amount keeps the old cell text unless the cell is set too.
    /// </summary>
    public string Cell1 { get; init; } = Title;
    public string Cell2 { get; init; } = Reference;
    /// <summary>
    /// Invariant N2 turns 1234.5 into "1,234.50".
    /// </summary>
    public string Cell3 { get; init; } = Quantity.ToString("N2", CultureInfo.InvariantCulture);
    public string Cell4 { get; init; } = Money(GrossAmount);
    public string Cell5 { get; init; } = Money(CreditAmount);
    public string Cell6 { get; init; } = Money(NetAmount);
    public string Cell7 { get; init; } = Count.ToString("N0", CultureInfo.InvariantCulture);
    /// <summary>
    /// The value is shown as given, not multiplied by 100, so 12.3 becomes "12.30%".
    /// </summary>
    public string Cell8 { get; init; } = $"{PercentOfTotal:0.00}%";
    public string Cell9 { get; init; } = LastDateValue.HasValue ? LastDateValue.Value.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) : "-";
    public string PrimaryActionLabel { get; init; } = "Open";
    public string SecondaryActionLabel { get; init; } = "View details";
    /// <summary>
    /// Unlike Cell8, this is recomputed from PercentOfTotal on every read and ignores any override
    /// of Cell8.
    /// </summary>
    public string PercentOfTotalDisplay => $"{PercentOfTotal:0.00}%";
    public string LastDateDisplay => LastDateValue?.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) ?? "-";

    /// <summary>
    /// Uses Australian currency formatting, so 1234.5 becomes "$1,234.50".
    /// </summary>
    private static string Money(decimal value) => value.ToString("C", CultureInfo.GetCultureInfo("en-AU"));
}
