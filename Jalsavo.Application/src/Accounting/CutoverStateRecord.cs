/*
 * Holds an organisation's cutover settings and works out whether posting is permitted. Two
 * connection modes need accepted opening balances before posting. ToResponse copies both the
 * stored and the derived values into the API contract.
 */
using Jalsavo.Application.Common;
using Jalsavo.Application.Persistence;
using Jalsavo.Domain.Identity;

namespace Jalsavo.Application.Accounting;

public sealed record CutoverStateRecord(
    Guid OrganisationId,
    string ConnectionMode,
    DateTime? CutoverDateUtc,
    bool OpeningBalancesAccepted,
    string OpeningBalanceBasis,
    DateTime UpdatedAtUtc)
{
    /// <summary>
    /// Matching ignores case, so "migrationcutover" also counts. Any other mode, including an
    /// unrecognised one, needs no opening balances.
    /// </summary>
    public bool RequiresOpeningBalances => string.Equals(ConnectionMode, "MigrationCutover", StringComparison.OrdinalIgnoreCase)
                                           || string.Equals(ConnectionMode, "JalsavoAuthoritative", StringComparison.OrdinalIgnoreCase);

    public bool PostingAllowed => !RequiresOpeningBalances || OpeningBalancesAccepted;

    /// <summary>
    /// This is null exactly when posting is allowed, so callers can show the text as the reason
    /// posting is blocked.
    /// </summary>
    public string? PostingBlocker => PostingAllowed
        ? null
        : "Opening balances and cutover must be accepted before authoritative posting.";

    public Contracts.Accounting.CutoverStateResponse ToResponse()
    {
        return new Contracts.Accounting.CutoverStateResponse
        {
            OrganisationId = OrganisationId,
            ConnectionMode = ConnectionMode,
            CutoverDateUtc = CutoverDateUtc,
            OpeningBalancesAccepted = OpeningBalancesAccepted,
            OpeningBalanceBasis = OpeningBalanceBasis,
            RequiresOpeningBalances = RequiresOpeningBalances,
            PostingAllowed = PostingAllowed,
            PostingBlocker = PostingBlocker,
            UpdatedAtUtc = UpdatedAtUtc
        };
    }
}
