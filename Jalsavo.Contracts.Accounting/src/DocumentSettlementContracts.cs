/*
 * Shapes for a balance write-off: the request gives an amount and the revision the caller expects,
 * and the response ties the correction to its source draft, ledger entry and settlement state.
 */
namespace Jalsavo.Contracts.Accounting;

public sealed record WriteOffDocumentBalanceRequest
{
    /// <summary>
    /// Marked required, so every object initializer must set it, unlike the optional account code,
    /// reference and idempotency key.
    /// </summary>
    public required int ExpectedRevision { get; init; }
    public required decimal Amount { get; init; }
    public string? AccountCode { get; init; }
    public string? Reference { get; init; }
    public string? IdempotencyKey { get; init; }
}

public sealed record CorrectionResponse
{
    public required Guid CorrectionId { get; init; }
    public required Guid OrganisationId { get; init; }
    public required Guid SourceDraftId { get; init; }
    public required Guid LedgerEntryId { get; init; }
    public required string CorrectionType { get; init; }
    public required decimal Amount { get; init; }
    public string? Reference { get; init; }
    public required DateTime CreatedAtUtc { get; init; }
    public required SettlementStateResponse SettlementState { get; init; }
}
