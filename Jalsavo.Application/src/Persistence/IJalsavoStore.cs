using Jalsavo.Application.Accounting;
using System.Collections.Generic;
using Jalsavo.Domain.Accounting;
using Jalsavo.Domain.Audit;
using Jalsavo.Domain.Contacts;
using Jalsavo.Domain.Identity;
using Jalsavo.Domain.Security;

namespace Jalsavo.Application.Persistence;

public interface IJalsavoStore
{
    /// <summary>Resolves whether the local user is authorised for the workspace organisation.</summary>
    Task<bool> IsOrganisationMemberAsync(
        OrganisationId organisationId,
        UserId userId,
        CancellationToken cancellationToken = default);

    /// <summary>Returns the local workspace mode and role profile for a user.</summary>
    Task<PostingAuthorityStateRecord> GetPostingAuthorityStateAsync(
        OrganisationId organisationId,
        UserId userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies the selected workspace authority profile for the device user.
    /// </summary>
    Task<PostingAuthorityStateRecord> SavePostingAuthorityStateAsync(
        OrganisationId organisationId,
        UserId userId,
        JalsavoOperatingMode operatingMode,
        JalsavoUserRole role,
        CancellationToken cancellationToken = default);

    /// <summary>Adds a standalone contact and persists its creation audit event.</summary>
    Task<Contact> AddContactAsync(Contact contact, AuditEvent auditEvent, CancellationToken cancellationToken = default);

    /// <summary>Returns a contact only when it belongs to the requested organisation.</summary>
    Task<Contact?> GetContactAsync(OrganisationId organisationId, ContactId contactId, CancellationToken cancellationToken = default);

    /// <summary>Updates a contact under an optimistic revision.</summary>
    Task<Contact> UpdateContactAsync(
        OrganisationId organisationId,
        ContactId contactId,
        int expectedRevision,
        string displayName,
        string? email,
        UserId actorUserId,
        CancellationToken cancellationToken = default);

    /// <summary>Adds a draft and persists its creation audit event.</summary>
    Task<DraftAccountingDocument> AddDraftAccountingDocumentAsync(
        DraftAccountingDocument draft,
        AuditEvent auditEvent,
        CancellationToken cancellationToken = default);

    /// <summary>Retrieves a draft of the requested organisation.</summary>
    Task<DraftAccountingDocument?> GetDraftAccountingDocumentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId draftId,
        CancellationToken cancellationToken = default);

    /// <summary>Lists drafts for one workspace.</summary>
    Task<IReadOnlyList<DraftAccountingDocument>> ListDraftAccountingDocumentsAsync(
        OrganisationId organisationId,
        CancellationToken cancellationToken = default);

    /// <summary>Updates a draft under optimistic concurrency.</summary>
    Task<DraftAccountingDocument> UpdateDraftAccountingDocumentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId draftId,
        int expectedRevision,
        ContactId? contactId,
        string reference,
        string currencyCode,
        IEnumerable<DraftAccountingDocumentLine> lines,
        DateOnly? transactionDate,
        DateOnly? dueDate,
        UserId actorUserId,
        CancellationToken cancellationToken = default);

    /// <summary>Discards an unposted draft.</summary>
    Task DiscardDraftAccountingDocumentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId draftId,
        int expectedRevision,
        UserId actorUserId,
        CancellationToken cancellationToken = default);

    /// <summary>Advances a draft through a lifecycle action under optimistic concurrency.</summary>
    Task<DraftAccountingDocument> TransitionDraftAccountingDocumentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId draftId,
        int expectedRevision,
        string lifecycleAction,
        UserId actorUserId,
        CancellationToken cancellationToken = default);

    /// <summary>Posts a draft.</summary>
    Task<PostedLedgerEntry> PostDraftAccountingDocumentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId draftId,
        int expectedRevision,
        IEnumerable<PostedLedgerEntryLine> lines,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default);

    /// <summary>Creates a linked reversing entry for a posted entry.</summary>
    Task<PostedLedgerEntry> ReverseLedgerEntryAsync(
        OrganisationId organisationId,
        PostedLedgerEntryId ledgerEntryId,
        string reference,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Records a payment against one or more posted invoices/bills.
    /// </summary>
    Task<PaymentRecord> RecordPaymentAsync(
        OrganisationId organisationId,
        DateTime paymentDateUtc,
        string bankAccountCode,
        string? reference,
        IReadOnlyList<RecordPaymentAllocationCommand> allocations,
        IEnumerable<PostedLedgerEntryLine> ledgerLines,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default);

    /// <summary>Reads the payment register.</summary>
    Task<IReadOnlyList<PaymentRecord>> ListPaymentsAsync(
        OrganisationId organisationId,
        CancellationToken cancellationToken = default);

    /// <summary>Resolves the current settlement state of a source document.</summary>
    Task<SettlementStateRecord?> GetSettlementStateAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        CancellationToken cancellationToken = default);

    /// <summary>Returns the organisation-scoped connection and opening-balance state.</summary>
    Task<CutoverStateRecord?> GetCutoverStateAsync(
        OrganisationId organisationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists the cutover state of an organisation.
    /// </summary>
    Task<CutoverStateRecord> SaveCutoverStateAsync(
        OrganisationId organisationId,
        string connectionMode,
        DateTime? cutoverDateUtc,
        bool openingBalancesAccepted,
        string openingBalanceBasis,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Posts the opening-balance journal of an organisation.
    /// </summary>
    Task<(CutoverStateRecord CutoverState, PostedLedgerEntry LedgerEntry)> PostOpeningBalancesAsync(
        OrganisationId organisationId,
        string connectionMode,
        DateTime cutoverDateUtc,
        string openingBalanceBasis,
        IEnumerable<PostedLedgerEntryLine> ledgerLines,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default);

    /// <summary>Voids a posted source document.</summary>
    Task<CorrectionRecord> VoidPostedDocumentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        int expectedRevision,
        string reference,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Posts a correcting credit note and links it to the source.
    /// </summary>
    Task<CorrectionRecord> CreateCreditNoteAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        int expectedRevision,
        decimal amount,
        IEnumerable<PostedLedgerEntryLine> ledgerLines,
        string reference,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes off an outstanding document balance.
    /// </summary>
    Task<CorrectionRecord> WriteOffDocumentBalanceAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        int expectedRevision,
        decimal amount,
        IEnumerable<PostedLedgerEntryLine> ledgerLines,
        string reference,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default);

    /// <summary>Reads the correction trail for one organisation.</summary>
    Task<IReadOnlyList<CorrectionRecord>> ListCorrectionsAsync(
        OrganisationId organisationId,
        CancellationToken cancellationToken = default);

    /// <summary>Reads posted journal output of the requested organisation.</summary>
    Task<IReadOnlyList<PostedLedgerEntry>> ListPostedLedgerEntriesAsync(OrganisationId organisationId, CancellationToken cancellationToken = default);

    /// <summary>Reads the audit trail of the requested organisation.</summary>
    Task<IReadOnlyList<AuditEvent>> ListAuditEventsAsync(OrganisationId organisationId, CancellationToken cancellationToken = default);
}
