/*
 * Describes which accounting actions an invoice allows: the request bundles invoice status text,
 * amounts, sync and domain flags, and the caller's role or permissions, while the result holds one
 * capability per action plus boolean shortcuts.
 */
using Jalsavo.Domain.Security;

namespace Jalsavo.Application.Accounting;

/// <summary>
/// Omitted trailing arguments leave every domain-availability flag and HasServerAuthorityRoute
/// false, with LocalOnly mode and the AccountantAdmin role.
/// </summary>
public sealed record InvoiceActionCapabilityRequest(
    string SourceStatus,
    string LocalOperationalStatus,
    string RemoteSyncStatus,
    decimal AmountDue,
    decimal AmountPaid,
    bool HasLocalPostedLedger,
    bool IsImportedSourceOnly,
    bool IsLocalOverlayDraft,
    bool IsPostedLocalInvoice,
    bool SyncConnected,
    bool PaymentAllocationDomainAvailable = false,
    bool CreditNoteDomainAvailable = false,
    bool WriteOffDomainAvailable = false,
    bool VoidReverseDomainAvailable = false,
    JalsavoOperatingMode OperatingMode = JalsavoOperatingMode.LocalOnly,
    JalsavoUserRole Role = JalsavoUserRole.AccountantAdmin,
    UserPermissionSet? PermissionSet = null,
    bool HasServerAuthorityRoute = false)
{
    /// <summary>
    /// An explicit PermissionSet wins; only when it is null are permissions built from Role, so
    /// omitting both yields AccountantAdmin permissions.
    /// </summary>
    public UserPermissionSet Permissions => PermissionSet ?? UserPermissionSet.ForRole(Role);
}

public sealed record InvoiceActionCapabilityResult(
    InvoiceAccountingActionCapability CreateInvoiceDraft,
    InvoiceAccountingActionCapability EditInvoiceDraft,
    InvoiceAccountingActionCapability PostInvoice,
    InvoiceAccountingActionCapability RecordPayment,
    InvoiceAccountingActionCapability AllocatePayment,
    InvoiceAccountingActionCapability CreateCreditNote,
    InvoiceAccountingActionCapability WriteOffBalance,
    InvoiceAccountingActionCapability Void,
    InvoiceAccountingActionCapability Reverse,
    InvoiceAccountingActionCapability ViewSettlementEvidence)
{
    /// <summary>
    /// Each flag reads IsAvailable from its matching capability, so it always agrees with the
    /// detailed record.
    /// </summary>
    public bool CanCreateInvoiceDraft => CreateInvoiceDraft.IsAvailable;
    public bool CanEditInvoiceDraft => EditInvoiceDraft.IsAvailable;
    public bool CanPostInvoice => PostInvoice.IsAvailable;
    public bool CanRecordPayment => RecordPayment.IsAvailable;
    public bool CanAllocatePayment => AllocatePayment.IsAvailable;
    public bool CanCreateCreditNote => CreateCreditNote.IsAvailable;
    public bool CanWriteOffBalance => WriteOffBalance.IsAvailable;
    public bool CanVoid => Void.IsAvailable;
    public bool CanReverse => Reverse.IsAvailable;
}
