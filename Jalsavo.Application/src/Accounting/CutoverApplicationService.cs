/*
 * Manages an organisation's accounting cutover state: reading it, changing its connection mode and
 * date, and posting opening balances that make the ledger authoritative. The actor-facing methods
 * first confirm through the store that the actor belongs to the organisation, and the two mutating
 * ones then ask the posting-authority service to allow UpdateCutoverState before any input is
 * validated. Opening balances are turned into rounded ledger lines and balanced with an equity
 * line to account 390. They are posted through the store with the command's idempotency key and
 * summarised as a trial balance built from the posted entry. Other posting code calls
 * EnsurePostingAllowedAsync to refuse work while the cutover state blocks posting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.Application.Common;
using Jalsavo.Application.Persistence;
using Jalsavo.Domain.Accounting;
using Jalsavo.Domain.Identity;

namespace Jalsavo.Application.Accounting;

public sealed class CutoverApplicationService
{
    private readonly IJalsavoStore _store;
    /// <summary>
    /// Optional; when null, the Authority property builds a fresh service over the same store on
    /// every access.
    /// </summary>
    private readonly PostingAuthorityService? _authority;

    public CutoverApplicationService(IJalsavoStore store, PostingAuthorityService? authority = null)
    {
        _store = store;
        _authority = authority;
    }

    public async Task<CutoverStateRecord> GetCutoverStateAsync(
        Guid organisationIdValue,
        Guid actorUserIdValue,
        CancellationToken cancellationToken = default)
    {
        var organisationId = Jalsavo.Domain.Identity.OrganisationId.From(organisationIdValue);
        var actorUserId = Jalsavo.Domain.Identity.UserId.From(actorUserIdValue);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        return await GetCutoverStateForPostingAsync(organisationId, cancellationToken);
    }

    public async Task<CutoverStateRecord> UpdateCutoverStateAsync(
        Guid organisationIdValue,
        Guid actorUserIdValue,
        string connectionMode,
        DateTime? cutoverDateUtc,
        bool openingBalancesAccepted,
        string? openingBalanceBasis,
        CancellationToken cancellationToken = default)
    {
        var organisationId = Jalsavo.Domain.Identity.OrganisationId.From(organisationIdValue);
        var actorUserId = Jalsavo.Domain.Identity.UserId.From(actorUserIdValue);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        // Membership is checked before authority, so a non-member gets an access-denied error
        // rather than an authority error.
        await Authority.EnsureOperationAllowedAsync(organisationId, actorUserId, PostingAuthorityOperation.UpdateCutoverState, cancellationToken);

        var normalizedConnectionMode = NormalizeConnectionMode(connectionMode);
        // In MigrationCutover and JalsavoAuthoritative, acceptance is refused here whatever the
        // date; a missing date gets this message, a present date gets the next one, which points
        // to AcceptOpeningBalancesAsync. In the other three modes the flag is saved as given.
        if ((normalizedConnectionMode == "MigrationCutover" || normalizedConnectionMode == "JalsavoAuthoritative")
            && openingBalancesAccepted
            && cutoverDateUtc is null)
        {
            throw new ArgumentException("A cutover date is required before opening balances can be accepted.");
        }

        if ((normalizedConnectionMode == "MigrationCutover" || normalizedConnectionMode == "JalsavoAuthoritative") && openingBalancesAccepted)
        {
            throw new ArgumentException("Authoritative opening balances must be accepted through the opening-balance cutover flow.");
        }

        // ToUniversalTime treats a Local or Unspecified value as local time and converts it, so
        // the store always receives UTC or null.
        return await _store.SaveCutoverStateAsync(
            organisationId,
            normalizedConnectionMode,
            cutoverDateUtc?.ToUniversalTime(),
            openingBalancesAccepted,
            openingBalanceBasis,
            cancellationToken);
    }

    public async Task<OpeningBalanceCutoverResult> AcceptOpeningBalancesAsync(
        AcceptOpeningBalancesCommand command,
        CancellationToken cancellationToken = default)
    {
        var organisationId = Jalsavo.Domain.Identity.OrganisationId.From(command.OrganisationId);
        var actorUserId = Jalsavo.Domain.Identity.UserId.From(command.ActorUserId);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        await Authority.EnsureOperationAllowedAsync(organisationId, actorUserId, PostingAuthorityOperation.UpdateCutoverState, cancellationToken);

        var normalizedConnectionMode = NormalizeConnectionMode(command.ConnectionMode);
        if (normalizedConnectionMode is not ("MigrationCutover" or "JalsavoAuthoritative"))
        {
            throw new ArgumentException("Opening balances can only be accepted in MigrationCutover or JalsavoAuthoritative mode.");
        }

        if (string.IsNullOrWhiteSpace(command.OpeningBalanceBasis))
        {
            throw new ArgumentException("Opening balance basis is required.", nameof(command));
        }

        // Lines are built and validated before anything is posted, so bad input throws without
        // touching the store.
        var ledgerLines = BuildOpeningBalanceLedgerLines(command.Lines);
        var posted = await _store.PostOpeningBalancesAsync(
            organisationId,
            normalizedConnectionMode,
            command.CutoverDateUtc.ToUniversalTime(),
            command.OpeningBalanceBasis,
            ledgerLines,
            actorUserId,
            command.IdempotencyKey,
            cancellationToken);
        var cutoverState = posted.CutoverState;
        var entry = posted.LedgerEntry;
        // Regroups the posted lines by account code and name and nets them; a positive net is a
        // debit and a negative one a credit. Example: 1200 lines of +500 and −200 give net 300,
        // debit 300, credit 0.
        var rows = entry.Lines
            .GroupBy(line => new { line.AccountCode, line.AccountName })
            .Select(group =>
            {
                var net = RoundMoney(group.Sum(line => line.Amount));
                return new PostedTrialBalanceRow(
                    group.Key.AccountCode,
                    group.Key.AccountName,
                    net > 0m ? net : 0m,
                    net < 0m ? Math.Abs(net) : 0m,
                    net);
            })
            .OrderBy(row => row.AccountCode)
            .ToArray();
        // Because of the balancing line, total debit normally equals total credit, and the
        // reported difference shows any gap left after rounding.
        var totalDebit = RoundMoney(rows.Sum(row => row.Debit));
        var totalCredit = RoundMoney(rows.Sum(row => row.Credit));

        return new OpeningBalanceCutoverResult(
            cutoverState,
            PostedLedgerEntryRecord.FromDomain(entry),
            new PostedTrialBalanceReport(rows, totalDebit, totalCredit, RoundMoney(totalDebit - totalCredit)));
    }

    /// <summary>
    /// Does no membership check and no authority check; it only reads the state and throws with the
    /// state's own blocker text, or a generic message when that text is null.
    /// </summary>
    public async Task EnsurePostingAllowedAsync(OrganisationId organisationId, CancellationToken cancellationToken = default)
    {
        var state = await GetCutoverStateForPostingAsync(organisationId, cancellationToken);
        if (!state.PostingAllowed)
        {
            throw new ArgumentException(state.PostingBlocker ?? "Posting is blocked by cutover state.");
        }
    }

    private async Task<CutoverStateRecord> GetCutoverStateForPostingAsync(OrganisationId organisationId, CancellationToken cancellationToken)
    {
        var state = await _store.GetCutoverStateAsync(organisationId, cancellationToken);
        // When nothing is stored, callers get a synthesised HistoricalImportOnly record stamped
        // with the current UTC time instead of null.
        return state ?? new CutoverStateRecord(
            organisationId.Value,
            "HistoricalImportOnly",
            null,
            false,
            "No authoritative cutover configured.",
            DateTime.UtcNow);
    }

    private async Task EnsureActorCanAccessAsync(OrganisationId organisationId, UserId actorUserId, CancellationToken cancellationToken)
    {
        if (!await _store.IsOrganisationMemberAsync(organisationId, actorUserId, cancellationToken))
        {
            throw new OrganisationAccessDeniedException(organisationId.Value);
        }
    }

    private PostingAuthorityService Authority => _authority ?? new PostingAuthorityService(_store);

    /// <summary>
    /// Matching is exact and case-sensitive after trimming: " MigrationCutover " becomes
    /// "MigrationCutover", while "migrationcutover" is rejected.
    /// </summary>
    private static string NormalizeConnectionMode(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Connection mode is required.", nameof(value));
        }

        var cleaned = value.Trim();
        return cleaned switch
        {
            "None" => "None",
            "HistoricalImportOnly" => "HistoricalImportOnly",
            "SyncSidecar" => "SyncSidecar",
            "MigrationCutover" => "MigrationCutover",
            "JalsavoAuthoritative" => "JalsavoAuthoritative",
            _ => throw new ArgumentException($"Unsupported Xero connection mode '{cleaned}'."),
        };
    }

    private static IReadOnlyList<PostedLedgerEntryLine> BuildOpeningBalanceLedgerLines(IReadOnlyList<OpeningBalanceLineCommand> commandLines)
    {
        if (commandLines.Count == 0)
        {
            throw new ArgumentException("At least one opening balance line is required.", nameof(commandLines));
        }

        // Code and name are checked for every line, including lines later dropped as zero. Amounts
        // are rounded to four places first, so 0.00004 becomes 0 and is dropped.
        var ledgerLines = commandLines.Select(line => new PostedLedgerEntryLine(
                NormalizeRequired(line.AccountCode, "Opening balance account code is required."),
                NormalizeRequired(line.AccountName, "Opening balance account name is required."),
                "Opening balance",
                RoundMoney(line.Amount)))
            .Where(line => line.Amount != 0m)
            .ToList();
        if (ledgerLines.Count == 0)
        {
            throw new ArgumentException("At least one non-zero opening balance line is required.", nameof(commandLines));
        }

        // The equity line absorbs any imbalance so the entry nets to zero. Example: +1000 and −600
        // give a delta of 400, so account 390 receives −400.
        var delta = RoundMoney(ledgerLines.Sum(line => line.Amount));
        if (delta != 0m)
        {
            ledgerLines.Add(new PostedLedgerEntryLine(
                "390",
                "Retained Earnings / Opening Equity",
                "Opening balance equity balancing line",
                -delta));
        }

        return ledgerLines;
    }

    private static string NormalizeRequired(string value, string message)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(message);
        }

        return value.Trim();
    }

    /// <summary>
    /// Rounds to four decimal places, with halves going away from zero: 1.23455 becomes 1.2346 and
    /// −1.23455 becomes −1.2346.
    /// </summary>
    private static decimal RoundMoney(decimal value) => Math.Round(value, 4, MidpointRounding.AwayFromZero);
}
