/*
 * Declares the workspace-bound accounting contract, covering contacts and audit, draft documents
 * through posting and reversal, payments, settlement, corrections, tax, cutover and
 * posting-authority state, posted reports, invoice preview rendering and company metadata. No
 * method takes an organisation or user id; the client exposes OrganisationId and ActorUserId as
 * properties instead, unlike ILocalContactClient, whose reads name both on every call. Drafts are
 * created, edited, moved through lifecycle transitions and then posted, which yields ledger
 * entries. Payments, voids, credit notes and write-offs then act on posted documents.
 */
using Jalsavo.Application.Contacts;
using Jalsavo.Application.Composition;
using Jalsavo.Application.DocumentRendering;
using Jalsavo.Domain.Accounting;

namespace Jalsavo.Application.Accounting;

/// <summary>
/// Workspace-scoped application contract for accounting, reporting and preview capabilities.
/// </summary>
public interface IAccountingClient
{
    /// <summary>
    /// The organisation every call is scoped to, since no method here takes an organisation id.
    /// </summary>
    Guid OrganisationId { get; }
    /// <summary>
    /// The acting user for every call, likewise never passed per method.
    /// </summary>
    Guid ActorUserId { get; }

    Task<ContactRecord> CreateContactAsync(CreateContactCommand command, CancellationToken cancellationToken = default);
    Task<ContactRecord> UpdateContactAsync(UpdateContactCommand command, CancellationToken cancellationToken = default);
    Task<ContactRecord> GetContactAsync(Guid contactId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AuditEventRecord>> ListAuditEventsAsync(CancellationToken cancellationToken = default);

    Task<DraftAccountingDocumentRecord> CreateDraftAsync(CreateDraftAccountingDocumentCommand command, CancellationToken cancellationToken = default);
    Task<DraftAccountingDocumentRecord> UpdateDraftAsync(UpdateDraftAccountingDocumentCommand command, CancellationToken cancellationToken = default);
    Task<DraftAccountingDocumentRecord> GetDraftAsync(Guid draftId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DraftAccountingDocumentRecord>> ListDraftsAsync(CancellationToken cancellationToken = default);
    Task DiscardDraftAsync(DiscardDraftAccountingDocumentCommand command, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the updated draft, whereas posting is the separate PostDraftAsync, which returns a
    /// ledger entry rather than a draft.
    /// </summary>
    Task<DraftAccountingDocumentRecord> TransitionDraftAsync(TransitionDraftAccountingDocumentCommand command, CancellationToken cancellationToken = default);
    Task<PostedLedgerEntryRecord> PostDraftAsync(PostDraftAccountingDocumentCommand command, CancellationToken cancellationToken = default);
    /// <summary>
    /// The reversal comes back as its own PostedLedgerEntryRecord.
    /// </summary>
    Task<PostedLedgerEntryRecord> ReverseLedgerEntryAsync(ReverseLedgerEntryCommand command, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PostedLedgerEntryRecord>> ListLedgerEntriesAsync(CancellationToken cancellationToken = default);
    Task<PaymentRecord> RecordPaymentAsync(RecordPaymentCommand command, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PaymentRecord>> ListPaymentsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Keyed by the source draft id, not by a ledger entry id, so settlement is read per original
    /// document.
    /// </summary>
    Task<SettlementStateRecord> GetSettlementStateAsync(Guid sourceDraftId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Void, credit note and write-off each return a CorrectionRecord, and ListCorrectionsAsync
    /// reads these back as one list.
    /// </summary>
    Task<CorrectionRecord> VoidPostedDocumentAsync(VoidPostedDocumentCommand command, CancellationToken cancellationToken = default);
    Task<CorrectionRecord> CreateCreditNoteAsync(CreateCreditNoteCommand command, CancellationToken cancellationToken = default);
    Task<CorrectionRecord> WriteOffDocumentBalanceAsync(WriteOffDocumentBalanceCommand command, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CorrectionRecord>> ListCorrectionsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a draft id rather than a ledger entry id.
    /// </summary>
    Task<TaxCalculationRecord> CalculateDraftTaxAsync(Guid draftId, CancellationToken cancellationToken = default);
    Task<CutoverStateRecord> GetCutoverStateAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the cutover fields as plain arguments rather than a command. cutoverDateUtc is
    /// nullable, while connectionMode and openingBalanceBasis are free strings.
    /// </summary>
    Task<CutoverStateRecord> UpdateCutoverStateAsync(string connectionMode, DateTime? cutoverDateUtc, bool openingBalancesAccepted, string openingBalanceBasis, CancellationToken cancellationToken = default);

    Task<PostingAuthorityStateRecord> GetPostingAuthorityStateAsync(CancellationToken cancellationToken = default);
    Task<PostingAuthorityStateRecord> UpdatePostingAuthorityStateAsync(UpdatePostingAuthorityCommand command, CancellationToken cancellationToken = default);

    Task<PostedTrialBalanceReport> BuildTrialBalanceAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// accountCode is optional and defaults to null.
    /// </summary>
    Task<GeneralLedgerReport> BuildGeneralLedgerAsync(string? accountCode = null, CancellationToken cancellationToken = default);
    Task<ProfitAndLossReport> BuildProfitAndLossAsync(CancellationToken cancellationToken = default);
    Task<BalanceSheetReport> BuildBalanceSheetAsync(CancellationToken cancellationToken = default);
    Task<TaxSummaryReport> BuildTaxSummaryAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// documentType is a free string, not the DocumentType or DashboardSourceDocumentKind enums.
    /// </summary>
    Task<AgedDocumentsReport> BuildAgedDocumentsAsync(string documentType, CancellationToken cancellationToken = default);
    Task<LedgerEntryDrilldownReport> BuildLedgerEntryDrilldownAsync(Guid ledgerEntryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Renders from a ready render model and layout template rather than from a draft id.
    /// </summary>
    Task<RenderedDocument> RenderInvoicePreviewAsync(
        InvoiceRenderModel model,
        InvoiceLayoutTemplate template,
        CancellationToken cancellationToken = default);
    Task<AccountingCompanyMetadataRecord> GetCompanyMetadataAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Names the operations that posting-authority state concerns, from draft creation and numbering
/// through posting, payments and each correction kind, plus cutover updates.
/// </summary>
public enum PostingAuthorityOperation
{
    CreateDraft,
    EditDraft,
    AllocateDocumentNumber,
    PostDraft,
    ReverseLedgerEntry,
    RecordPayment,
    VoidDocument,
    CreateCreditNote,
    WriteOffBalance,
    UpdateCutoverState
}
