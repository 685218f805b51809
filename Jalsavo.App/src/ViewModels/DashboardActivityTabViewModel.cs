/*
 * Tab record whose display label adds its count in parentheses, formatted with the current
 * culture's separators.
 */
namespace Jalsavo.App.ViewModels;

public sealed record DashboardActivityTabViewModel(
    string Label,
    string CategoryKey,
    int Count,
    bool IsSelected)
{
    public string DisplayLabel => $"{Label} ({Count:N0})";
}
