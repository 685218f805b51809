/*
 * Posts draft accounting documents to a ledger, reverses posted entries, and builds reports from
 * an organisation's posted ledger entries held in the store. Every public method first turns raw
 * Guids into typed ids and checks that the actor is a member of the organisation; posting and
 * reversal also check posting authority. Posting runs cutover and tax checks, then turns the draft
 * into signed ledger lines, where a positive amount is a debit and a negative one a credit, and
 * hands them to the store. Each report re-reads all posted entries and sorts accounts by
 * substrings of their account names. The balance sheet calls the profit-and-loss builder to get
 * its equity figure.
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

public sealed class PostingApplicationService
{
    private readonly IJalsavoStore _store;
    private readonly TaxCalculationService _taxCalculation;
    private readonly CutoverApplicationService _cutover;
    /// <summary>
    /// Stays null when not supplied; the Authority property then builds a new service over the same
    /// store on each access.
    /// </summary>
    private readonly PostingAuthorityService? _authority;

    /// <summary>
    /// Only the store is required; each missing collaborator is built from the store when it is
    /// used.
    /// </summary>
    public PostingApplicationService(IJalsavoStore store, TaxCalculationService? taxCalculation = null, CutoverApplicationService? cutover = null, PostingAuthorityService? authority = null)
    {
        _store = store;
        // A missing tax service is stored as null here, and PostDraftAsync creates a new
        // TaxCalculationService for each call in that case.
        _taxCalculation = taxCalculation!;
        _cutover = cutover!;
        _authority = authority;
    }

    /// <summary>
    /// Steps run in order: membership, authority, draft lookup, cutover check, tax check, line
    /// building, store write. Any failing check throws before the store is written to.
    /// </summary>
    public async Task<PostedLedgerEntryRecord> PostDraftAsync(PostDraftAccountingDocumentCommand command, CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(command.OrganisationId);
        var draftId = DraftAccountingDocumentId.From(command.DraftId);
        var actorUserId = UserId.From(command.ActorUserId);
        // Membership is checked before authority, so a non-member gets an access-denied exception
        // rather than an authority failure.
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        await Authority.EnsureOperationAllowedAsync(organisationId, actorUserId, PostingAuthorityOperation.PostDraft, cancellationToken);

        var draft = await _store.GetDraftAccountingDocumentAsync(organisationId, draftId, cancellationToken);
        if (draft is null)
        {
            throw new EntityNotFoundException("Draft accounting document");
        }

        // Without an injected cutover service, a new one is built for each call with a null second
        // argument.
        var cutover = _cutover ?? new CutoverApplicationService(_store, null);
        await cutover.EnsurePostingAllowedAsync(organisationId, cancellationToken);

        (_taxCalculation ?? new TaxCalculationService(_store)).EnsurePostingTaxValid(draft);

        // Lines come from the draft as loaded above. ExpectedRevision and IdempotencyKey are
        // passed through unchanged, and the store applies them.
        var lines = BuildLedgerLines(draft);
        var posted = await _store.PostDraftAccountingDocumentAsync(
            organisationId,
            draftId,
            command.ExpectedRevision,
            lines,
            actorUserId,
            command.IdempotencyKey,
            cancellationToken);

        return PostedLedgerEntryRecord.FromDomain(posted);
    }

    /// <summary>
    /// Unlike posting, this path runs no cutover or tax check. The store builds the reversal lines
    /// from the existing entry.
    /// </summary>
    public async Task<PostedLedgerEntryRecord> ReverseLedgerEntryAsync(ReverseLedgerEntryCommand command, CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(command.OrganisationId);
        var ledgerEntryId = PostedLedgerEntryId.From(command.LedgerEntryId);
        var actorUserId = UserId.From(command.ActorUserId);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        await Authority.EnsureOperationAllowedAsync(organisationId, actorUserId, PostingAuthorityOperation.ReverseLedgerEntry, cancellationToken);

        var reversal = await _store.ReverseLedgerEntryAsync(
            organisationId,
            ledgerEntryId,
            command.Reference,
            actorUserId,
            command.IdempotencyKey,
            cancellationToken);

        return PostedLedgerEntryRecord.FromDomain(reversal);
    }

    public async Task<IReadOnlyList<PostedLedgerEntryRecord>> ListLedgerEntriesAsync(Guid organisationIdValue, Guid actorUserIdValue, CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(organisationIdValue);
        var actorUserId = UserId.From(actorUserIdValue);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);

        return (await _store.ListPostedLedgerEntriesAsync(organisationId, cancellationToken))
            .Select(PostedLedgerEntryRecord.FromDomain)
            .ToArray();
    }

    /// <summary>
    /// Lines are grouped by account code and name together, so one code used under two names gives
    /// two rows. A net positive sum goes to Debit and a net negative sum to Credit as its absolute
    /// value. For example, 610 lines of +115 and -40 give Debit 75 and Credit 0, and a net of zero
    /// gives zeros in both columns.
    /// </summary>
    public async Task<PostedTrialBalanceReport> BuildTrialBalanceAsync(Guid organisationIdValue, Guid actorUserIdValue, CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(organisationIdValue);
        var actorUserId = UserId.From(actorUserIdValue);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);

        var entries = await _store.ListPostedLedgerEntriesAsync(organisationId, cancellationToken);
        var rows = entries
            .SelectMany(entry => entry.Lines)
            .GroupBy(line => new { line.AccountCode, line.AccountName })
            .Select(group =>
            {
                var amount = RoundMoney(group.Sum(line => line.Amount));
                return new PostedTrialBalanceRow(
                    group.Key.AccountCode,
                    group.Key.AccountName,
                    amount > 0m ? amount : 0m,
                    amount < 0m ? Math.Abs(amount) : 0m,
                    amount);
            })
            .OrderBy(row => row.AccountCode)
            .ToArray();

        var totalDebits = RoundMoney(rows.Sum(row => row.Debit));
        var totalCredits = RoundMoney(rows.Sum(row => row.Credit));

        // The last figure is debits minus credits, which is 0 when the posted entries balance.
        return new PostedTrialBalanceReport(rows, totalDebits, totalCredits, RoundMoney(totalDebits - totalCredits));
    }

    /// <summary>
    /// Rows are one per ledger line, not aggregated. A null or blank accountCode keeps every line;
    /// otherwise the trimmed code is matched without regard to case. Rows are ordered by journal
    /// number, then by account code.
    /// </summary>
    public async Task<GeneralLedgerReport> BuildGeneralLedgerAsync(Guid organisationIdValue, Guid actorUserIdValue, string? accountCode = null, CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(organisationIdValue);
        var actorUserId = UserId.From(actorUserIdValue);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);

        var entries = await _store.ListPostedLedgerEntriesAsync(organisationId, cancellationToken);
        var rows = entries
            .SelectMany(entry => entry.Lines.Select(line => new GeneralLedgerReportRow(
                entry.Id.Value,
                entry.SourceDraftId?.Value,
                entry.JournalNumber,
                entry.PostedAtUtc,
                entry.SourceType,
                entry.Reference,
                line.AccountCode,
                line.AccountName,
                line.Description,
                line.Debit,
                line.Credit,
                line.Amount)))
            .Where(row => string.IsNullOrWhiteSpace(accountCode) || string.Equals(row.AccountCode, accountCode.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(row => row.JournalNumber)
            .ThenBy(row => row.AccountCode)
            .ToArray();

        return new GeneralLedgerReport(await BuildReportBasisAsync(organisationId, cancellationToken), rows, RoundMoney(rows.Sum(row => row.Debit)), RoundMoney(rows.Sum(row => row.Credit)));
    }

    /// <summary>
    /// Income rows are the accounts whose name contains "Revenue". Other profit-and-loss lines
    /// count as Expense. Income is negated so that credit balances show as positive: revenue lines
    /// of -100 and -50 give an Income row of 150.
    /// </summary>
    public async Task<ProfitAndLossReport> BuildProfitAndLossAsync(Guid organisationIdValue, Guid actorUserIdValue, CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(organisationIdValue);
        var actorUserId = UserId.From(actorUserIdValue);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);

        var entries = await _store.ListPostedLedgerEntriesAsync(organisationId, cancellationToken);
        var rows = entries
            .SelectMany(entry => entry.Lines)
            .Where(line => IsProfitAndLossLine(line))
            .GroupBy(line => new { line.AccountCode, line.AccountName })
            .Select(group =>
            {
                var amount = RoundMoney(group.Sum(line => line.Amount));
                var category = IsRevenueAccount(group.Key.AccountName) ? "Income" : "Expense";
                return new FinancialReportRow(group.Key.AccountCode, group.Key.AccountName, category, category == "Income" ? RoundMoney(-amount) : amount);
            })
            .OrderBy(row => row.Category)
            .ThenBy(row => row.AccountCode)
            .ToArray();

        var income = RoundMoney(rows.Where(row => row.Category == "Income").Sum(row => row.Amount));
        var expenses = RoundMoney(rows.Where(row => row.Category == "Expense").Sum(row => row.Amount));

        return new ProfitAndLossReport(await BuildReportBasisAsync(organisationId, cancellationToken), rows, income, expenses, RoundMoney(income - expenses));
    }

    /// <summary>
    /// Only lines not classed as profit and loss are used. The sign of each account's net sum picks
    /// its category: zero or positive is Asset, negative is Liability, shown negated as a positive
    /// number. For example, a sales invoice of gross 115, net 100 and tax 15 gives asset 610 = 115,
    /// liability 820 = 15, equity 100, and a final difference of 115 - 15 - 100 = 0.
    /// </summary>
    public async Task<BalanceSheetReport> BuildBalanceSheetAsync(Guid organisationIdValue, Guid actorUserIdValue, CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(organisationIdValue);
        var actorUserId = UserId.From(actorUserIdValue);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);

        var entries = await _store.ListPostedLedgerEntriesAsync(organisationId, cancellationToken);
        var rows = entries
            .SelectMany(entry => entry.Lines)
            .Where(line => !IsProfitAndLossLine(line))
            .GroupBy(line => new { line.AccountCode, line.AccountName })
            .Select(group =>
            {
                var amount = RoundMoney(group.Sum(line => line.Amount));
                var category = amount >= 0m ? "Asset" : "Liability";
                return new FinancialReportRow(group.Key.AccountCode, group.Key.AccountName, category, category == "Asset" ? amount : RoundMoney(-amount));
            })
            .OrderBy(row => row.Category)
            .ThenBy(row => row.AccountCode)
            .ToArray();

        var assets = RoundMoney(rows.Where(row => row.Category == "Asset").Sum(row => row.Amount));
        var liabilities = RoundMoney(rows.Where(row => row.Category == "Liability").Sum(row => row.Amount));
        // This re-runs the membership check and reads the entries a second time to get net profit,
        // which is used as equity.
        var profitAndLoss = await BuildProfitAndLossAsync(organisationIdValue, actorUserIdValue, cancellationToken);
        var equity = RoundMoney(profitAndLoss.NetProfit);

        return new BalanceSheetReport(await BuildReportBasisAsync(organisationId, cancellationToken), rows, assets, liabilities, equity, RoundMoney(assets - liabilities - equity));
    }

    /// <summary>
    /// Only lines with account code exactly "820" are counted, which is the code AddTaxLine posts
    /// tax to. Credits count as collected and debits as paid: sales tax of -15 and purchase tax of
    /// +6 give collected 15, paid 6, net 9.
    /// </summary>
    public async Task<TaxSummaryReport> BuildTaxSummaryAsync(Guid organisationIdValue, Guid actorUserIdValue, CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(organisationIdValue);
        var actorUserId = UserId.From(actorUserIdValue);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);

        var entries = await _store.ListPostedLedgerEntriesAsync(organisationId, cancellationToken);
        var taxLines = entries.SelectMany(entry => entry.Lines).Where(line => line.AccountCode == "820").ToArray();
        var gstCollected = RoundMoney(taxLines.Where(line => line.Amount < 0m).Sum(line => -line.Amount));
        var gstPaid = RoundMoney(taxLines.Where(line => line.Amount > 0m).Sum(line => line.Amount));

        return new TaxSummaryReport(
            await BuildReportBasisAsync(organisationId, cancellationToken),
            gstCollected,
            gstPaid,
            RoundMoney(gstCollected - gstPaid),
            taxLines.GroupBy(line => new { line.AccountCode, line.AccountName })
                .Select(group => new FinancialReportRow(group.Key.AccountCode, group.Key.AccountName, "GST", RoundMoney(group.Sum(line => line.Amount))))
                .ToArray());
    }

    /// <summary>
    /// Drafts are filtered by document type. Any draft whose status is one of the six listed names
    /// is excluded.
    /// </summary>
    public async Task<AgedDocumentsReport> BuildAgedDocumentsAsync(Guid organisationIdValue, Guid actorUserIdValue, AccountingDocumentType documentType, CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(organisationIdValue);
        var actorUserId = UserId.From(actorUserIdValue);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);

        var now = DateTime.UtcNow;
        var drafts = await _store.ListDraftAccountingDocumentsAsync(organisationId, cancellationToken);
        var rows = new List<AgedDocumentRow>();
        foreach (var draft in drafts.Where(item => item.DocumentType == documentType && item.Status is not ("Draft" or "Submitted" or "Authorised" or "Archived" or "Voided" or "Reversed")))
        {
            // When the store has no settlement state, the document is treated as unpaid, with the
            // whole gross total due.
            var state = await _store.GetSettlementStateAsync(organisationId, draft.Id, cancellationToken) ?? new SettlementStateRecord(
                draft.Id.Value,
                draft.DocumentType.ToString(),
                draft.GrossTotal,
                0m,
                0m,
                0m,
                draft.GrossTotal,
                "Unpaid",
                draft.UpdatedAtUtc);

            // Fully settled or overpaid documents are left out of the report and its total.
            if (state.DueAmount <= 0m)
            {
                continue;
            }

            // Age is counted in whole UTC calendar days since the last update, with a floor of 0.
            // An update at 23:00 seen at 01:00 the next day counts as 1 day.
            rows.Add(new AgedDocumentRow(
                draft.Id.Value,
                draft.DocumentType.ToString(),
                draft.DocumentNumber,
                draft.Reference,
                draft.Status,
                draft.GrossTotal,
                state.PaidAmount,
                state.CreditedAmount,
                state.WrittenOffAmount,
                state.DueAmount,
                Math.Max(0, (int)(now.Date - draft.UpdatedAtUtc.Date).TotalDays)));
        }

        return new AgedDocumentsReport(
            await BuildReportBasisAsync(organisationId, cancellationToken),
            documentType == AccountingDocumentType.SalesInvoice ? "AgedReceivables" : "AgedPayables",
            rows.OrderByDescending(row => row.AgeDays).ThenBy(row => row.Reference).ToArray(),
            RoundMoney(rows.Sum(row => row.DueAmount)));
    }

    /// <summary>
    /// The entry is found by scanning the full list in memory. A missing id throws
    /// EntityNotFoundException.
    /// </summary>
    public async Task<LedgerEntryDrilldownReport> BuildLedgerEntryDrilldownAsync(Guid organisationIdValue, Guid ledgerEntryIdValue, Guid actorUserIdValue, CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(organisationIdValue);
        var ledgerEntryId = PostedLedgerEntryId.From(ledgerEntryIdValue);
        var actorUserId = UserId.From(actorUserIdValue);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);

        var entries = await _store.ListPostedLedgerEntriesAsync(organisationId, cancellationToken);
        var entry = entries.FirstOrDefault(item => item.Id == ledgerEntryId)
            ?? throw new EntityNotFoundException("Posted ledger entry");

        // The source draft is looked up only for entries that carry a SourceDraftId. If that draft
        // is not found, the reported source status is null.
        var sourceState = entry.SourceDraftId is null
            ? null
            : await _store.GetDraftAccountingDocumentAsync(organisationId, entry.SourceDraftId.Value, cancellationToken);

        return new LedgerEntryDrilldownReport(
            await BuildReportBasisAsync(organisationId, cancellationToken),
            PostedLedgerEntryRecord.FromDomain(entry),
            "PostedLedgerEntry",
            entry.SourceDraftId?.Value,
            entry.SourceDraftId is null ? "Correction/reversal ledger entry" : "Local posted document",
            sourceState?.Status);
    }

    /// <summary>
    /// Membership in the organisation is the only access rule applied by the report methods.
    /// </summary>
    private async Task EnsureActorCanAccessAsync(OrganisationId organisationId, UserId actorUserId, CancellationToken cancellationToken)
    {
        var actor = await _store.IsOrganisationMemberAsync(organisationId, actorUserId, cancellationToken);
        if (!actor)
        {
            throw new OrganisationAccessDeniedException(organisationId.Value);
        }
    }

    private PostingAuthorityService Authority => _authority ?? new PostingAuthorityService(_store);

    /// <summary>
    /// Only the three listed document types can be posted. Any other type throws
    /// ArgumentOutOfRangeException before the store is called.
    /// </summary>
    private static IReadOnlyList<PostedLedgerEntryLine> BuildLedgerLines(DraftAccountingDocument draft)
    {
        return draft.DocumentType switch
        {
            AccountingDocumentType.SalesInvoice => BuildSalesInvoiceLines(draft),
            AccountingDocumentType.PurchaseBill => BuildPurchaseBillLines(draft),
            AccountingDocumentType.ManualJournal => BuildManualJournalLines(draft),
            _ => throw new ArgumentOutOfRangeException(nameof(draft), "Unsupported draft document type.")
        };
    }

    /// <summary>
    /// Receivable 610 is debited with the gross total, each line's net amount is credited to
    /// revenue, and tax is credited to GST. The entry balances when the gross total equals the net
    /// amounts plus the tax.
    /// </summary>
    private static IReadOnlyList<PostedLedgerEntryLine> BuildSalesInvoiceLines(DraftAccountingDocument draft)
    {
        var lines = new List<PostedLedgerEntryLine>
        {
            new("610", "Accounts Receivable", "Sales invoice control", draft.GrossTotal)
        };

        // Every revenue line gets the name "Revenue", whatever its account code. The reports rely
        // on that name to class these lines as income.
        lines.AddRange(draft.Lines.Select(line => new PostedLedgerEntryLine(line.AccountCode, "Revenue", line.Description, -line.NetAmount)));
        AddTaxLine(lines, -draft.TaxTotal);

        return lines;
    }

    private static IReadOnlyList<PostedLedgerEntryLine> BuildPurchaseBillLines(DraftAccountingDocument draft)
    {
        // The name "Expense" puts these lines on the expense side of the profit-and-loss report.
        // Payable 800 is credited with the gross total, mirroring the sales invoice.
        var lines = draft.Lines.Select(line => new PostedLedgerEntryLine(line.AccountCode, "Expense", line.Description, line.NetAmount)).ToList();
        AddTaxLine(lines, draft.TaxTotal);
        lines.Add(new PostedLedgerEntryLine("800", "Accounts Payable", "Purchase bill control", -draft.GrossTotal));

        return lines;
    }

    /// <summary>
    /// Lines use GrossAmount with their signs unchanged. The name "Manual Journal" matches none of
    /// the profit-and-loss substrings, so these lines always appear on the balance sheet.
    /// </summary>
    private static IReadOnlyList<PostedLedgerEntryLine> BuildManualJournalLines(DraftAccountingDocument draft)
    {
        return draft.Lines
            .Select(line => new PostedLedgerEntryLine(line.AccountCode, "Manual Journal", line.Description, line.GrossAmount))
            .ToArray();
    }

    /// <summary>
    /// A zero tax amount adds no GST line, so a tax-free document has no 820 line.
    /// </summary>
    private static void AddTaxLine(ICollection<PostedLedgerEntryLine> lines, decimal taxAmount)
    {
        if (taxAmount == 0m)
        {
            return;
        }

        lines.Add(new PostedLedgerEntryLine("820", "GST", "Tax control", taxAmount));
    }

    /// <summary>
    /// Rounds to 4 decimal places with ties away from zero: 1.23455 becomes 1.2346 and -1.23455
    /// becomes -1.2346.
    /// </summary>
    private static decimal RoundMoney(decimal value)
        => Math.Round(value, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A warning is set only when a cutover state exists and blocks posting. A missing cutover
    /// state gives no warning.
    /// </summary>
    private async Task<LedgerReportBasis> BuildReportBasisAsync(OrganisationId organisationId, CancellationToken cancellationToken)
    {
        var cutover = await _store.GetCutoverStateAsync(organisationId, cancellationToken);
        return new LedgerReportBasis(
            "Local posted ledger",
            LocalPostedLedger: true,
            ImportedSourceProjectionIncluded: false,
            LocalOverlaysExcluded: true,
            CutoverWarning: cutover is { PostingAllowed: false } ? cutover.PostingBlocker : null);
    }

    /// <summary>
    /// Matching is a case-insensitive substring test on the account name. Names such as "Accounts
    /// Receivable", "Accounts Payable" and "GST" match none of the terms, so those lines stay on
    /// the balance sheet.
    /// </summary>
    private static bool IsProfitAndLossLine(PostedLedgerEntryLine line)
        => IsRevenueAccount(line.AccountName)
            || line.AccountName.Contains("Expense", StringComparison.OrdinalIgnoreCase)
            || line.AccountName.Contains("Write-offs", StringComparison.OrdinalIgnoreCase);

    private static bool IsRevenueAccount(string accountName)
        => accountName.Contains("Revenue", StringComparison.OrdinalIgnoreCase);
}
