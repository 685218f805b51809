/*
 * Support card record that maps one Tone string to both an accent colour and a paler background
 * colour.
 */
namespace Jalsavo.App.ViewModels;

public sealed record DashboardSystemHealthSupportCardViewModel(
    string Title,
    string Detail,
    string Tone)
{
    public string ToneBrush =>
        Tone switch
        {
            "success" => "#3BA37A",
            "warning" => "#DFA84A",
            "danger" => "#B91C1C",
            "info" => "#5B8DEF",
            _ => "#667085"
        };

    /// <summary>
    /// Uses the same tone keys as ToneBrush, so each tone gets a matching light shade; unknown or
    /// null tones fall back to neutral grey.
    /// </summary>
    public string Background =>
        Tone switch
        {
            "success" => "#ECF8F1",
            "warning" => "#FFF6E7",
            "danger" => "#FEE2E2",
            "info" => "#EFF6FF",
            _ => "#F6F8F7"
        };
}
