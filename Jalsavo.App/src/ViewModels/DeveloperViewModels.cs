/*
 * Two immutable records carry display data for status and KPI cards and add computed properties a
 * view can bind to. Both treat a non-blank target section key as a navigation link. The KPI card
 * falls back to a placeholder chart when none is given, and maps its tone to a hex colour.
 */
using Avalonia.Media;

namespace Jalsavo.App.ViewModels;

public sealed record StatusCardViewModel(string Label, string Value, string Note, string Tone, string TargetSectionKey = "")
{
    public bool HasNavigationTarget => !string.IsNullOrWhiteSpace(TargetSectionKey);

    /// <summary>
    /// Trimming first means a label such as " ready" gives "R", and a blank label gives an empty
    /// string.
    /// </summary>
    public string Initial => string.IsNullOrWhiteSpace(Label)
        ? string.Empty
        : char.ToUpperInvariant(Label.Trim()[0]).ToString(System.Globalization.CultureInfo.InvariantCulture);
}

public sealed record DashboardKpiCardViewModel(
    string Label,
    string Value,
    string Detail,
    string Trend,
    string Tone,
    string IconPath,
    string TargetSectionKey,
    string LinkLabel,
    string ChartKind,
    string SparklinePath,
    IReadOnlyList<DashboardChartBarViewModel> Bars,
    string AxisStartLabel,
    string AxisEndLabel,
    string AxisCaption,
    int GridRow = 0,
    int GridColumn = 0,
    int GridColumnSpan = 1,
    int MinCardHeight = 178,
    IReadOnlyList<DashboardKpiInsightViewModel>? Insights = null,
    DashboardChartViewModel? Chart = null)
{
    public bool HasNavigationTarget => !string.IsNullOrWhiteSpace(TargetSectionKey);

    /// <summary>
    /// A null Chart builds a new 320 by 140 placeholder on every read, keeping ChartKind. The
    /// chart-type and data flags below all read from this property.
    /// </summary>
    public DashboardChartViewModel DisplayChart => Chart ?? DashboardChartViewModel.Empty(ChartKind, "Chart unavailable", "No chart data is available.", width: 320, height: 140);

    public bool IsLineChart => DisplayChart.IsLineChart;

    public bool IsBarChart => DisplayChart.IsBarChart;

    public bool HasChart => DisplayChart.HasData;

    public bool HasChartEmptyState => !DisplayChart.HasData;

    public bool HasInsights => Insights is not null && Insights.Count > 0;

    /// <summary>
    /// A null list becomes empty, so bindings need no null check.
    /// </summary>
    public IReadOnlyList<DashboardKpiInsightViewModel> DisplayInsights => Insights ?? [];

    /// <summary>
    /// Matching is case-sensitive, so "Success" or any unknown tone gets the neutral grey.
    /// </summary>
    public string ToneBrush => Tone switch
    {
        "success" => "#3BA37A",
        "warning" => "#DFA84A",
        "danger" => "#B91C1C",
        _ => "#667085"
    };
}
