/*
 * Checks that the actor is a member of the organisation and that posting authority allows the
 * requested operation, then turns void, credit-note, write-off and list requests into store calls.
 * The membership check runs first, so a non-member gets an access error before any authority
 * check. Credit notes and write-offs also load the source draft, which must be a sales invoice or
 * a purchase bill, and build signed ledger lines that offset each other. The store receives those
 * lines with the expected revision, reference and idempotency key. Voids skip the draft read and
 * the line building.
 */
using Jalsavo.Application.Common;
using Jalsavo.Application.Persistence;
using Jalsavo.Domain.Accounting;
using Jalsavo.Domain.Identity;

namespace Jalsavo.Application.Accounting;

/// <summary>
/// Applies formal correction rows to posted sales and purchase documents.
/// </summary>
public sealed class CorrectionApplicationService
{
    /// <summary>
    /// Used when the command's account code is null, empty or only whitespace.
    /// </summary>
    private const string DefaultWriteOffAccountCode = "499";

    private readonly IJalsavoStore _store;
    /// <summary>
    /// May be null; the Authority property then creates a new service over the same store on each
    /// access.
    /// </summary>
    private readonly PostingAuthorityService? _authority;

    public CorrectionApplicationService(IJalsavoStore store, PostingAuthorityService? authority = null)
    {
        _store = store;
        _authority = authority;
    }

    /// <summary>
    /// Unlike the other corrections, this method neither loads nor type-checks the source draft and
    /// builds no lines; validating the document is left to the store call.
    /// </summary>
    public async Task<CorrectionRecord> VoidPostedDocumentAsync(
        VoidPostedDocumentCommand command,
        CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(command.OrganisationId);
        var sourceDraftId = DraftAccountingDocumentId.From(command.SourceDraftId);
        var actorUserId = UserId.From(command.ActorUserId);
        // Runs before the authority check, so a caller outside the organisation never reaches the
        // posting authority lookup.
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        await Authority.EnsureOperationAllowedAsync(
            organisationId,
            actorUserId,
            PostingAuthorityOperation.VoidDocument,
            cancellationToken);

        return await _store.VoidPostedDocumentAsync(
            organisationId,
            sourceDraftId,
            command.ExpectedRevision,
            command.Reference,
            actorUserId,
            command.IdempotencyKey,
            cancellationToken);
    }

    public async Task<CorrectionRecord> CreateCreditNoteAsync(
        CreateCreditNoteCommand command,
        CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(command.OrganisationId);
        var sourceDraftId = DraftAccountingDocumentId.From(command.SourceDraftId);
        var actorUserId = UserId.From(command.ActorUserId);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        await Authority.EnsureOperationAllowedAsync(
            organisationId,
            actorUserId,
            PostingAuthorityOperation.CreateCreditNote,
            cancellationToken);

        // Throws before any lines are built if the draft is missing or is not a sales invoice or
        // purchase bill.
        var sourceDraft = await ReadCorrectableDraftAsync(organisationId, sourceDraftId, cancellationToken);
        // A zero or negative amount throws ArgumentException here, before the store is called.
        var correctionLines = BuildCreditNoteLines(sourceDraft, command.Amount);

        return await _store.CreateCreditNoteAsync(
            organisationId,
            sourceDraftId,
            command.ExpectedRevision,
            command.Amount,
            correctionLines,
            command.Reference,
            actorUserId,
            command.IdempotencyKey,
            cancellationToken);
    }

    public async Task<CorrectionRecord> WriteOffDocumentBalanceAsync(
        WriteOffDocumentBalanceCommand command,
        CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(command.OrganisationId);
        var sourceDraftId = DraftAccountingDocumentId.From(command.SourceDraftId);
        var actorUserId = UserId.From(command.ActorUserId);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        await Authority.EnsureOperationAllowedAsync(
            organisationId,
            actorUserId,
            PostingAuthorityOperation.WriteOffBalance,
            cancellationToken);

        var sourceDraft = await ReadCorrectableDraftAsync(organisationId, sourceDraftId, cancellationToken);
        // A supplied code is trimmed, so " 450 " is stored as "450".
        var accountCode = string.IsNullOrWhiteSpace(command.AccountCode)
            ? DefaultWriteOffAccountCode
            : command.AccountCode.Trim();
        var correctionLines = BuildWriteOffLines(sourceDraft, command.Amount, accountCode);

        return await _store.WriteOffDocumentBalanceAsync(
            organisationId,
            sourceDraftId,
            command.ExpectedRevision,
            command.Amount,
            correctionLines,
            command.Reference,
            actorUserId,
            command.IdempotencyKey,
            cancellationToken);
    }

    /// <summary>
    /// Only membership is checked; listing needs no posting authority operation.
    /// </summary>
    public async Task<IReadOnlyList<CorrectionRecord>> ListCorrectionsAsync(
        Guid organisationId,
        Guid actorUserId,
        CancellationToken cancellationToken = default)
    {
        var id = OrganisationId.From(organisationId);
        var user = UserId.From(actorUserId);
        await EnsureActorCanAccessAsync(id, user, cancellationToken);
        return await _store.ListCorrectionsAsync(id, cancellationToken);
    }

    private async Task<DraftAccountingDocument> ReadCorrectableDraftAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        CancellationToken cancellationToken)
    {
        // A null result from the store becomes EntityNotFoundException.
        var draft = await _store.GetDraftAccountingDocumentAsync(
            organisationId,
            sourceDraftId,
            cancellationToken) ?? throw new EntityNotFoundException("Posted accounting document");

        if (draft.DocumentType is not (AccountingDocumentType.SalesInvoice or AccountingDocumentType.PurchaseBill))
        {
            throw new ArgumentException(
                "Corrections can only be applied to posted sales invoices or purchase bills.");
        }

        return draft;
    }

    private async Task EnsureActorCanAccessAsync(
        OrganisationId organisationId,
        UserId actorUserId,
        CancellationToken cancellationToken)
    {
        if (!await _store.IsOrganisationMemberAsync(organisationId, actorUserId, cancellationToken))
        {
            throw new OrganisationAccessDeniedException(organisationId.Value);
        }
    }

    /// <summary>
    /// Without an injected service, every access builds a fresh PostingAuthorityService, so no
    /// state carries over between calls.
    /// </summary>
    private PostingAuthorityService Authority => _authority ?? new PostingAuthorityService(_store);

    private static IReadOnlyList<PostedLedgerEntryLine> BuildCreditNoteLines(
        DraftAccountingDocument draft,
        decimal amount)
    {
        EnsurePositiveAmount(amount);
        // Takes the first draft line's account, or "200" when the draft has no lines or that
        // line's code is null; for purchase bills this same code is used as the expense account.
        var revenueAccountCode = draft.Lines.FirstOrDefault()?.AccountCode ?? "200";
        // Splits the gross amount in the draft's net-to-gross ratio: with NetTotal 100, GrossTotal
        // 115 and amount 23, net rounds to 20.0000 and tax to 3.0000.
        var netAmount = ProportionalNetAmount(draft, amount);
        // Tax is the remainder, so net plus tax equals the gross amount and the lines built below
        // offset each other.
        var taxAmount = RoundMoney(amount - netAmount);

        return draft.DocumentType switch
        {
            AccountingDocumentType.SalesInvoice =>
                BuildCreditNoteSalesLines(revenueAccountCode, amount, netAmount, taxAmount),
            AccountingDocumentType.PurchaseBill =>
                BuildCreditNotePurchaseLines(revenueAccountCode, amount, netAmount, taxAmount),
            _ => throw new ArgumentOutOfRangeException(nameof(draft), "Unsupported correction document type.")
        };
    }

    private static IReadOnlyList<PostedLedgerEntryLine> BuildWriteOffLines(
        DraftAccountingDocument draft,
        decimal amount,
        string accountCode)
    {
        EnsurePositiveAmount(amount);
        // Each branch makes one pair with equal and opposite amounts. Sales: the write-off account
        // gets +amount and receivables 610 get -amount. Purchases: payables 800 get +amount and
        // the write-off account gets -amount.
        IReadOnlyList<PostedLedgerEntryLine> lines = draft.DocumentType switch
        {
            AccountingDocumentType.SalesInvoice =>
            [
                new PostedLedgerEntryLine(
                    accountCode,
                    "Write-offs",
                    "Receivable write-off",
                    amount),
                new PostedLedgerEntryLine(
                    "610",
                    "Accounts Receivable",
                    "Receivable write-off settlement",
                    -amount)
            ],
            AccountingDocumentType.PurchaseBill =>
            [
                new PostedLedgerEntryLine(
                    "800",
                    "Accounts Payable",
                    "Payable write-off settlement",
                    amount),
                new PostedLedgerEntryLine(
                    accountCode,
                    "Write-offs",
                    "Payable write-off",
                    -amount)
            ],
            _ => throw new ArgumentOutOfRangeException(nameof(draft), "Unsupported correction document type.")
        };

        return lines;
    }

    /// <summary>
    /// Revenue +net and tax +tax balance receivables at -gross; with gross 23, net 20 and tax 3 the
    /// lines are 20, 3 and -23.
    /// </summary>
    private static IReadOnlyList<PostedLedgerEntryLine> BuildCreditNoteSalesLines(
        string revenueAccountCode,
        decimal grossAmount,
        decimal netAmount,
        decimal taxAmount)
    {
        var lines = new List<PostedLedgerEntryLine>
        {
            new(
                revenueAccountCode,
                "Revenue",
                "Sales credit note",
                netAmount)
        };

        AddTaxLine(lines, taxAmount);
        lines.Add(new PostedLedgerEntryLine(
            "610",
            "Accounts Receivable",
            "Sales credit note control",
            -grossAmount));

        return lines;
    }

    /// <summary>
    /// Mirrors the sales layout with the signs reversed: payables +gross, expense -net and tax
    /// -tax.
    /// </summary>
    private static IReadOnlyList<PostedLedgerEntryLine> BuildCreditNotePurchaseLines(
        string expenseAccountCode,
        decimal grossAmount,
        decimal netAmount,
        decimal taxAmount)
    {
        var lines = new List<PostedLedgerEntryLine>
        {
            new(
                "800",
                "Accounts Payable",
                "Supplier credit note control",
                grossAmount),
            new(
                expenseAccountCode,
                "Expense",
                "Supplier credit note",
                -netAmount)
        };

        // Negated so that the tax line carries the sign opposite to the payable line, matching the
        // expense line.
        AddTaxLine(lines, -taxAmount);

        return lines;
    }

    private static void AddTaxLine(ICollection<PostedLedgerEntryLine> lines, decimal taxAmount)
    {
        // No tax line is written when the whole amount is net, for example when the draft's
        // NetTotal equals its GrossTotal.
        if (taxAmount == decimal.Zero)
        {
            return;
        }

        lines.Add(new PostedLedgerEntryLine(
            "820",
            "GST",
            "Credit note tax adjustment",
            taxAmount));
    }

    private static decimal ProportionalNetAmount(DraftAccountingDocument draft, decimal grossAmount)
    {
        // Avoids division by zero; the net share is then zero and the whole amount becomes the tax
        // line.
        if (draft.GrossTotal == decimal.Zero)
        {
            return decimal.Zero;
        }

        // The ratio is computed before multiplying and only the product is rounded.
        return RoundMoney(grossAmount * (draft.NetTotal / draft.GrossTotal));
    }

    private static void EnsurePositiveAmount(decimal amount)
    {
        if (amount <= decimal.Zero)
        {
            throw new ArgumentException("Correction amount must be greater than zero.");
        }
    }

    /// <summary>
    /// Four decimal places with midpoints away from zero, so 1.23455 becomes 1.2346 and -1.23455
    /// becomes -1.2346.
    /// </summary>
    private static decimal RoundMoney(decimal value) =>
        decimal.Round(value, 4, MidpointRounding.AwayFromZero);
}

/// <summary>
/// ExpectedRevision and IdempotencyKey are passed to the store unchanged; the service does not
/// check them.
/// </summary>
public sealed record VoidPostedDocumentCommand(
    Guid OrganisationId,
    Guid SourceDraftId,
    Guid ActorUserId,
    int ExpectedRevision,
    string Reference,
    string IdempotencyKey);

/// <summary>
/// Amount is the gross amount to credit and must be greater than zero; the net and tax split is
/// derived from the source document's totals.
/// </summary>
public sealed record CreateCreditNoteCommand(
    Guid OrganisationId,
    Guid SourceDraftId,
    Guid ActorUserId,
    int ExpectedRevision,
    decimal Amount,
    string Reference,
    string IdempotencyKey);
