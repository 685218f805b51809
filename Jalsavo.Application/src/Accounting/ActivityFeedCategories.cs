/*
 * Fixed, ordered list of the seven category labels that activity feed entries use.
 */
namespace Jalsavo.Application.Accounting;

public static class ActivityFeedCategories
{
    public static IReadOnlyList<string> All { get; } =
    [
        "Accounting",
        "Banking",
        "Payroll",
        "Projects",
        "Assets",
        "Contacts",
        "System"
    ];
}
