/*
 * Immutable records describe a side rail of titled sections holding items, exposing derived flags
 * and colour strings for binding. Item behaviour depends on a case-insensitive Kind string and on
 * wording in its Value text.
 */
namespace Jalsavo.App.ViewModels;

public sealed record ContextRailSectionViewModel(
    string Title,
    ContextRailSectionPriority Priority,
    IReadOnlyList<ContextRailItemViewModel> Items,
    bool IsExpandable = false,
    bool IsExpanded = true)
{
    public bool IsControlsSection => Priority == ContextRailSectionPriority.UserControls;

    /// <summary>
    /// Every priority other than UserControls counts as display, so the two flags are always
    /// opposite.
    /// </summary>
    public bool IsDisplaySection => !IsControlsSection;

    public string ToggleLabel => IsExpanded ? "Hide" : "Show";
}

public sealed record ContextRailItemViewModel(
    string Label,
    string Value,
    string Detail,
    string Tone,
    string Kind = "summary",
    object? Payload = null,
    bool IsSelected = false)
{
    public bool IsDiagnostic => string.Equals(Kind, "diagnostic", StringComparison.OrdinalIgnoreCase);

    public bool IsControl => string.Equals(Kind, "control", StringComparison.OrdinalIgnoreCase);

    public bool IsAction => string.Equals(Kind, "action", StringComparison.OrdinalIgnoreCase);

    public bool IsQueue => string.Equals(Kind, "queue", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Diagnostic, control and summary items, and any unrecognised Kind, all count as passive.
    /// </summary>
    public bool IsPassiveDisplay => !IsQueue && !IsAction;

    /// <summary>
    /// An action whose Value reads, say, "Select a file" or "Export (Planned)" is shown but not
    /// runnable; matching ignores case.
    /// </summary>
    public bool CanRunAction => IsAction
        && !Value.StartsWith("Select ", StringComparison.OrdinalIgnoreCase)
        && !Value.StartsWith("No ", StringComparison.OrdinalIgnoreCase)
        && !Value.StartsWith("Needs ", StringComparison.OrdinalIgnoreCase)
        && !Value.Contains("Planned", StringComparison.OrdinalIgnoreCase)
        && !Value.Contains("Unavailable", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tone is matched case-sensitively, so "Success" or any unknown tone falls back to the dark
    /// default.
    /// </summary>
    public string ToneBrush => Tone switch
    {
        "success" => "#3BA37A",
        "warning" => "#DFA84A",
        "danger" => "#B91C1C",
        "info" => "#5B8DEF",
        _ => "#0F2147"
    };
}

public sealed record ContextRailActionViewModel(string Label, string UnavailableReason)
{
    public bool IsAvailable => string.IsNullOrWhiteSpace(UnavailableReason);
}
