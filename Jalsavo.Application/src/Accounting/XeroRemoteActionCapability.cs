namespace Jalsavo.Application.Accounting;

/// <summary>
/// Capability for each Xero remote action.
/// </summary>
public sealed record XeroRemoteActionCapability(
    bool IsAvailable,
    string ReasonIfUnavailable,
    string RequiredCapability,
    string RequiredMilestone)
{
    /// <summary>Capability is present.</summary>
    public static XeroRemoteActionCapability Available(
        string reason,
        string requiredCapability,
        string requiredMilestone) => new(true, reason, requiredCapability, requiredMilestone);

    /// <summary>Capability is absent.</summary>
    public static XeroRemoteActionCapability Unavailable(
        string reason,
        string requiredCapability,
        string requiredMilestone) => new(false, reason, requiredCapability, requiredMilestone);
}
