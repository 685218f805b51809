/*
 * Creates, updates, reads, lists and discards draft accounting documents for an organisation on
 * behalf of an acting user. Each public method turns the raw Guids into typed ids and confirms
 * through the store that the actor belongs to the organisation. Create, update and discard then
 * also ask the posting authority to allow the operation before touching the store. Create builds
 * the domain draft here and saves it with its audit event in one store call. Update and discard
 * pass the expected revision, new values and actor straight to the store. Every result is mapped
 * to a record before it is returned.
 */
using Jalsavo.Application.Common;
using Jalsavo.Application.Persistence;
using Jalsavo.Domain.Accounting;
using Jalsavo.Domain.Audit;
using Jalsavo.Domain.Contacts;
using Jalsavo.Domain.Identity;

namespace Jalsavo.Application.Accounting;

/// <summary>
/// When no authority is supplied, the Authority property falls back to a service built over this
/// same store.
/// </summary>
public sealed class AccountingDraftApplicationService(
    IJalsavoStore store,
    PostingAuthorityService? authority = null)
{
    public async Task<DraftAccountingDocumentRecord> CreateDraftAsync(
        CreateDraftAccountingDocumentCommand command,
        CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(command.OrganisationId);
        var actorUserId = UserId.From(command.ActorUserId);
        // Membership is checked before the authority check, so a non-member gets
        // OrganisationAccessDeniedException and the authority service is never consulted.
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        await Authority.EnsureOperationAllowedAsync(
            organisationId,
            actorUserId,
            PostingAuthorityOperation.CreateDraft,
            cancellationToken);
        var documentType = ParseDocumentType(command.DocumentType);
        var contactId = command.ContactId.HasValue ? ContactId.From(command.ContactId.Value) : (ContactId?)null;
        // One timestamp is read once and used as both the draft's creation time and the audit
        // event's time, so the two always agree.
        var occurredAtUtc = DateTime.UtcNow;
        var draft = DraftAccountingDocument.Create(
            organisationId,
            documentType,
            contactId,
            command.Reference,
            command.CurrencyCode,
            MapLines(command.Lines),
            occurredAtUtc,
            command.TransactionDate,
            command.DueDate);
        // The draft and its audit event go to the store in a single call. The record is built from
        // the instance the store returns, not from the local draft.
        var saved = await store.AddDraftAccountingDocumentAsync(
            draft,
            CreateAuditEvent(draft, actorUserId, "DraftAccountingDocumentCreated", occurredAtUtc),
            cancellationToken);
        return DraftAccountingDocumentRecord.FromDomain(saved);
    }

    /// <summary>
    /// No domain object is built here: the store gets the expected revision, the raw fields, the
    /// mapped lines and the actor, and returns the updated draft.
    /// </summary>
    public async Task<DraftAccountingDocumentRecord> UpdateDraftAsync(
        UpdateDraftAccountingDocumentCommand command,
        CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(command.OrganisationId);
        var draftId = DraftAccountingDocumentId.From(command.DraftId);
        var actorUserId = UserId.From(command.ActorUserId);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        await Authority.EnsureOperationAllowedAsync(
            organisationId,
            actorUserId,
            PostingAuthorityOperation.EditDraft,
            cancellationToken);
        // The contact id is null when the command carries none.
        var contactId = command.ContactId.HasValue ? ContactId.From(command.ContactId.Value) : (ContactId?)null;
        var updated = await store.UpdateDraftAccountingDocumentAsync(
            organisationId,
            draftId,
            command.ExpectedRevision,
            contactId,
            command.Reference,
            command.CurrencyCode,
            MapLines(command.Lines),
            command.TransactionDate,
            command.DueDate,
            actorUserId,
            cancellationToken);
        return DraftAccountingDocumentRecord.FromDomain(updated);
    }

    public async Task<DraftAccountingDocumentRecord> GetDraftAsync(
        Guid organisationIdValue,
        Guid draftIdValue,
        Guid actorUserIdValue,
        CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(organisationIdValue);
        var draftId = DraftAccountingDocumentId.From(draftIdValue);
        var actorUserId = UserId.From(actorUserIdValue);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        // A missing draft becomes EntityNotFoundException, so callers never receive null.
        var draft = await store.GetDraftAccountingDocumentAsync(organisationId, draftId, cancellationToken);
        return draft is null
            ? throw new EntityNotFoundException("Draft accounting document")
            : DraftAccountingDocumentRecord.FromDomain(draft);
    }

    public async Task<IReadOnlyList<DraftAccountingDocumentRecord>> ListDraftsAsync(
        Guid organisationIdValue,
        Guid actorUserIdValue,
        CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(organisationIdValue);
        var actorUserId = UserId.From(actorUserIdValue);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        var drafts = await store.ListDraftAccountingDocumentsAsync(organisationId, cancellationToken);
        // ToArray materialises the mapped records, so the store's list is enumerated once.
        return drafts.Select(DraftAccountingDocumentRecord.FromDomain).ToArray();
    }

    public async Task DiscardDraftAsync(
        DiscardDraftAccountingDocumentCommand command,
        CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(command.OrganisationId);
        var draftId = DraftAccountingDocumentId.From(command.DraftId);
        var actorUserId = UserId.From(command.ActorUserId);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        // Discarding is gated by the same EditDraft operation as updating; there is no separate
        // discard permission.
        await Authority.EnsureOperationAllowedAsync(
            organisationId,
            actorUserId,
            PostingAuthorityOperation.EditDraft,
            cancellationToken);
        await store.DiscardDraftAccountingDocumentAsync(
            organisationId,
            draftId,
            command.ExpectedRevision,
            actorUserId,
            cancellationToken);
    }

    private async Task EnsureActorCanAccessAsync(
        OrganisationId organisationId,
        UserId actorUserId,
        CancellationToken cancellationToken)
    {
        // Only membership is checked here; any operation-specific permission comes from the
        // authority service.
        var isMember = await store.IsOrganisationMemberAsync(organisationId, actorUserId, cancellationToken);
        if (!isMember)
        {
            throw new OrganisationAccessDeniedException(organisationId.Value);
        }
    }

    /// <summary>
    /// With no injected authority, a new PostingAuthorityService is created on every access to this
    /// property.
    /// </summary>
    private PostingAuthorityService Authority => authority ?? new PostingAuthorityService(store);

    /// <summary>
    /// The parse ignores case, so "salesinvoice" yields SalesInvoice. Any name that does not parse
    /// throws ArgumentException naming the parameter.
    /// </summary>
    private static AccountingDocumentType ParseDocumentType(string value) => Enum.TryParse<AccountingDocumentType>(
        value,
        ignoreCase: true,
        out var result)
        ? result
        : throw new ArgumentException("Document type must be SalesInvoice, PurchaseBill, or ManualJournal.", nameof(value));

    /// <summary>
    /// Select is deferred, so the lines are only mapped when the consumer enumerates them. Values
    /// are copied field for field without any checks.
    /// </summary>
    private static IEnumerable<DraftAccountingDocumentLine> MapLines(
        IEnumerable<DraftAccountingDocumentLineCommand> lines) => lines.Select(line => new DraftAccountingDocumentLine(
            line.Description,
            line.AccountCode,
            line.Quantity,
            line.UnitAmount,
            line.TaxAmount));

    /// <summary>
    /// Each event gets a fresh Guid and uses the document type name as the entity type and the
    /// draft id as the entity id. The revision is taken from the document passed in, which in
    /// CreateDraftAsync is the draft before it is saved.
    /// </summary>
    private static AuditEvent CreateAuditEvent(
        DraftAccountingDocument document,
        UserId actorUserId,
        string action,
        DateTime occurredAtUtc) => new(
            Guid.NewGuid(),
            document.OrganisationId,
            actorUserId,
            action,
            document.DocumentType.ToString(),
            document.Id.Value,
            document.Revision,
            occurredAtUtc);
}
