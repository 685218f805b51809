/*
 * Works out, for a single invoice snapshot, which accounting actions may be offered and why,
 * producing one capability per action that is either available or unavailable with a message and
 * two descriptive labels. Evaluate derives two flags from the amounts and hands them to private
 * per-action evaluators, which share no state and can run in any order. Most evaluators apply the
 * same gate sequence: server authority for the operating mode, then the role permission, then
 * invoice-state rules, where the first matching rule decides the result. The two draft actions
 * skip the server gate.
 */
using Jalsavo.Domain.Security;

namespace Jalsavo.Application.Accounting;

/// <summary>
/// Stateless service: every decision comes only from the request passed in, so one instance can be
/// reused across invoices.
/// </summary>
public sealed class InvoiceActionCapabilityService
{
    /// <summary>
    /// Each capability is computed independently, so one action being blocked never blocks another.
    /// View Settlement Evidence is decided inline and, unlike the other actions, ignores both
    /// permissions and the operating mode.
    /// </summary>
    public InvoiceActionCapabilityResult Evaluate(InvoiceActionCapabilityRequest request)
    {
        // True when anything has been paid or nothing is owed. For example, AmountPaid 0 and
        // AmountDue 0 gives true, so a zero-balance invoice counts as having settlement evidence
        // even with no payment recorded.
        var hasSettlementEvidence = request.AmountPaid > 0m || request.AmountDue <= 0m;
        // A negative AmountDue also counts as paid. For example, AmountDue -5 gives true, so an
        // overpaid invoice is treated as fully settled.
        var isPaid = request.AmountDue <= 0m;

        return new InvoiceActionCapabilityResult(
            CreateInvoiceDraft: EvaluateCreateInvoiceDraft(request),
            EditInvoiceDraft: EvaluateEditInvoiceDraft(request),
            PostInvoice: EvaluatePostInvoice(request),
            RecordPayment: EvaluateRecordPayment(request, isPaid),
            AllocatePayment: EvaluateAllocatePayment(request, isPaid),
            CreateCreditNote: EvaluateCreateCreditNote(request),
            WriteOffBalance: EvaluateWriteOff(request),
            Void: EvaluateVoid(request, hasSettlementEvidence),
            Reverse: EvaluateReverse(request, hasSettlementEvidence),
            ViewSettlementEvidence: hasSettlementEvidence
                ? InvoiceAccountingActionCapability.Available("View imported settlement evidence.", "Projection", "Source payment totals and preserved settlement evidence")
                : InvoiceAccountingActionCapability.Unavailable("No imported settlement evidence exists for this invoice.", "Phase 6A", "Payment allocation projection"));
    }

    /// <summary>
    /// The rules are checked in a fixed order and the first match wins. Only a posted local invoice
    /// with a balance still due and the allocation domain present reaches Available.
    /// </summary>
    private static InvoiceAccountingActionCapability EvaluateRecordPayment(
        InvoiceActionCapabilityRequest request,
        bool isPaid)
    {
        // The server gate runs before the permission gate, so an offline user sees the server
        // message even if their role also lacks the permission.
        var serverDecision = RequireServerAuthorityIfNeeded(request, "Record Payment");
        if (serverDecision is not null)
        {
            return serverDecision;
        }

        // Run after the server gate; a null result means the role holds CanRecordPayment and
        // evaluation continues.
        var permissionDecision = RequirePermission(request, request.Permissions.CanRecordPayment, "Record Payment", "CanRecordPayment");
        if (permissionDecision is not null)
        {
            return permissionDecision;
        }

        // The draft check comes before the imported checks, so a request flagged as both draft and
        // imported gets the draft message.
        if (request.IsLocalOverlayDraft)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Local draft invoices cannot be paid before posting. Save and post the invoice before recording settlement.",
                "Phase 6A",
                "Posted invoice receivable and payment allocation service");
        }

        // The paid case is tested before the general imported case so that a settled imported
        // invoice points the user to the evidence view rather than to the generic read-only
        // message.
        if (request.IsImportedSourceOnly && isPaid)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "This imported invoice already contains settlement evidence. Use View Settlement Evidence instead of recording another payment.",
                "Phase 5A",
                "Settlement evidence projection");
        }

        if (request.IsImportedSourceOnly)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Imported source invoices are read-only. Recording a local payment requires payment overlay persistence and allocation rules.",
                "Phase 6A",
                "Local payment overlay persistence and payment allocation service");
        }

        // Reached only for non-imported, non-draft invoices; any AmountDue of zero or below stops
        // payment here.
        if (isPaid)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "This document has no outstanding balance to pay.",
                "Phase 6A",
                "Settlement projection");
        }

        // This check is split from the Available branch below so the user is told that a missing
        // domain service, not the invoice state, is what blocks them.
        if (request.IsPostedLocalInvoice && !request.PaymentAllocationDomainAvailable)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Posted local invoices can record payment only after the payment allocation domain service exists.",
                "Phase 6A",
                "LocalPaymentAllocationService");
        }

        if (request.IsPostedLocalInvoice)
        {
            return InvoiceAccountingActionCapability.Available("Open the local payment recording workflow.", "Phase 6A", "LocalPaymentAllocationService");
        }

        // Fallback for invoices that are not a draft overlay, not imported and not a posted local
        // invoice, for example an unposted local document.
        return InvoiceAccountingActionCapability.Unavailable("Invoice state is not eligible for payment recording.", "Phase 6A", "Document lifecycle state machine");
    }

    /// <summary>
    /// Follows the same rule order as payment recording and uses the same CanRecordPayment
    /// permission; only the messages and labels differ.
    /// </summary>
    private static InvoiceAccountingActionCapability EvaluateAllocatePayment(
        InvoiceActionCapabilityRequest request,
        bool isPaid)
    {
        var serverDecision = RequireServerAuthorityIfNeeded(request, "Allocate Payment");
        if (serverDecision is not null)
        {
            return serverDecision;
        }

        // No separate allocation permission exists here, so anyone allowed to record payments is
        // also allowed to allocate them.
        var permissionDecision = RequirePermission(request, request.Permissions.CanRecordPayment, "Allocate Payment", "CanRecordPayment");
        if (permissionDecision is not null)
        {
            return permissionDecision;
        }

        if (request.IsLocalOverlayDraft)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Draft overlays have no posted receivable to allocate payments against.",
                "Phase 6A",
                "Posted invoice receivable and payment allocation service");
        }

        if (request.IsImportedSourceOnly && isPaid)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Imported settlement can be viewed as evidence, but allocation editing requires local payment allocation support.",
                "Phase 6A",
                "Payment allocation service");
        }

        if (request.IsImportedSourceOnly)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Allocating payments to imported source invoices requires local payment overlay persistence and allocation rules.",
                "Phase 6A",
                "Local payment overlay persistence and payment allocation service");
        }

        if (isPaid)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "This document has no outstanding balance to allocate.",
                "Phase 6A",
                "Settlement projection");
        }

        if (request.IsPostedLocalInvoice && !request.PaymentAllocationDomainAvailable)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Payment allocation for posted local invoices is not available until the allocation service exists.",
                "Phase 6A",
                "Payment allocation service");
        }

        if (request.IsPostedLocalInvoice)
        {
            return InvoiceAccountingActionCapability.Available("Open the local payment allocation workflow.", "Phase 6A", "Payment allocation service");
        }

        return InvoiceAccountingActionCapability.Unavailable("Invoice state is not eligible for payment allocation.", "Phase 6A", "Document lifecycle state machine");
    }

    /// <summary>
    /// Needs both draft-creation and posting rights, combined into one boolean, so the blocking
    /// message names both permissions in a single label.
    /// </summary>
    private static InvoiceAccountingActionCapability EvaluateCreateCreditNote(InvoiceActionCapabilityRequest request)
    {
        var serverDecision = RequireServerAuthorityIfNeeded(request, "Create Credit Note");
        if (serverDecision is not null)
        {
            return serverDecision;
        }

        var permissionDecision = RequirePermission(request, request.Permissions.CanCreateInvoiceDraft && request.Permissions.CanPostInvoice, "Create Credit Note", "CanCreateInvoiceDraft + CanPostInvoice");
        if (permissionDecision is not null)
        {
            return permissionDecision;
        }

        // Imported invoices are rejected before the posted-ledger check so they get the
        // immutability message rather than the generic posted-document one.
        if (request.IsImportedSourceOnly)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Imported source invoices remain immutable evidence. Create and post a local document before recording an Jalsavo credit note.",
                "Phase 6B",
                "Posted local document and credit note workflow");
        }

        // Both flags must hold. A posted invoice without a ledger link is treated the same as an
        // unposted one.
        if (!request.IsPostedLocalInvoice || !request.HasLocalPostedLedger)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Credit notes require a durable posted local document.",
                "Phase 6B",
                "Posted local document and credit note workflow");
        }

        // Only a positive AmountDue can be credited; zero or negative means nothing is left to
        // credit.
        if (request.AmountDue <= 0m)
        {
            return InvoiceAccountingActionCapability.Unavailable("This document has no outstanding balance to credit.", "Phase 6B", "Settlement projection");
        }

        // The domain flag is checked last, so the workflow is offered only once every state rule
        // has passed.
        if (!request.CreditNoteDomainAvailable)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                request.IsImportedSourceOnly
                    ? "Imported invoice lines cannot be edited directly. Create Credit Note requires local credit-note document and posting support."
                    : "Create Credit Note requires local credit-note document and posting support.",
                "Phase 6B",
                "Credit note document lifecycle and posting service");
        }

        return InvoiceAccountingActionCapability.Available("Open the credit-note workflow.", "Phase 6B", "Credit note document lifecycle and posting service");
    }

    /// <summary>
    /// Same shape as credit notes, but it needs only CanPostInvoice and is gated by
    /// WriteOffDomainAvailable.
    /// </summary>
    private static InvoiceAccountingActionCapability EvaluateWriteOff(InvoiceActionCapabilityRequest request)
    {
        var serverDecision = RequireServerAuthorityIfNeeded(request, "Write Off Balance");
        if (serverDecision is not null)
        {
            return serverDecision;
        }

        var permissionDecision = RequirePermission(request, request.Permissions.CanPostInvoice, "Write Off Balance", "CanPostInvoice");
        if (permissionDecision is not null)
        {
            return permissionDecision;
        }

        if (request.IsImportedSourceOnly)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Imported source invoices remain immutable evidence. Create and post a local document before recording an Jalsavo write-off.",
                "Phase 6B",
                "Posted local document and write-off workflow");
        }

        if (!request.IsPostedLocalInvoice || !request.HasLocalPostedLedger)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Write-off requires a durable posted local document.",
                "Phase 6B",
                "Posted local document and write-off workflow");
        }

        // A write-off needs a positive residual; for example, AmountDue 0.00 or -3.00 stops here.
        if (request.AmountDue <= 0m)
        {
            return InvoiceAccountingActionCapability.Unavailable("No residual balance is due, so there is nothing to write off.", "Phase 6B", "Settlement projection");
        }

        if (!request.WriteOffDomainAvailable)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Write-off requires a write-off journal or credit workflow; direct invoice mutation is not allowed.",
                "Phase 6B",
                "Write-off journal or credit-note workflow");
        }

        return InvoiceAccountingActionCapability.Available("Open the write-off workflow.", "Phase 6B", "Write-off journal or credit-note workflow");
    }

    /// <summary>
    /// Void has the longest chain. It ends in Available only for a posted local invoice with a
    /// ledger link, a positive balance, no payments and the void/reversal domain present.
    /// </summary>
    private static InvoiceAccountingActionCapability EvaluateVoid(
        InvoiceActionCapabilityRequest request,
        bool hasSettlementEvidence)
    {
        var serverDecision = RequireServerAuthorityIfNeeded(request, "Void");
        if (serverDecision is not null)
        {
            return serverDecision;
        }

        var permissionDecision = RequirePermission(request, request.Permissions.CanVoidInvoice, "Void", "CanVoidInvoice");
        if (permissionDecision is not null)
        {
            return permissionDecision;
        }

        // Matching is case-insensitive, so "draft" and "DRAFT" also match. Because of the
        // short-circuit, SourceStatus is read only for imported invoices, and for those it must
        // not be null.
        if (request.IsImportedSourceOnly && request.SourceStatus.Equals("Draft", StringComparison.OrdinalIgnoreCase))
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Imported draft evidence cannot be deleted or voided. Seed a local draft overlay if a new operational path is needed.",
                "Phase 6B",
                "Document lifecycle state machine");
        }

        // For imported invoices, any payment or a zero or negative balance routes the user to the
        // credit or reversal path.
        if (request.IsImportedSourceOnly && hasSettlementEvidence)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Settled imported invoices cannot be voided locally. Use credit/reversal workflow once posting support exists.",
                "Phase 6B",
                "Credit note or reversal workflow");
        }

        // Any remaining imported invoice is blocked, so no imported document can reach the local
        // void rules below.
        if (request.IsImportedSourceOnly)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Void must never mutate imported source evidence. It requires a local void overlay plus posting/reversal rules.",
                "Phase 6B",
                "Void overlay and document posting rules");
        }

        // Drafts are pointed to discarding instead, since they have no posted state to void.
        if (request.IsLocalOverlayDraft)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Draft overlays are discarded, not voided. Use Discard Overlay.",
                "Phase 5A",
                "Draft overlay lifecycle");
        }

        if (!request.IsPostedLocalInvoice || !request.HasLocalPostedLedger)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Void requires a durable posted local document.",
                "Phase 6B",
                "Posted local document and void/reversal service");
        }

        // Voiding needs an open balance. For example, AmountDue 0 is blocked here even when
        // AmountPaid is also 0.
        if (request.AmountDue <= 0m)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "This document has no open balance to void.",
                "Phase 6B",
                "Settlement projection");
        }

        // Together with the previous check, this means void proceeds only when something is owed
        // and nothing has been paid. For example, due 100 with paid 0 continues, while due 60 with
        // paid 40 stops here.
        if (request.AmountPaid > 0m)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Paid or adjusted documents cannot be voided; use a credit note or explicit adjustment instead.",
                "Phase 6B",
                "Credit note or adjustment workflow");
        }

        // IsPostedLocalInvoice is already known to be true at this point, so in effect only the
        // domain flag decides.
        if (request.IsPostedLocalInvoice && !request.VoidReverseDomainAvailable)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Posted local invoice void requires document-level void/reversal support and audit linkage.",
                "Phase 6B",
                "Document void/reversal service");
        }

        return InvoiceAccountingActionCapability.Available("Open the local void workflow.", "Phase 6B", "Document void/reversal service");
    }

    /// <summary>
    /// Unlike Void, Reverse checks no amounts, so a fully paid posted local invoice can still be
    /// reversed. It reuses the CanVoidInvoice permission.
    /// </summary>
    private static InvoiceAccountingActionCapability EvaluateReverse(
        InvoiceActionCapabilityRequest request,
        bool hasSettlementEvidence)
    {
        var serverDecision = RequireServerAuthorityIfNeeded(request, "Reverse");
        if (serverDecision is not null)
        {
            return serverDecision;
        }

        var permissionDecision = RequirePermission(request, request.Permissions.CanVoidInvoice, "Reverse", "CanVoidInvoice");
        if (permissionDecision is not null)
        {
            return permissionDecision;
        }

        // Settled imported invoices get a message naming the credit or reversal path; unsettled
        // ones fall to the generic imported block below.
        if (request.IsImportedSourceOnly && hasSettlementEvidence)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Settled imported invoices require a credit note or reversal path; source evidence remains immutable.",
                "Phase 6B",
                "Credit note or reversal workflow");
        }

        if (request.IsImportedSourceOnly)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Reverse cannot mutate imported source evidence. It requires local posting/reversal support.",
                "Phase 6B",
                "Document reversal service");
        }

        // Drafts are checked after the imported cases, so a request flagged as both receives an
        // imported message.
        if (request.IsLocalOverlayDraft)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Draft overlays have not posted accounting entries, so there is nothing to reverse.",
                "Phase 6B",
                "Posted ledger linkage");
        }

        // A local document that is not posted, or has no ledger link, has nothing to reverse.
        if (!request.IsPostedLocalInvoice || !request.HasLocalPostedLedger)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "A posted local invoice needs linked ledger entries before reversal can be created.",
                "Phase 6B",
                "Posted ledger linkage");
        }

        // As in Void, the posted flag is already established here, so only
        // VoidReverseDomainAvailable can block.
        if (request.IsPostedLocalInvoice && !request.VoidReverseDomainAvailable)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                "Posted local invoice reversal requires document-level reversal support and audit linkage.",
                "Phase 6B",
                "Document reversal service");
        }

        // Reached only for a posted local invoice with its ledger link and the reversal service.
        return InvoiceAccountingActionCapability.Available("Open the local reversal workflow.", "Phase 6B", "Document reversal service");
    }

    /// <summary>
    /// There is no server gate, so drafts can be created in every operating mode, including offline
    /// cache. Only the permission can block this action.
    /// </summary>
    private static InvoiceAccountingActionCapability EvaluateCreateInvoiceDraft(InvoiceActionCapabilityRequest request)
    {
        var permissionDecision = RequirePermission(request, request.Permissions.CanCreateInvoiceDraft, "Create Invoice Draft", "CanCreateInvoiceDraft");
        if (permissionDecision is not null)
        {
            return permissionDecision;
        }

        // The operating mode only changes the wording and labels. Offline cache is still
        // Available, and its message warns that posting needs server confirmation.
        return InvoiceAccountingActionCapability.Available(
            request.OperatingMode == JalsavoOperatingMode.OfflineCache
                ? "Offline cache may create local draft overlays only; server confirmation is required before posting."
                : "Open the invoice draft workflow.",
            request.OperatingMode == JalsavoOperatingMode.OfflineCache ? "Offline cache" : "Phase 5A",
            request.OperatingMode == JalsavoOperatingMode.OfflineCache ? "Local offline draft overlay" : "Invoice draft workflow");
    }

    /// <summary>
    /// Depends only on the permission; neither invoice state nor operating mode affects whether
    /// editing is offered.
    /// </summary>
    private static InvoiceAccountingActionCapability EvaluateEditInvoiceDraft(InvoiceActionCapabilityRequest request)
    {
        var permissionDecision = RequirePermission(request, request.Permissions.CanEditInvoiceDraft, "Edit Invoice Draft", "CanEditInvoiceDraft");
        if (permissionDecision is not null)
        {
            return permissionDecision;
        }

        return InvoiceAccountingActionCapability.Available("Open the local invoice draft editor.", "Phase 5A", "Invoice draft workflow");
    }

    /// <summary>
    /// Only draft overlays can be posted. In team-server mode this point is reached only when a
    /// server authority route exists, because the gate above has already passed.
    /// </summary>
    private static InvoiceAccountingActionCapability EvaluatePostInvoice(InvoiceActionCapabilityRequest request)
    {
        var serverDecision = RequireServerAuthorityIfNeeded(request, "Post Invoice");
        if (serverDecision is not null)
        {
            return serverDecision;
        }

        var permissionDecision = RequirePermission(request, request.Permissions.CanPostInvoice, "Post Invoice", "CanPostInvoice");
        if (permissionDecision is not null)
        {
            return permissionDecision;
        }

        if (request.IsLocalOverlayDraft)
        {
            // Team-server mode directs posting through the server API; any other mode that passed
            // the gate uses the local posting engine.
            return InvoiceAccountingActionCapability.Available(
                request.OperatingMode == JalsavoOperatingMode.TeamServer
                    ? "Route posting request through Jalsavo Server/API."
                    : "Post the local draft through the local posting engine.",
                request.OperatingMode == JalsavoOperatingMode.TeamServer ? "Team server" : "Phase 6",
                request.OperatingMode == JalsavoOperatingMode.TeamServer ? "Server-authoritative posting API" : "Local posting engine");
        }

        // Imported, posted and other invoices all fall through to this single refusal.
        return InvoiceAccountingActionCapability.Unavailable(
            "Only local draft overlays can be posted from this invoice surface.",
            "Phase 6",
            "Document lifecycle state machine");
    }

    /// <summary>
    /// Returns null to let the caller continue, or a blocking capability. Offline cache always
    /// blocks, team server blocks only when it has no authority route, and any other mode passes.
    /// </summary>
    private static InvoiceAccountingActionCapability? RequireServerAuthorityIfNeeded(
        InvoiceActionCapabilityRequest request,
        string actionName)
    {
        if (request.OperatingMode == JalsavoOperatingMode.OfflineCache)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                $"{actionName} requires server connection. Offline cache may prepare drafts and notes only.",
                "Team mode",
                "Jalsavo Server authority");
        }

        // A team server with a route returns null here, so server-owned actions are allowed to
        // continue to the permission check.
        if (request.OperatingMode == JalsavoOperatingMode.TeamServer && !request.HasServerAuthorityRoute)
        {
            return InvoiceAccountingActionCapability.Unavailable(
                $"{actionName} is server-owned in Team mode. The desktop must request this through Jalsavo Server/API and cannot self-authorise it.",
                "Team mode",
                "Server-authoritative operation route");
        }

        // Reached for any mode other than offline cache, and for a team server that has a route.
        return null;
    }

    /// <summary>
    /// Returns null when allowed. Otherwise it returns a refusal whose message names the action,
    /// the required permission and the current role from the request.
    /// </summary>
    private static InvoiceAccountingActionCapability? RequirePermission(
        InvoiceActionCapabilityRequest request,
        bool isAllowed,
        string actionName,
        string permissionName)
    {
        if (isAllowed)
        {
            return null;
        }

        // The permission name doubles as the capability's third label, so callers can see which
        // right was missing.
        return InvoiceAccountingActionCapability.Unavailable(
            $"{actionName} is blocked by permissions. Required permission: {permissionName}. Current role: {request.Role}.",
            "Permissions",
            permissionName);
    }
}
