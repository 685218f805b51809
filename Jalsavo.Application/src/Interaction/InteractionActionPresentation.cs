namespace Jalsavo.Application.Interaction;

/// <summary>
/// Platform-neutral appearance and exposure of an action.
/// </summary>
public sealed record InteractionActionPresentation(
    string ActionKey,
    string Label,
    InteractionActionGroup Group,
    int Order,
    bool IsVisible,
    bool IsEnabled,
    string StatusMessage,
    InteractionRecoveryAction? RecoveryAction,
    InteractionActionSignificance Significance);
