/*
 * Request to update cutover state: connection mode and the acceptance flag are required, while the
 * cutover date and balance basis may be null.
 */
namespace Jalsavo.Contracts.Accounting;

public sealed record UpdateCutoverStateRequest
{
    public required string ConnectionMode { get; init; }

    public DateTime? CutoverDateUtc { get; init; }

    public required bool OpeningBalancesAccepted { get; init; }

    public string? OpeningBalanceBasis { get; init; }
}
