/*
 * Immutable records carry accounting data: a posting-authority state with per-operation
 * capabilities, requests to post a draft document or reverse a ledger entry, and a tax calculation
 * result with per-line results. They hold no logic, every member is init-only, and an object
 * initializer that leaves out a required member does not compile.
 */
namespace Jalsavo.Contracts.Accounting;

public sealed record PostingAuthorityStateResponse
{
    public required Guid OrganisationId { get; init; }

    public required Guid UserId { get; init; }

    public required string OperatingMode { get; init; }

    public required string Role { get; init; }

    public required bool IsServerAuthoritative { get; init; }

    public required string AuthorityBoundary { get; init; }

    public required DateTime EvaluatedAtUtc { get; init; }

    /// <summary>
    /// Defaults to an empty array when omitted, so readers need no null check unless a caller sets
    /// null explicitly. Record equality compares this list by reference, not by its items.
    /// </summary>
    public IReadOnlyList<PostingAuthorityCapabilityResponse> Capabilities { get; init; } =
        Array.Empty<PostingAuthorityCapabilityResponse>();
}

public sealed record PostingAuthorityCapabilityResponse
{
    public required string Operation { get; init; }

    public required bool IsAvailable { get; init; }

    public required string Reason { get; init; }

    public required string RequiredMilestone { get; init; }

    public required string RequiredDomainCapability { get; init; }
}

public sealed record PostDraftAccountingDocumentRequest
{
    public required int ExpectedRevision { get; init; }

    public string? IdempotencyKey { get; init; }
}

public sealed record ReverseLedgerEntryRequest
{
    public string? Reference { get; init; }

    public string? IdempotencyKey { get; init; }
}

public sealed record TaxCalculationResponse
{
    public required Guid DraftId { get; init; }

    public required string Region { get; init; }

    public required string LineAmountMode { get; init; }

    public required string RoundingPolicy { get; init; }

    public required decimal NetTotal { get; init; }

    public required decimal TaxTotal { get; init; }

    public required decimal GrossTotal { get; init; }

    public required bool IsValid { get; init; }

    /// <summary>
    /// Warnings and Lines also default to empty arrays when not set.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    public IReadOnlyList<TaxCalculationLineResponse> Lines { get; init; } =
        Array.Empty<TaxCalculationLineResponse>();
}
