namespace Jalsavo.Application.Interaction;

/// <summary>
/// Technology-neutral action vocabulary shared by buttons, commands, menus,
/// keyboard actions, tray/taskbar entries, status regions, and announcements.
/// </summary>
/// <remarks>
/// The record keeps an action's meaning, reason, and recovery step together so
/// application use cases and frontends do not reconstruct rules independently.
/// </remarks>
public sealed record InteractionActionCapability(
    string ActionKey,
    string Label,
    InteractionActionGroup Group,
    int Order,
    InteractionActionAvailability Availability,
    string ReasonCode,
    string UserMessage,
    InteractionRecoveryAction? RecoveryAction = null,
    InteractionActionSignificance Significance = InteractionActionSignificance.Routine,
    string? RequiredPermission = null,
    string? RequiredConnection = null)
{
    /// <summary>Creates an action that is currently usable.</summary>
    public static InteractionActionCapability Available(
        string actionKey,
        string label,
        InteractionActionGroup group,
        int order,
        InteractionActionSignificance significance = InteractionActionSignificance.Routine) =>
        new(
            actionKey,
            label,
            group,
            order,
            InteractionActionAvailability.Available,
            ReasonCode: "available",
            UserMessage: string.Empty,
            Significance: significance);
}
