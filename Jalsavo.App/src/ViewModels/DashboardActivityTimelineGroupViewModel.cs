/*
 * Groups timeline items under a heading and detail line; HasItems reports whether the item list is
 * non-empty.
 */
namespace Jalsavo.App.ViewModels;

public sealed record DashboardActivityTimelineGroupViewModel(
    string Heading,
    string Detail,
    IReadOnlyList<DashboardActivityTimelineItemViewModel> Items)
{
    public bool HasItems => Items.Count > 0;
}
