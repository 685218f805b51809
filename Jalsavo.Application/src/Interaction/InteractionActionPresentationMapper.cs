/*
 * Turns action capabilities into presentation records: each capability is validated, then its
 * availability decides whether it is visible and enabled. Map handles one capability, and
 * MapCanonicalSurface applies it to a whole set, rejects repeated action keys and returns only the
 * visible actions sorted by group, then order. Bad single entries raise ArgumentException, while
 * duplicates raise InvalidOperationException.
 */
namespace Jalsavo.Application.Interaction;

/// <summary>
/// Preserves stable action meaning while converting availability into
/// deterministic presentation values.
/// </summary>
public sealed class InteractionActionPresentationMapper
{
    public InteractionActionPresentation Map(InteractionActionCapability capability)
    {
        ArgumentNullException.ThrowIfNull(capability);
        Validate(capability);

        // Only the two hidden availabilities hide an action, so a state such as NeedsPermission
        // stays visible but disabled.
        bool visible = capability.Availability is not InteractionActionAvailability.HiddenByChoice
            and not InteractionActionAvailability.HiddenByLicense;
        bool enabled = capability.Availability == InteractionActionAvailability.Available;

        // An enabled action always gets an empty status message, even when its capability carries
        // a UserMessage.
        return new InteractionActionPresentation(
            capability.ActionKey,
            capability.Label,
            capability.Group,
            capability.Order,
            visible,
            enabled,
            enabled ? string.Empty : capability.UserMessage,
            capability.RecoveryAction,
            capability.Significance);
    }

    /// <summary>
    /// Maps and validates a complete action surface. A missing reason or a duplicate
    /// action is a contract error rather than a frontend decision.
    /// </summary>
    public IReadOnlyList<InteractionActionPresentation> MapCanonicalSurface(
        IEnumerable<InteractionActionCapability> capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        // Every capability is mapped, and so validated, before the duplicate check, so an invalid
        // entry throws ArgumentException first. The array also keeps the input from being
        // enumerated twice.
        var presentations = capabilities.Select(Map).ToArray();

        // Hidden actions still count as duplicates because filtering happens afterwards. Keys are
        // compared ordinally, so "save" and "Save" are distinct.
        var duplicateAction = presentations
            .GroupBy(item => item.ActionKey, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicateAction is not null)
            throw new InvalidOperationException(
                $"Action '{duplicateAction.Key}' appears more than once on the canonical action surface.");

        // Group sorts by the enum's underlying value, and because OrderBy is stable, items with
        // equal Group and Order keep their input order.
        return presentations
            .Where(item => item.IsVisible)
            .OrderBy(item => item.Group)
            .ThenBy(item => item.Order)
            .ToArray();
    }

    private static void Validate(InteractionActionCapability capability)
    {
        if (string.IsNullOrWhiteSpace(capability.ActionKey))
            throw new ArgumentException("An interaction action requires a stable action key.", nameof(capability));
        if (string.IsNullOrWhiteSpace(capability.Label))
            throw new ArgumentException("An interaction action requires a user-facing label.", nameof(capability));
        if (capability.Availability != InteractionActionAvailability.Available
            && string.IsNullOrWhiteSpace(capability.ReasonCode))
            throw new ArgumentException("A blocked or hidden action requires a stable reason code.", nameof(capability));
        // A user message is required only for blocked states that Map leaves visible, which
        // matches the visibility rule there.
        if (capability.Availability is not InteractionActionAvailability.Available
                and not InteractionActionAvailability.HiddenByChoice
                and not InteractionActionAvailability.HiddenByLicense
            && string.IsNullOrWhiteSpace(capability.UserMessage))
            throw new ArgumentException("A visible blocked action requires a concise user message.", nameof(capability));
        if (capability.Availability == InteractionActionAvailability.NeedsPermission
            && string.IsNullOrWhiteSpace(capability.RequiredPermission))
            throw new ArgumentException("A permission-blocked action must identify the required permission.", nameof(capability));
        if (capability.Availability == InteractionActionAvailability.NeedsConnection
            && string.IsNullOrWhiteSpace(capability.RequiredConnection))
            throw new ArgumentException("A connection-blocked action must identify the required connection.", nameof(capability));
    }
}
