/*
 * Immutable records hold everything a dashboard chart or KPI insight view binds to: precomputed
 * SVG-style path data, labels, sizes and colour strings. The chart record derives its kind flags
 * and data check from these values, and the KPI record maps a tone to hex colours.
 */
using Avalonia.Media;

namespace Jalsavo.App.ViewModels;

public sealed record DashboardChartViewModel(
    string Kind,
    string Title,
    string Subtitle,
    string XAxisLabel,
    string YAxisLabel,
    string EmptyState,
    double Width,
    double Height,
    IReadOnlyList<string> YAxisLabels,
    IReadOnlyList<DashboardChartGridlineViewModel> Gridlines,
    IReadOnlyList<DashboardLineSeriesViewModel> LineSeries,
    IReadOnlyList<DashboardChartPointViewModel> Points,
    IReadOnlyList<DashboardChartBarViewModel> Bars,
    IReadOnlyList<DashboardChartLegendItemViewModel> LegendItems,
    IReadOnlyList<string> XAxisLabels)
{
    /// <summary>
    /// Kind is compared ignoring case, so "Line" also matches; a kind that is neither "line" nor
    /// "bars" leaves both flags false.
    /// </summary>
    public bool IsLineChart => string.Equals(Kind, "line", StringComparison.OrdinalIgnoreCase);

    public bool IsBarChart => string.Equals(Kind, "bars", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Line charts count as having data only if some series has non-blank path data, so points
    /// alone do not count; every other kind checks only Bars.
    /// </summary>
    public bool HasData => IsLineChart
        ? LineSeries.Any(series => !string.IsNullOrWhiteSpace(series.PathData))
        : Bars.Count > 0;

    /// <summary>
    /// With all collections empty, HasData is false whatever the kind.
    /// </summary>
    public static DashboardChartViewModel Empty(string kind, string title, string emptyState, double width, double height) =>
        new(kind, title, "No chart rendered until real source data is available.", string.Empty, string.Empty, emptyState,
            width, height, Array.Empty<string>(), Array.Empty<DashboardChartGridlineViewModel>(),
            Array.Empty<DashboardLineSeriesViewModel>(), Array.Empty<DashboardChartPointViewModel>(), Array.Empty<DashboardChartBarViewModel>(),
            Array.Empty<DashboardChartLegendItemViewModel>(), Array.Empty<string>());
}

public sealed record DashboardChartGridlineViewModel(double Top, string PathData);

public sealed record DashboardKpiInsightViewModel(string Label, string Value, string Detail, string Tone)
{
    /// <summary>
    /// Tone matching is case-sensitive, so "Success" falls through to the neutral grey, as in
    /// Background.
    /// </summary>
    public string ToneBrush => Tone switch
    {
        "success" => "#3BA37A",
        "warning" => "#DFA84A",
        "danger" => "#B91C1C",
        _ => "#667085"
    };

    public string Background => Tone switch
    {
        "success" => "#ECF8F1",
        "warning" => "#FFF6E7",
        "danger" => "#FEE2E2",
        _ => "#F6F8F7"
    };
}
