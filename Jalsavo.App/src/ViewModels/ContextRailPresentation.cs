/*
 * Produces a copy of a context rail that drops action items which cannot run, blanks generic
 * "Ready" or "Available" action values to a neutral tone, and removes sections left empty.
 */
namespace Jalsavo.App.ViewModels;

public static class ContextRailPresentation
{
    public static ContextRailViewModel Normalize(ContextRailViewModel rail)
    {
        // The shared Hidden instance is returned as is, so it stays reference-equal to Hidden
        // instead of becoming a copy.
        if (ReferenceEquals(rail, ContextRailViewModel.Hidden))
        {
            return rail;
        }

        // Items are filtered before the emptiness check, so a section holding only unrunnable
        // actions disappears entirely.
        var sections = rail.Sections
            .Select(section => section with
            {
                Items = section.Items
                    .Where(item => !item.IsAction || item.CanRunAction)
                    .Select(item => item.IsAction && IsGenericAvailableValue(item.Value)
                        ? item with { Value = string.Empty, Detail = string.Empty, Tone = "neutral" }
                        : item)
                    .ToArray()
            })
            .Where(section => section.Items.Count > 0)
            .ToArray();

        return rail with { Sections = sections };
    }

    private static bool IsGenericAvailableValue(string value) =>
        value.Equals("Ready", StringComparison.OrdinalIgnoreCase)
        || value.Equals("Available", StringComparison.OrdinalIgnoreCase);
}
