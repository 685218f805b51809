/*
 * Immutable request shapes for accepting opening balances at a cutover: a header with mode,
 * cutover time, basis and optional idempotency key, plus per-account amount lines.
 */
namespace Jalsavo.Contracts.Accounting;

public sealed record AcceptOpeningBalancesRequest
{
    public required string ConnectionMode { get; init; }

    public required DateTime CutoverDateUtc { get; init; }

    public required string OpeningBalanceBasis { get; init; }

    /// <summary>
    /// Defaults to an empty array, so an omitted list yields zero lines rather than null.
    /// </summary>
    public IReadOnlyList<OpeningBalanceLineRequest> Lines { get; init; } = Array.Empty<OpeningBalanceLineRequest>();

    public string? IdempotencyKey { get; init; }
}

public sealed record OpeningBalanceLineRequest
{
    public required string AccountCode { get; init; }

    public required string AccountName { get; init; }

    public required decimal Amount { get; init; }
}
