/*
 * Immutable records for dashboard charts: internal line-series sources carrying a decimal Amount
 * beside string fields, and public point, legend and donut-segment records whose display fields
 * are strings.
 */
using System.Collections.Generic;

namespace Jalsavo.App.ViewModels;

public sealed record DashboardChartPointViewModel(
    string Label,
    string Value,
    string Period,
    string Count,
    string Tooltip,
    string Brush,
    double MarkerLeft,
    double MarkerTop,
    string TargetSectionKey)
{
    /// <summary>
    /// Only a key with non-whitespace characters counts, so null, empty or blank keys mean no
    /// target.
    /// </summary>
    public bool HasNavigationTarget => !string.IsNullOrWhiteSpace(TargetSectionKey);
}

public sealed record DashboardChartLegendItemViewModel(string Label, string Brush, string Value);

public sealed record DashboardDonutSegmentViewModel(string PathData, string Brush);

internal sealed record DashboardLineSeriesSource(string Label, string Brush, IReadOnlyList<DashboardLinePointSource> Points);

/// <summary>
/// Amount is the only numeric field; Value and Count are kept as text.
/// </summary>
internal sealed record DashboardLinePointSource(
    string Label,
    string Period,
    decimal Amount,
    string Value,
    string Count,
    string Detail,
    string TargetSectionKey);
