/*
 * Immutable record holding what one dashboard panel shows: headline values, a link to a section,
 * and data for either a line-series chart or a donut chart, picked by ChartKind. Placement
 * defaults to row 0, column 0, one column wide.
 */
namespace Jalsavo.App.ViewModels;

public sealed record DashboardBusinessPanelViewModel(
    string Title,
    string Subtitle,
    string PrimaryLabel,
    string PrimaryValue,
    string SecondaryValue,
    string Detail,
    string TargetSectionKey,
    string LinkLabel,
    string ChartKind,
    IReadOnlyList<DashboardLineSeriesViewModel> LineSeries,
    IReadOnlyList<DashboardChartLegendItemViewModel> LegendItems,
    IReadOnlyList<DashboardDonutSegmentViewModel> DonutSegments,
    IReadOnlyList<DashboardChartLegendItemViewModel> DonutLegendItems,
    string CenterLabel,
    string CenterValue,
    IReadOnlyList<string> AxisLabels,
    string FooterLeft,
    string FooterRight,
    int GridRow = 0,
    int GridColumn = 0,
    int GridColumnSpan = 1)
{
    /// <summary>
    /// The match is ordinal and ignores case, so "CashFlow" also counts. Any other ChartKind, null
    /// included, makes both flags false, and they can never both be true.
    /// </summary>
    public bool IsCashFlowChart => string.Equals(ChartKind, "cashflow", StringComparison.OrdinalIgnoreCase);
    public bool IsDonutChart => string.Equals(ChartKind, "donut", StringComparison.OrdinalIgnoreCase);
}
