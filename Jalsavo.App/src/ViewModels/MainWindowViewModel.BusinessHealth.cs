/*
 * Records that carry ready-to-bind display data for a dashboard's activity insights and
 * business-health overall score, dimensions and sections. Each record maps its free-form Tone
 * string to fixed hex colour strings through switch expressions, and any tone not listed falls
 * back to a neutral grey. Scores are formatted with culture-invariant grouping. The section record
 * also derives visibility flags from its chart and its lists.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace Jalsavo.App.ViewModels;

public sealed record DashboardActivityInsightViewModel(string IconPath, string Title, string Detail, string Tone, string TargetSectionKey)
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "Success" or "" gets the grey default.
    /// </summary>
    public string ToneBrush => Tone switch
    {
        "success" => "#3BA37A",
        "warning" => "#DFA84A",
        "danger" => "#B91C1C",
        "info" => "#5B8DEF",
        _ => "#667085"
    };
    public string Background => Tone switch
    {
        "success" => "#ECF8F1",
        "warning" => "#FFF6E7",
        "danger" => "#FEE2E2",
        "info" => "#EFF6FF",
        _ => "#F6F8F7"
    };
}

public sealed record DashboardBusinessHealthOverallViewModel(int Score, string Status, string Explanation, string Tone)
{
    /// <summary>
    /// The invariant culture keeps output stable across user locales; for example, 1234 shows as
    /// "1,234" and 85 as "85".
    /// </summary>
    public string ScoreDisplay => Score.ToString("N0", CultureInfo.InvariantCulture);
    /// <summary>
    /// This switch has no "info" case, so an "info" tone shows grey here, unlike in the insight and
    /// section records.
    /// </summary>
    public string ToneBrush => Tone switch { "success" => "#3BA37A", "warning" => "#DFA84A", "danger" => "#B91C1C", _ => "#667085" };
    public string Background => Tone switch { "success" => "#ECF8F1", "warning" => "#FFF6E7", "danger" => "#FEE2E2", _ => "#F6F8F7" };
}

public sealed record DashboardBusinessHealthDimensionViewModel(string Title, int Score, string Status, string KeyMetric, string Reason, string Tone, string IconPath)
{
    public string ScoreDisplay => Score.ToString("N0", CultureInfo.InvariantCulture);
    public string ToneBrush => Tone switch { "success" => "#3BA37A", "warning" => "#DFA84A", "danger" => "#B91C1C", _ => "#667085" };
    public string Background => Tone switch { "success" => "#ECF8F1", "warning" => "#FFF6E7", "danger" => "#FEE2E2", _ => "#F6F8F7" };
}

public sealed record DashboardBusinessHealthSectionViewModel(
    string Title,
    string Status,
    string Tone,
    string PrimaryLabel,
    string PrimaryValue,
    string PrimaryDetail,
    DashboardChartViewModel Chart,
    IReadOnlyList<DashboardBusinessHealthMetricViewModel> Metrics,
    IReadOnlyList<DashboardBusinessHealthBarViewModel> DistributionBars,
    IReadOnlyList<DashboardBusinessHealthQueueItemViewModel> QueueItems)
{
    public bool HasChart => Chart.HasData;
    /// <summary>
    /// The empty state appears only when there is no chart data, no bars and no queue items. A
    /// section with no chart data but one queue item shows its queue instead.
    /// </summary>
    public bool HasChartEmptyState => !Chart.HasData && DistributionBars.Count == 0 && QueueItems.Count == 0;
    public bool HasDistribution => DistributionBars.Count > 0;
    public bool HasQueue => QueueItems.Count > 0;
    public string ToneBrush => Tone switch
    {
        "success" => "#3BA37A",
        "warning" => "#DFA84A",
        "danger" => "#B91C1C",
        "info" => "#5B8DEF",
        _ => "#667085"
    };
}
