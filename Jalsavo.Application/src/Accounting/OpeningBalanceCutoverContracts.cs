/*
 * Defines the input for accepting opening balances at a cutover date as a list of account-coded
 * amounts, and a result that bundles the resulting cutover state, the posted opening-balance
 * ledger entry and the opening trial balance.
 */
using Jalsavo.Contracts.Accounting;

namespace Jalsavo.Application.Accounting;

public sealed record AcceptOpeningBalancesCommand(
    Guid OrganisationId,
    Guid ActorUserId,
    string ConnectionMode,
    DateTime CutoverDateUtc,
    string OpeningBalanceBasis,
    IReadOnlyList<OpeningBalanceLineCommand> Lines,
    string? IdempotencyKey = null);

public sealed record OpeningBalanceLineCommand(
    string AccountCode,
    string? AccountName,
    decimal Amount);

/// <summary>
/// ToResponse calls each component's own ToResponse, producing one transport object from the three
/// records.
/// </summary>
public sealed record OpeningBalanceCutoverResult(
    CutoverStateRecord CutoverState,
    PostedLedgerEntryRecord OpeningBalanceEntry,
    PostedTrialBalanceReport OpeningTrialBalance)
{
    /// <summary>
    /// Converts the result for host transports.
    /// </summary>
    /// <returns>Opening-balance cutover response.</returns>
    public OpeningBalanceCutoverResponse ToResponse() => new()
    {
        CutoverState = CutoverState.ToResponse(),
        OpeningBalanceEntry = OpeningBalanceEntry.ToResponse(),
        OpeningTrialBalance = OpeningTrialBalance.ToResponse()
    };
}
