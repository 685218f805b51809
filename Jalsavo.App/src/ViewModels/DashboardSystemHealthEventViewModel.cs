/*
 * Health event record whose Tone string picks a hex colour for display.
 */
namespace Jalsavo.App.ViewModels;

public sealed record DashboardSystemHealthEventViewModel(
    string Time,
    string Title,
    string Detail,
    string Tone)
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "Warning" or null gets the grey fallback.
    /// </summary>
    public string ToneBrush =>
        Tone switch
        {
            "success" => "#3BA37A",
            "warning" => "#DFA84A",
            "danger" => "#B91C1C",
            "info" => "#5B8DEF",
            _ => "#667085"
        };
}
