/*
 * Fixed, ordered list of the five source labels an activity feed entry can carry.
 */
namespace Jalsavo.Application.Accounting;

public static class ActivityFeedSources
{
    public static IReadOnlyList<string> All { get; } =
    [
        "Jalsavo",
        "Xero Sync",
        "GardeVo Import",
        "Manual",
        "System"
    ];
}
