/*
 * Immutable record for one chart bar: its drawn height, brush, texts and an optional section to
 * open.
 */
namespace Jalsavo.App.ViewModels;

public sealed record DashboardChartBarViewModel(
    double Height,
    string Brush,
    string Label,
    string Value,
    string Period,
    string Count,
    string Detail,
    string Tooltip,
    string TargetSectionKey)
{
    /// <summary>
    /// A null, empty or whitespace-only key means the bar has no target.
    /// </summary>
    public bool HasNavigationTarget => !string.IsNullOrWhiteSpace(TargetSectionKey);
}
