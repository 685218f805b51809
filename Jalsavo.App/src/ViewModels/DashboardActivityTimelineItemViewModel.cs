/*
 * Immutable timeline entry with preformatted display text, plus helpers that flag which optional
 * fields have content and map the tone string to foreground and background colors.
 */
namespace Jalsavo.App.ViewModels;

public sealed record DashboardActivityTimelineItemViewModel(
    string Id,
    DateTime OccurredAtLocal,
    string TimeText,
    string IconPath,
    string Title,
    string Description,
    string? EntityReference,
    string? Amount,
    string Source,
    string? Actor,
    string Category,
    string Type,
    bool HasEvidence,
    string? EvidenceUnavailableReason,
    string? RouteTarget,
    string? EvidenceTarget,
    string Tone)
{
    public bool HasAmount => !string.IsNullOrWhiteSpace(Amount);

    public bool HasEntityReference => !string.IsNullOrWhiteSpace(EntityReference);

    public string SourceLabel => "Source: " + Source;

    /// <summary>
    /// An actor that is null, empty or only whitespace is treated as missing, so the placeholder
    /// text is shown instead of a blank.
    /// </summary>
    public string ActorLabel => string.IsNullOrWhiteSpace(Actor)
        ? "Actor unavailable"
        : Actor;

    /// <summary>
    /// Tone matching is case-sensitive, so any unlisted value, such as "Success", falls back to the
    /// neutral grey.
    /// </summary>
    public string ToneBrush => Tone switch
    {
        "success" => "#3BA37A",
        "warning" => "#DFA84A",
        "danger" => "#B91C1C",
        "info" => "#5B8DEF",
        _ => "#667085"
    };

    /// <summary>
    /// Each tone's light background tint pairs with its ToneBrush color, and unlisted tones get a
    /// neutral fallback the same way.
    /// </summary>
    public string Background => Tone switch
    {
        "success" => "#ECF8F1",
        "warning" => "#FFF6E7",
        "danger" => "#FEE2E2",
        "info" => "#EFF6FF",
        _ => "#F6F8F7"
    };
}
