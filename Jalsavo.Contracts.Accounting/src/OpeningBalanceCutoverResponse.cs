/*
 * Result of an opening-balance cutover: its state, the posted opening entry and the opening trial
 * balance.
 */
namespace Jalsavo.Contracts.Accounting;

public sealed record OpeningBalanceCutoverResponse
{
    public required CutoverStateResponse CutoverState { get; init; }

    public required PostedLedgerEntryResponse OpeningBalanceEntry { get; init; }

    public required PostedTrialBalanceReportResponse OpeningTrialBalance { get; init; }
}
