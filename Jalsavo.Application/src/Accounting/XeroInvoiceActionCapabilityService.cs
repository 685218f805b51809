/*
 * Decides which Xero invoice actions can be offered, from a set of yes/no facts about the invoice
 * and the integration. Evaluate runs four independent, stateless checks on the same request and
 * bundles their outcomes. Each check tests its prerequisites in a fixed order and returns at the
 * first one missing, so an unavailable result names only that first gap. When every prerequisite
 * holds, the result is available and still carries a required capability and milestone.
 */
using Jalsavo.Application.Accounting;

namespace Jalsavo.Application.Accounting;

public sealed class XeroInvoiceActionCapabilityService
{
    /// <summary>
    /// No state is kept between calls, so the same request always gives the same four outcomes in
    /// any order.
    /// </summary>
    public XeroInvoiceActionCapabilityResult Evaluate(XeroInvoiceActionCapabilityRequest request)
    {
        return new XeroInvoiceActionCapabilityResult(
            OpenInXero: EvaluateOpenInXero(request),
            QueuePush: EvaluateQueuePush(request),
            PushPaymentAllocation: EvaluatePushPaymentAllocation(request),
            PushVoid: EvaluatePushVoid(request));
    }

    /// <summary>
    /// The remote ID is checked before the tenant connection. For example, with no remote ID, no
    /// tenant and no deep-link pattern, the reason is the missing remote ID and the other two gaps
    /// are not reported.
    /// </summary>
    private static XeroRemoteActionCapability EvaluateOpenInXero(XeroInvoiceActionCapabilityRequest request)
    {
        if (!request.HasRemoteInvoiceId)
        {
            return XeroRemoteActionCapability.Unavailable(
                "No remote Xero invoice ID is available for this invoice.",
                requiredCapability: "Remote invoice mapping",
                requiredMilestone: "Phase 7");
        }

        if (!request.HasTenantConnection)
        {
            return XeroRemoteActionCapability.Unavailable(
                "Remote invoice ID is preserved, but no Xero tenant is connected.",
                requiredCapability: "Xero tenant connection",
                requiredMilestone: "Phase 7");
        }

        if (!request.HasTenantUrlOrDeepLinkPattern)
        {
            return XeroRemoteActionCapability.Unavailable(
                "Xero tenant is connected, but Jalsavo has no tenant URL or deep-link pattern configured.",
                requiredCapability: "Xero tenant URL/deep-link configuration",
                requiredMilestone: "Phase 7");
        }

        return XeroRemoteActionCapability.Available(
            "Open the preserved remote invoice ID in the configured Xero tenant.",
            requiredCapability: "Xero tenant URL/deep-link configuration",
            requiredMilestone: "Phase 7");
    }

    /// <summary>
    /// Only HasTenantUrlOrDeepLinkPattern, HasRemoteInvoiceId and HasPostingSupport are left unread
    /// here. The connection, outbox and conflict-check gates come first, so an ineligible invoice
    /// on a system without an outbox is reported as missing the outbox.
    /// </summary>
    private static XeroRemoteActionCapability EvaluateQueuePush(XeroInvoiceActionCapabilityRequest request)
    {
        if (!request.HasTenantConnection)
        {
            return XeroRemoteActionCapability.Unavailable(
                "Queue Push requires a connected Xero tenant. Xero remains a sidecar; local accounting truth is unchanged.",
                requiredCapability: "Xero tenant connection",
                requiredMilestone: "Phase 8");
        }

        if (!request.HasOutbox)
        {
            return XeroRemoteActionCapability.Unavailable(
                "Queue Push requires a sync outbox with idempotency.",
                requiredCapability: "Xero outbox",
                requiredMilestone: "Phase 8");
        }

        if (!request.HasConflictCheck)
        {
            return XeroRemoteActionCapability.Unavailable(
                "Queue Push requires remote state verification/conflict checks before any remote mutation.",
                requiredCapability: "Remote conflict check",
                requiredMilestone: "Phase 8");
        }

        // A supported operational sync action lifts this block. Without one, an imported
        // source-only invoice stops here even when IsPostedLocalInvoice is true, so it gets this
        // more specific reason instead of the one below.
        if (request.IsImportedSourceOnly && !request.HasSupportedOperationalSyncAction)
        {
            return XeroRemoteActionCapability.Unavailable(
                "Imported source-only invoices are not pushed as edits. Only supported operational sync actions, such as future send-state push, may be queued.",
                requiredCapability: "Supported invoice sync operation",
                requiredMilestone: "Phase 8");
        }

        // Passes if the invoice is posted locally or a supported sync action exists. For example,
        // IsImportedSourceOnly false, IsPostedLocalInvoice false and
        // HasSupportedOperationalSyncAction true passes both checks and is available. The same
        // request with the sync action false stops here as a draft.
        if (!request.IsPostedLocalInvoice && !request.HasSupportedOperationalSyncAction)
        {
            return XeroRemoteActionCapability.Unavailable(
                "Queue Push requires a posted local invoice or a supported operational sync action. Draft overlays are local workflow state.",
                requiredCapability: "Posted local invoice or supported operational sync operation",
                requiredMilestone: "Phase 8");
        }

        return XeroRemoteActionCapability.Available(
            "Queue this eligible local invoice operation to the Xero sidecar outbox.",
            requiredCapability: "Xero outbox and conflict check",
            requiredMilestone: "Phase 8");
    }

    /// <summary>
    /// Local posting support is tested before any remote prerequisite, so a system lacking it
    /// reports that gap even with no tenant connected. The outbox, remote invoice ID and imported
    /// or posted flags are not read here.
    /// </summary>
    private static XeroRemoteActionCapability EvaluatePushPaymentAllocation(XeroInvoiceActionCapabilityRequest request)
    {
        if (!request.HasPostingSupport)
        {
            return XeroRemoteActionCapability.Unavailable(
                "Push Payment Allocation requires local payment allocation/posting support before anything can be sent to Xero.",
                requiredCapability: "Local payment allocation and posting support",
                requiredMilestone: "Phase 8");
        }

        if (!request.HasTenantConnection)
        {
            return XeroRemoteActionCapability.Unavailable(
                "Push Payment Allocation requires a connected Xero tenant.",
                requiredCapability: "Xero tenant connection",
                requiredMilestone: "Phase 8");
        }

        if (!request.HasConflictCheck)
        {
            return XeroRemoteActionCapability.Unavailable(
                "Push Payment Allocation requires remote state verification before push.",
                requiredCapability: "Remote conflict check",
                requiredMilestone: "Phase 8");
        }

        return XeroRemoteActionCapability.Available(
            "Queue payment allocation push to the Xero sidecar.",
            requiredCapability: "Payment allocation push workflow",
            requiredMilestone: "Phase 8");
    }

    /// <summary>
    /// Uses the same three gates in the same order as the payment allocation check, with void and
    /// reversal wording. The outbox, remote ID and invoice-state flags likewise play no part.
    /// </summary>
    private static XeroRemoteActionCapability EvaluatePushVoid(XeroInvoiceActionCapabilityRequest request)
    {
        if (!request.HasPostingSupport)
        {
            return XeroRemoteActionCapability.Unavailable(
                "Push Void requires local void/reversal posting support before anything can be sent to Xero.",
                requiredCapability: "Local void/reversal posting support",
                requiredMilestone: "Phase 8");
        }

        if (!request.HasTenantConnection)
        {
            return XeroRemoteActionCapability.Unavailable(
                "Push Void requires a connected Xero tenant.",
                requiredCapability: "Xero tenant connection",
                requiredMilestone: "Phase 8");
        }

        if (!request.HasConflictCheck)
        {
            return XeroRemoteActionCapability.Unavailable(
                "Push Void requires remote state verification/conflict checks before push.",
                requiredCapability: "Remote conflict check",
                requiredMilestone: "Phase 8");
        }

        return XeroRemoteActionCapability.Available(
            "Queue void/reversal push to the Xero sidecar.",
            requiredCapability: "Void/reversal push workflow",
            requiredMilestone: "Phase 8");
    }
}

/// <summary>
/// HasSupportedOperationalSyncAction defaults to false, so callers that leave it out get the strict
/// Queue Push rules for imported and draft invoices.
/// </summary>
public sealed record XeroInvoiceActionCapabilityRequest(
    bool HasRemoteInvoiceId,
    bool HasTenantConnection,
    bool HasTenantUrlOrDeepLinkPattern,
    bool HasOutbox,
    bool HasPostingSupport,
    bool HasConflictCheck,
    bool IsImportedSourceOnly,
    bool IsPostedLocalInvoice,
    bool HasSupportedOperationalSyncAction = false);

/// <summary>
/// Keeps each action's full capability, with its reason, capability and milestone, next to the
/// boolean shortcuts below.
/// </summary>
public sealed record XeroInvoiceActionCapabilityResult(
    XeroRemoteActionCapability OpenInXero,
    XeroRemoteActionCapability QueuePush,
    XeroRemoteActionCapability PushPaymentAllocation,
    XeroRemoteActionCapability PushVoid)
{
    /// <summary>
    /// Each Can property just forwards the IsAvailable flag of the matching capability, so it can
    /// never disagree with it.
    /// </summary>
    public bool CanOpenInXero => OpenInXero.IsAvailable;

    public bool CanQueuePush => QueuePush.IsAvailable;

    public bool CanPushPaymentAllocation => PushPaymentAllocation.IsAvailable;

    public bool CanPushVoid => PushVoid.IsAvailable;
}
