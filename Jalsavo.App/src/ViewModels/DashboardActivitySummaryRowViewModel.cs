/*
 * Holds one summary row's label, brush and count, and formats the count with invariant-culture
 * thousands separators.
 */
using System.Globalization;

namespace Jalsavo.App.ViewModels;

public sealed record DashboardActivitySummaryRowViewModel(
    string Label,
    int Count,
    string Brush)
{
    public string CountDisplay => Count.ToString("N0", CultureInfo.InvariantCulture);
}
