/*
 * Describes whether an invoice accounting action can be taken, with a reason and the milestone and
 * domain capability it depends on; the two factories build the available and unavailable forms.
 */
namespace Jalsavo.Application.Accounting;

public sealed record InvoiceAccountingActionCapability(
    bool IsAvailable,
    string ReasonIfUnavailable,
    string RequiredMilestone,
    string RequiredDomainCapability)
{
    public static InvoiceAccountingActionCapability Available(
        string reason,
        string requiredMilestone,
        string requiredDomainCapability) =>
        new(true, reason, requiredMilestone, requiredDomainCapability);

    /// <summary>
    /// Both factories store the given reason in ReasonIfUnavailable and differ only in the
    /// IsAvailable flag.
    /// </summary>
    public static InvoiceAccountingActionCapability Unavailable(
        string reason,
        string requiredMilestone,
        string requiredDomainCapability) =>
        new(false, reason, requiredMilestone, requiredDomainCapability);
}
