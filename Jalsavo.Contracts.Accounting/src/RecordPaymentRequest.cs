/*
 * Data shapes for recording a payment: a request with optional date, bank account code, reference
 * and idempotency key plus a list of allocations, and a response describing the stored payment
 * with its allocations and per-draft settlement states. All are sealed records with init-only
 * properties, so values are fixed once built and compare by value.
 */
namespace Jalsavo.Contracts.Accounting;

public sealed record RecordPaymentRequest
{
    public DateTime? PaymentDateUtc { get; init; }

    public string? BankAccountCode { get; init; }

    public string? Reference { get; init; }

    public string? IdempotencyKey { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a request built without setting allocations holds an empty
    /// list rather than null.
    /// </summary>
    public IReadOnlyList<RecordPaymentAllocationRequest> Allocations { get; init; } =
        Array.Empty<RecordPaymentAllocationRequest>();
}

public sealed record RecordPaymentAllocationRequest
{
    /// <summary>
    /// Members marked required must be set in the object initializer, or construction does not
    /// compile.
    /// </summary>
    public required Guid SourceDraftId { get; init; }

    public required int ExpectedRevision { get; init; }

    public required decimal Amount { get; init; }
}

public sealed record PaymentResponse
{
    public required Guid PaymentId { get; init; }

    public required Guid OrganisationId { get; init; }

    public required Guid LedgerEntryId { get; init; }

    public required string PaymentType { get; init; }

    public required DateTime PaymentDateUtc { get; init; }

    public required string BankAccountCode { get; init; }

    public string? Reference { get; init; }

    public required decimal Amount { get; init; }

    public required DateTime CreatedAtUtc { get; init; }

    /// <summary>
    /// As with the settlement states below, this defaults to an empty array when left unset.
    /// </summary>
    public IReadOnlyList<PaymentAllocationResponse> Allocations { get; init; } =
        Array.Empty<PaymentAllocationResponse>();

    public IReadOnlyList<SettlementStateResponse> SettlementStates { get; init; } =
        Array.Empty<SettlementStateResponse>();
}

public sealed record PaymentAllocationResponse
{
    public required Guid PaymentAllocationId { get; init; }

    public required Guid PaymentId { get; init; }

    public required Guid SourceDraftId { get; init; }

    public required decimal Amount { get; init; }

    public required DateTime AllocatedAtUtc { get; init; }
}

public sealed record SettlementStateResponse
{
    public required Guid SourceDraftId { get; init; }

    public required string DocumentType { get; init; }

    public required decimal GrossTotal { get; init; }

    public required decimal PaidAmount { get; init; }

    public required decimal CreditedAmount { get; init; }

    public required decimal WrittenOffAmount { get; init; }

    public required decimal DueAmount { get; init; }

    public required string SettlementStatus { get; init; }

    public required DateTime UpdatedAtUtc { get; init; }
}
