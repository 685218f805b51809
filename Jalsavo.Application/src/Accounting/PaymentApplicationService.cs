/*
 * Records a payment against one or more posted sales invoices or purchase bills, and reads back
 * payments and per-document settlement state. Each public method first confirms the actor belongs
 * to the organisation. Recording then checks posting authority and validates the allocations and
 * their documents. It builds a two-line ledger entry for the rounded total and hands everything,
 * including the idempotency key, to the store in one call. Settlement reads fall back to a state
 * derived from the document itself when the store has none.
 */
using Jalsavo.Application.Common;
using Jalsavo.Application.Persistence;
using Jalsavo.Domain.Identity;
using Jalsavo.Domain.Accounting;

namespace Jalsavo.Application.Accounting;

public sealed class PaymentApplicationService
{
    /// <summary>
    /// Used when the command gives no bank account code or only whitespace.
    /// </summary>
    private const string DefaultBankAccountCode = "090";
    private readonly IJalsavoStore _store;
    /// <summary>
    /// Optional; when null, the Authority property supplies an instance built over the same store.
    /// </summary>
    private readonly PostingAuthorityService? _authority;

    public PaymentApplicationService(IJalsavoStore store, PostingAuthorityService? authority = null)
    {
        _store = store;
        _authority = authority;
    }

    /// <summary>
    /// Membership is checked before posting authority, and both run before any allocation is
    /// inspected. A caller outside the organisation is therefore refused without learning whether
    /// its allocations were valid.
    /// </summary>
    public async Task<PaymentRecord> RecordPaymentAsync(RecordPaymentCommand command, CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(command.OrganisationId);
        var actorUserId = UserId.From(command.ActorUserId);

        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        await Authority.EnsureOperationAllowedAsync(organisationId, actorUserId, PostingAuthorityOperation.RecordPayment, cancellationToken);

        if (command.Allocations.Count == 0)
        {
            throw new ArgumentException("At least one payment allocation is required.", nameof(command));
        }

        if (command.Allocations.Any(allocation => allocation.Amount <= 0m))
        {
            throw new ArgumentException("Payment allocation amounts must be greater than zero.", nameof(command));
        }

        // Two rows naming the same SourceDraftId are rejected rather than merged.
        if (command.Allocations.GroupBy(allocation => allocation.SourceDraftId).Any(group => group.Count() > 1))
        {
            throw new ArgumentException("A payment can include only one allocation row per posted document.", nameof(command));
        }

        // Documents are loaded one at a time in allocation order. The first missing one throws
        // EntityNotFoundException before any later lookup runs.
        var drafts = new List<DraftAccountingDocument>();
        foreach (var allocation in command.Allocations)
        {
            var draftId = DraftAccountingDocumentId.From(allocation.SourceDraftId);
            var draft = await _store.GetDraftAccountingDocumentAsync(organisationId, draftId, cancellationToken)
                ?? throw new EntityNotFoundException("Posted accounting document");
            drafts.Add(draft);
        }

        // Indexing the first element is safe because an empty allocation list was rejected above.
        // Its type becomes the type every other document must match.
        var documentType = drafts[0].DocumentType;
        if (documentType is not (AccountingDocumentType.SalesInvoice or AccountingDocumentType.PurchaseBill))
        {
            throw new ArgumentException("Payments can only be allocated to posted sales invoices or purchase bills.");
        }

        if (drafts.Any(draft => draft.DocumentType != documentType))
        {
            throw new ArgumentException("A single payment cannot mix sales invoice and purchase bill allocations.");
        }

        // Only these three status strings qualify, so a document already marked Paid, or in any
        // other status, blocks the whole payment.
        if (drafts.Any(draft => draft.Status is not ("Posted" or "Sent" or "PartPaid")))
        {
            throw new ArgumentException("Payments can only be allocated to unpaid or part-paid posted documents.");
        }

        // A supplied date is converted with ToUniversalTime, which treats an Unspecified kind as
        // local time. Only a missing date falls back to the current UTC time.
        var paymentDateUtc = command.PaymentDateUtc?.ToUniversalTime() ?? DateTime.UtcNow;
        var bankAccountCode = NormalizeBankAccountCode(command.BankAccountCode);
        // Only the total is rounded; the allocations go to the store with their amounts unchanged.
        // For example, 10.00005 plus 5 sums to 15.00005, which rounds away from zero to 15.0001.
        var totalAmount = RoundMoney(command.Allocations.Sum(allocation => allocation.Amount));
        var ledgerLines = BuildPaymentLedgerLines(documentType, bankAccountCode, totalAmount);

        return await _store.RecordPaymentAsync(
            organisationId,
            paymentDateUtc,
            bankAccountCode,
            command.Reference,
            command.Allocations,
            ledgerLines,
            actorUserId,
            command.IdempotencyKey,
            cancellationToken);
    }

    public async Task<IReadOnlyList<PaymentRecord>> ListPaymentsAsync(
        Guid organisationIdValue,
        Guid actorUserIdValue,
        CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(organisationIdValue);
        var actorUserId = UserId.From(actorUserIdValue);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        return await _store.ListPaymentsAsync(organisationId, cancellationToken);
    }

    public async Task<SettlementStateRecord> GetSettlementStateAsync(
        Guid organisationIdValue,
        Guid sourceDraftIdValue,
        Guid actorUserIdValue,
        CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(organisationIdValue);
        var sourceDraftId = DraftAccountingDocumentId.From(sourceDraftIdValue);
        var actorUserId = UserId.From(actorUserIdValue);

        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);

        // A stored settlement state takes precedence. The document is read only when the store
        // returns null.
        var settlement = await _store.GetSettlementStateAsync(organisationId, sourceDraftId, cancellationToken);
        if (settlement is not null)
        {
            return settlement;
        }

        var draft = await _store.GetDraftAccountingDocumentAsync(organisationId, sourceDraftId, cancellationToken)
            ?? throw new EntityNotFoundException("Posted accounting document");

        // The fallback uses the gross total, then three zero amounts, then the gross total again.
        // The status is "Paid" only when the document's own status is exactly "Paid" and is
        // "Unpaid" in every other case.
        return new SettlementStateRecord(
            draft.Id.Value,
            draft.DocumentType.ToString(),
            draft.GrossTotal,
            0m,
            0m,
            0m,
            draft.GrossTotal,
            draft.Status == "Paid" ? "Paid" : "Unpaid",
            draft.UpdatedAtUtc);
    }

    private async Task EnsureActorCanAccessAsync(OrganisationId organisationId, UserId actorUserId, CancellationToken cancellationToken)
    {
        if (!await _store.IsOrganisationMemberAsync(organisationId, actorUserId, cancellationToken))
        {
            throw new OrganisationAccessDeniedException(organisationId.Value);
        }
    }

    /// <summary>
    /// Without an injected service, each read of this property creates a new
    /// PostingAuthorityService.
    /// </summary>
    private PostingAuthorityService Authority => _authority ?? new PostingAuthorityService(_store);

    private static IReadOnlyList<PostedLedgerEntryLine> BuildPaymentLedgerLines(
        AccountingDocumentType documentType,
        string bankAccountCode,
        decimal totalAmount)
    {
        // Each branch yields two lines of equal size and opposite sign, so the entry sums to zero.
        // The bank line is positive for a sales receipt and negative for a supplier payment.
        return documentType switch
        {
            AccountingDocumentType.SalesInvoice => new[]
            {
                new PostedLedgerEntryLine(bankAccountCode, "Bank Account", "Customer receipt", totalAmount),
                new PostedLedgerEntryLine("610", "Accounts Receivable", "Receivable settlement", -totalAmount)
            },
            AccountingDocumentType.PurchaseBill => new[]
            {
                new PostedLedgerEntryLine("800", "Accounts Payable", "Payable settlement", totalAmount),
                new PostedLedgerEntryLine(bankAccountCode, "Bank Account", "Supplier payment", -totalAmount)
            },
            _ => throw new ArgumentOutOfRangeException(nameof(documentType), "Unsupported payment document type.")
        };
    }

    private static string NormalizeBankAccountCode(string? value)
    {
        // For example, "  091 " becomes "091" and null becomes the default code.
        return string.IsNullOrWhiteSpace(value)
            ? DefaultBankAccountCode
            : value.Trim();
    }

    private static decimal RoundMoney(decimal value) => decimal.Round(value, 4, MidpointRounding.AwayFromZero);
}
