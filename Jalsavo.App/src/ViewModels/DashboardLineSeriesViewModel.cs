/*
 * Holds one dashboard chart line's label, brush string, path data and optional points for display.
 */
namespace Jalsavo.App.ViewModels;

public sealed record DashboardLineSeriesViewModel(
    string Label,
    string Brush,
    string PathData,
    IReadOnlyList<DashboardChartPointViewModel>? Points = null)
{
    /// <summary>
    /// A null Points yields an empty array, so callers can enumerate without checking for null.
    /// </summary>
    public IReadOnlyList<DashboardChartPointViewModel> DisplayPoints =>
        Points ?? Array.Empty<DashboardChartPointViewModel>();
}
