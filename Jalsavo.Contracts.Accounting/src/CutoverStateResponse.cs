/*
 * Describes an organisation's accounting cutover state: its connection mode, cutover date,
 * opening-balance status and whether posting is allowed.
 */
namespace Jalsavo.Contracts.Accounting;

/// <summary>
/// Every required member must be set when the record is built, so only the cutover date, balance
/// basis and posting blocker can be left null.
/// </summary>
public sealed record CutoverStateResponse
{
    public required Guid OrganisationId { get; init; }
    public required string ConnectionMode { get; init; }
    public DateTime? CutoverDateUtc { get; init; }
    public required bool OpeningBalancesAccepted { get; init; }
    public string? OpeningBalanceBasis { get; init; }
    public required bool RequiresOpeningBalances { get; init; }
    public required bool PostingAllowed { get; init; }
    public string? PostingBlocker { get; init; }
    public required DateTime UpdatedAtUtc { get; init; }
}
