/*
 * Application-layer payment records that RecordPaymentAsync and ListPaymentsAsync return, each
 * able to map itself onto the outward response contract. A payment carries its allocations and the
 * settlement states of the documents it touched. ToResponse copies the scalar fields and converts
 * each nested record through that record's own ToResponse, collecting the results into arrays.
 */
using Jalsavo.Contracts.Accounting;

namespace Jalsavo.Application.Accounting;

public sealed record PaymentRecord(
    Guid PaymentId,
    Guid OrganisationId,
    Guid LedgerEntryId,
    string PaymentType,
    DateTime PaymentDateUtc,
    string BankAccountCode,
    string? Reference,
    decimal Amount,
    DateTime CreatedAtUtc,
    IReadOnlyList<PaymentAllocationRecord> Allocations,
    IReadOnlyList<SettlementStateRecord> SettlementStates)
{
    public PaymentResponse ToResponse() => new()
    {
        PaymentId = PaymentId,
        OrganisationId = OrganisationId,
        LedgerEntryId = LedgerEntryId,
        PaymentType = PaymentType,
        PaymentDateUtc = PaymentDateUtc,
        BankAccountCode = BankAccountCode,
        Reference = Reference,
        Amount = Amount,
        CreatedAtUtc = CreatedAtUtc,
        Allocations = Allocations.Select(allocation => allocation.ToResponse()).ToArray(),
        SettlementStates = SettlementStates.Select(settlement => settlement.ToResponse()).ToArray()
    };
}

/// <summary>
/// One allocation row links a payment to the document it settles.
/// </summary>
public sealed record PaymentAllocationRecord(
    Guid PaymentAllocationId,
    Guid PaymentId,
    Guid SourceDraftId,
    decimal Amount,
    DateTime AllocatedAtUtc)
{
    public PaymentAllocationResponse ToResponse() => new()
    {
        PaymentAllocationId = PaymentAllocationId,
        PaymentId = PaymentId,
        SourceDraftId = SourceDraftId,
        Amount = Amount,
        AllocatedAtUtc = AllocatedAtUtc
    };
}
