/*
 * Keeps an accounting workspace in memory: organisations, memberships, contacts, draft documents,
 * posted ledger entries, payments, corrections, per-document settlement state, cutover state and
 * audit events. Each public method takes one shared lock, so its reads and writes happen as one
 * step relative to other calls. Mutating calls check that the organisation owns the item and that
 * the caller's expected revision matches, change the domain object, then append audit events.
 * Posting, reversal, opening balances, payments and corrections accept an idempotency key per
 * organisation, and a repeated key returns the stored result. Payments and corrections share the
 * settlement record, where due equals gross minus paid, credited and written off.
 */
#pragma warning disable CA1002 // In-memory state exposes typed DTO collections at application-test boundaries and composition only.

using Jalsavo.Application.Accounting;
using Jalsavo.Application.Common;
using Jalsavo.Domain.Accounting;
using Jalsavo.Domain.Audit;
using Jalsavo.Domain.Contacts;
using Jalsavo.Domain.Identity;
using Jalsavo.Domain.Organisations;
using Jalsavo.Domain.Security;

namespace Jalsavo.Application.Persistence;

/// <summary>
/// Lookups by id also compare the item's organisation with the one passed in. An item that belongs
/// to another organisation is reported exactly like a missing one, either as null or as
/// EntityNotFoundException.
/// </summary>
public sealed class InMemoryJalsavoStore : IJalsavoStore
{
    /// <summary>
    /// Guards every collection below. Each public method locks it for its whole body. The private
    /// helpers take no lock and rely on being called from inside one.
    /// </summary>
    private readonly object _syncRoot = new();
    private readonly Dictionary<OrganisationId, Organisation> _organisations = [];
    private readonly HashSet<OrganisationMembership> _memberships = [];
    private readonly Dictionary<ContactId, Contact> _contacts = [];
    private readonly Dictionary<DraftAccountingDocumentId, DraftAccountingDocument> _draftAccountingDocuments = [];
    private readonly Dictionary<PostedLedgerEntryId, PostedLedgerEntry> _postedLedgerEntries = [];
    private readonly Dictionary<Guid, PaymentRecord> _payments = [];
    private readonly Dictionary<Guid, CorrectionRecord> _corrections = [];
    /// <summary>
    /// Maps an organisation-scoped idempotency key to the ledger entry it produced. Posting,
    /// reversal and opening-balance calls all read and write this one table, so a key matches
    /// whichever of those calls stored it first.
    /// </summary>
    private readonly Dictionary<(OrganisationId OrganisationId, string IdempotencyKey), PostedLedgerEntryId> _postingIdempotencyKeys = [];
    private readonly Dictionary<(OrganisationId OrganisationId, string IdempotencyKey), Guid> _paymentIdempotencyKeys = [];
    private readonly Dictionary<(OrganisationId OrganisationId, string IdempotencyKey), Guid> _correctionIdempotencyKeys = [];
    /// <summary>
    /// Holds the next journal number per organisation. An organisation with no entry starts at 1;
    /// see AllocateJournalNumber.
    /// </summary>
    private readonly Dictionary<OrganisationId, int> _nextJournalNumbers = [];
    /// <summary>
    /// Holds the next document number per organisation and sequence name. Each document type keeps
    /// its own counter.
    /// </summary>
    private readonly Dictionary<(OrganisationId OrganisationId, string SequenceName), int> _nextDocumentNumbers = [];
    /// <summary>
    /// Settlement progress per document, keyed by draft id. A document with no entry here is
    /// treated as wholly unpaid; ReadOrCreateSettlement builds that view without storing it.
    /// </summary>
    private readonly Dictionary<DraftAccountingDocumentId, SettlementStateRecord> _settlementStates = [];
    private readonly Dictionary<OrganisationId, CutoverStateRecord> _cutoverStates = [];
    private readonly Dictionary<OrganisationId, JalsavoOperatingMode> _operatingModes = [];
    /// <summary>
    /// Events are appended in call order. ListAuditEventsAsync sorts them by timestamp when it
    /// reads them.
    /// </summary>
    private readonly List<AuditEvent> _auditEvents = [];

    /// <summary>
    /// Seeds exactly one organisation and one membership. Nothing in this class adds organisations
    /// later, so every organisation check passes only for this one.
    /// </summary>
    public InMemoryJalsavoStore(Organisation organisation, OrganisationMembership membership)
    {
        _organisations.Add(organisation.Id, organisation);
        _memberships.Add(membership);
    }

    public Task<bool> IsOrganisationMemberAsync(
        OrganisationId organisationId,
        UserId userId,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            // Returns true only if the organisation exists and the user has an Active membership
            // in it. Memberships with any other status count as non-membership.
            return Task.FromResult(_organisations.ContainsKey(organisationId) &&
                _memberships.Any(membership =>
                    membership.OrganisationId == organisationId &&
                    membership.UserId == userId &&
                    membership.Status == OrganisationMembershipStatus.Active));
        }
    }

    public Task<PostingAuthorityStateRecord> GetPostingAuthorityStateAsync(
        OrganisationId organisationId,
        UserId userId,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            // Unlike the save method, this checks only for an active membership and not for the
            // organisation itself.
            var membership = FindMembership(organisationId, userId)
                ?? throw new OrganisationAccessDeniedException(organisationId.Value);
            // An organisation with no saved mode reports CustomerSupervisedPosting. The returned
            // timestamp is the time of the read, not of any save.
            var mode = _operatingModes.GetValueOrDefault(organisationId, JalsavoOperatingMode.CustomerSupervisedPosting);
            return Task.FromResult(PostingAuthorityStateRecord.Create(
                organisationId, userId, mode, membership.Role, DateTime.UtcNow));
        }
    }

    public Task<PostingAuthorityStateRecord> SavePostingAuthorityStateAsync(
        OrganisationId organisationId,
        UserId userId,
        JalsavoOperatingMode operatingMode,
        JalsavoUserRole role,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            // Both the organisation and an existing active membership are required. The save can
            // change the role of an existing member but cannot create a new member.
            if (!_organisations.ContainsKey(organisationId) || FindMembership(organisationId, userId) is null)
            {
                throw new OrganisationAccessDeniedException(organisationId.Value);
            }

            // The operating mode is stored per organisation, so saving it for one user changes the
            // mode every member of that organisation sees.
            _operatingModes[organisationId] = operatingMode;
            // Replaces the user's membership with one carrying the new role, with status forced to
            // Active.
            UpsertMembership(new OrganisationMembership(organisationId, userId, role, OrganisationMembershipStatus.Active));
            return Task.FromResult(PostingAuthorityStateRecord.Create(
                organisationId, userId, operatingMode, role, DateTime.UtcNow));
        }
    }

    /// <summary>
    /// Seeds a draft created through non-store composition paths. Synchronous by design: seeding is a
    /// deliberately non-async boundary between store-owned draft workflows and bounded test outbound
    /// adapter composition.
    /// </summary>
    public void SeedDraftAccountingDocument(DraftAccountingDocument draft)
    {
        lock (_syncRoot)
        {
            // Uses the indexer, so a draft with an existing id is overwritten rather than
            // rejected. No audit event is recorded.
            _draftAccountingDocuments[draft.Id] = draft;
        }
    }

    public Task<Contact> AddContactAsync(
        Contact contact,
        AuditEvent auditEvent,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            // Dictionary.Add throws on a duplicate contact id before the audit event is appended,
            // so a rejected add leaves no audit trace. The caller-supplied audit event is stored
            // as given.
            _contacts.Add(contact.Id, contact);
            _auditEvents.Add(auditEvent);
            return Task.FromResult(contact);
        }
    }

    public Task<Contact?> GetContactAsync(
        OrganisationId organisationId,
        ContactId contactId,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            // A contact id that exists under another organisation yields null, the same result as
            // an unknown id.
            return Task.FromResult(_contacts.TryGetValue(contactId, out var contact) && contact.OrganisationId == organisationId
                ? contact
                : null);
        }
    }

    public Task<Contact> UpdateContactAsync(
        OrganisationId organisationId,
        ContactId contactId,
        int expectedRevision,
        string displayName,
        string? email,
        UserId actorUserId,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            if (!_contacts.TryGetValue(contactId, out var contact) || contact.OrganisationId != organisationId)
            {
                throw new EntityNotFoundException("Contact");
            }

            // Optimistic concurrency: the caller must pass the revision it last read. For example,
            // expected 3 against a stored 4 throws and leaves the contact unchanged.
            if (contact.Revision != expectedRevision)
            {
                throw new ConcurrencyConflictException(expectedRevision, contact.Revision);
            }

            contact.Update(displayName, email, DateTime.UtcNow);
            // Built after Update so that the event carries the revision and timestamp the contact
            // has after the change.
            _auditEvents.Add(new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                "ContactUpdated",
                nameof(Contact),
                contact.Id.Value,
                contact.Revision,
                contact.UpdatedAtUtc));
            return Task.FromResult(contact);
        }
    }

    public Task<DraftAccountingDocument> AddDraftAccountingDocumentAsync(
        DraftAccountingDocument draft,
        AuditEvent auditEvent,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            _draftAccountingDocuments.Add(draft.Id, draft);
            _auditEvents.Add(auditEvent);
            return Task.FromResult(draft);
        }
    }

    public Task<DraftAccountingDocument?> GetDraftAccountingDocumentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId draftId,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            return Task.FromResult(_draftAccountingDocuments.TryGetValue(draftId, out var draft) && draft.OrganisationId == organisationId
                ? draft
                : null);
        }
    }

    public Task<IReadOnlyList<DraftAccountingDocument>> ListDraftAccountingDocumentsAsync(
        OrganisationId organisationId,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            // Filters to the organisation and orders by most recently updated first. The spread
            // into a new list returns a snapshot, so later additions or removals do not change it.
            return Task.FromResult<IReadOnlyList<DraftAccountingDocument>>(
                [.. _draftAccountingDocuments.Values
                    .Where(draft => draft.OrganisationId == organisationId)
                    .OrderByDescending(draft => draft.UpdatedAtUtc)]);
        }
    }

    public Task<DraftAccountingDocument> UpdateDraftAccountingDocumentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId draftId,
        int expectedRevision,
        ContactId? contactId,
        string? reference,
        string currencyCode,
        IEnumerable<DraftAccountingDocumentLine> lines,
        DateOnly? transactionDate,
        DateOnly? dueDate,
        UserId actorUserId,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            if (!_draftAccountingDocuments.TryGetValue(draftId, out var draft) || draft.OrganisationId != organisationId)
            {
                throw new EntityNotFoundException("Draft accounting document");
            }

            if (draft.Revision != expectedRevision)
            {
                throw new ConcurrencyConflictException(expectedRevision, draft.Revision);
            }

            // Ownership and revision checks run first, so a rejected update neither touches the
            // draft nor adds an audit event.
            draft.Update(contactId, reference, currencyCode, lines, DateTime.UtcNow, transactionDate, dueDate);
            _auditEvents.Add(new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                "DraftAccountingDocumentUpdated",
                draft.DocumentType.ToString(),
                draft.Id.Value,
                draft.Revision,
                draft.UpdatedAtUtc));
            return Task.FromResult(draft);
        }
    }

    public Task DiscardDraftAccountingDocumentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId draftId,
        int expectedRevision,
        UserId actorUserId,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            if (!_draftAccountingDocuments.TryGetValue(draftId, out var draft) || draft.OrganisationId != organisationId)
            {
                throw new EntityNotFoundException("Draft accounting document");
            }

            if (draft.Revision != expectedRevision)
            {
                throw new ConcurrencyConflictException(expectedRevision, draft.Revision);
            }

            // Status is compared as the exact string "Draft". Submitted, authorised or posted
            // documents are refused after the revision check passes.
            if (draft.Status != "Draft")
            {
                throw new ArgumentException("Only draft accounting documents can be discarded.");
            }

            // The draft is removed from the store entirely. The audit event keeps its id, type and
            // last revision as the only remaining record of it.
            _draftAccountingDocuments.Remove(draftId);
            _auditEvents.Add(new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                "DraftAccountingDocumentDiscarded",
                draft.DocumentType.ToString(),
                draft.Id.Value,
                draft.Revision,
                DateTime.UtcNow));
            return Task.CompletedTask;
        }
    }

    public Task<DraftAccountingDocument> TransitionDraftAccountingDocumentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId draftId,
        int expectedRevision,
        string lifecycleAction,
        UserId actorUserId,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            if (!_draftAccountingDocuments.TryGetValue(draftId, out var draft) || draft.OrganisationId != organisationId)
            {
                throw new EntityNotFoundException("Draft accounting document");
            }

            if (draft.Revision != expectedRevision)
            {
                throw new ConcurrencyConflictException(expectedRevision, draft.Revision);
            }

            var now = DateTime.UtcNow;
            // Maps caller wording to one of four action names; see NormalizeLifecycleAction. The
            // normalised name also forms the first audit event name, for example
            // "DraftAccountingDocumentAuthorise".
            var normalizedAction = NormalizeLifecycleAction(lifecycleAction);
            switch (normalizedAction)
            {
                case "Submit":
                    draft.Submit(now);
                    break;
                case "Authorise":
                    // Authorisation is the only transition that consumes a document number. It
                    // takes the next number from the sequence for this document type and hands it
                    // to the draft.
                    draft.Authorise(AllocateDocumentNumber(organisationId, draft.DocumentType), now);
                    break;
                case "MarkSent":
                    draft.MarkSent(now);
                    break;
                case "Archive":
                    draft.Archive(now);
                    break;
                default:
                    throw new ArgumentException("Lifecycle action must be Submit, Authorise, MarkSent, or Archive.", nameof(lifecycleAction));
            }

            // Each transition records two events with the same timestamp: one named after the
            // specific action and one generic lifecycle event. Both carry the draft's revision
            // after the transition.
            _auditEvents.Add(new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                "DraftAccountingDocument" + normalizedAction,
                draft.DocumentType.ToString(),
                draft.Id.Value,
                draft.Revision,
                now));
            _auditEvents.Add(new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                "DocumentLifecycleTransitioned",
                draft.DocumentType.ToString(),
                draft.Id.Value,
                draft.Revision,
                now));
            return Task.FromResult(draft);
        }
    }

    public Task<PostedLedgerEntry> PostDraftAccountingDocumentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId draftId,
        int expectedRevision,
        IEnumerable<PostedLedgerEntryLine> lines,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            // The replay check runs before the draft lookup and revision check. A repeated key
            // therefore returns the original entry even if the draft has since changed or been
            // removed.
            var normalizedIdempotencyKey = NormalizeIdempotencyKey(idempotencyKey);
            if (normalizedIdempotencyKey is not null &&
                _postingIdempotencyKeys.TryGetValue((organisationId, normalizedIdempotencyKey), out var existingLedgerEntryId) &&
                _postedLedgerEntries.TryGetValue(existingLedgerEntryId, out var existingPostedLedgerEntry))
            {
                return Task.FromResult(existingPostedLedgerEntry);
            }

            if (!_draftAccountingDocuments.TryGetValue(draftId, out var draft) || draft.OrganisationId != organisationId)
            {
                throw new EntityNotFoundException("Draft accounting document");
            }

            if (draft.Revision != expectedRevision)
            {
                throw new ConcurrencyConflictException(expectedRevision, draft.Revision);
            }

            var postedAtUtc = DateTime.UtcNow;
            // A draft authorised earlier keeps its number. Otherwise a new number is taken here,
            // for example the first sales invoice posted directly gets INV-000001.
            var documentNumber = draft.DocumentNumber ?? AllocateDocumentNumber(organisationId, draft.DocumentType);
            var postedLedgerEntry = PostedLedgerEntry.Create(
                organisationId,
                draft.Id,
                AllocateJournalNumber(organisationId),
                postedAtUtc,
                draft.DocumentType.ToString(),
                draft.Reference,
                lines);
            // The draft is marked posted before the ledger entry is stored, so a status that
            // refuses posting leaves no entry behind; both change together under the lock.
            draft.MarkPosted(postedAtUtc, documentNumber);
            _postedLedgerEntries.Add(postedLedgerEntry.Id, postedLedgerEntry);
            if (normalizedIdempotencyKey is not null)
            {
                // Recorded only after the entry is stored. A failed post leaves the key free for a
                // retry.
                _postingIdempotencyKeys[(organisationId, normalizedIdempotencyKey)] = postedLedgerEntry.Id;
            }

            _auditEvents.Add(new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                "DraftAccountingDocumentPosted",
                draft.DocumentType.ToString(),
                draft.Id.Value,
                draft.Revision,
                postedAtUtc));
            return Task.FromResult(postedLedgerEntry);
        }
    }

    public Task<PostedLedgerEntry> ReverseLedgerEntryAsync(
        OrganisationId organisationId,
        PostedLedgerEntryId ledgerEntryId,
        string? reference,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            var normalizedIdempotencyKey = NormalizeIdempotencyKey(idempotencyKey);
            // A replayed key returns the stored entry without checking that it is a reversal of
            // ledgerEntryId.
            if (normalizedIdempotencyKey is not null &&
                _postingIdempotencyKeys.TryGetValue((organisationId, normalizedIdempotencyKey), out var existingLedgerEntryId) &&
                _postedLedgerEntries.TryGetValue(existingLedgerEntryId, out var existingReversalLedgerEntry))
            {
                return Task.FromResult(existingReversalLedgerEntry);
            }

            if (!_postedLedgerEntries.TryGetValue(ledgerEntryId, out var originalLedgerEntry) ||
                originalLedgerEntry.OrganisationId != organisationId)
            {
                throw new EntityNotFoundException("Posted ledger entry");
            }

            // Entries that are themselves reversals are refused, so reversal goes one level deep.
            if (originalLedgerEntry.ReversesLedgerEntryId is not null)
            {
                throw new InvalidOperationException("Reversal ledger entries cannot be reversed.");
            }

            // Scans every stored entry for one that already reverses this one. An entry can be
            // reversed, or voided through VoidPostedDocumentAsync, only once.
            if (_postedLedgerEntries.Values.Any(entry =>
                    entry.OrganisationId == organisationId &&
                    entry.ReversesLedgerEntryId == ledgerEntryId))
            {
                throw new InvalidOperationException("Posted ledger entry has already been reversed.");
            }

            var reversedAtUtc = DateTime.UtcNow;
            var reversalLedgerEntry = PostedLedgerEntry.CreateReversal(
                originalLedgerEntry,
                AllocateJournalNumber(organisationId),
                reversedAtUtc,
                reference);
            _postedLedgerEntries.Add(reversalLedgerEntry.Id, reversalLedgerEntry);
            if (normalizedIdempotencyKey is not null)
            {
                _postingIdempotencyKeys[(organisationId, normalizedIdempotencyKey)] = reversalLedgerEntry.Id;
            }

            // The audit event's entity id is the original entry's id. The reversal's journal
            // number sits in the revision position.
            _auditEvents.Add(new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                "PostedLedgerEntryReversed",
                reversalLedgerEntry.SourceType,
                originalLedgerEntry.Id.Value,
                reversalLedgerEntry.JournalNumber,
                reversedAtUtc));
            return Task.FromResult(reversalLedgerEntry);
        }
    }

    public Task<PaymentRecord> RecordPaymentAsync(
        OrganisationId organisationId,
        DateTime paymentDateUtc,
        string bankAccountCode,
        string? reference,
        IReadOnlyList<RecordPaymentAllocationCommand> allocations,
        IEnumerable<PostedLedgerEntryLine> ledgerLines,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            var normalizedIdempotencyKey = NormalizeIdempotencyKey(idempotencyKey);
            // Payment keys live in their own table, separate from the posting keys, so the same
            // key text used for a posting does not replay a payment.
            if (normalizedIdempotencyKey is not null &&
                _paymentIdempotencyKeys.TryGetValue((organisationId, normalizedIdempotencyKey), out var existingPaymentId) &&
                _payments.TryGetValue(existingPaymentId, out var existingPayment))
            {
                return Task.FromResult(existingPayment);
            }

            var nowUtc = DateTime.UtcNow;
            // ToArray forces every allocation to be looked up and revision-checked before anything
            // is written. One unknown document or stale revision rejects the whole payment with
            // the store unchanged.
            var allocationsWithDocuments = allocations.Select(allocation =>
            {
                var sourceDraftId = DraftAccountingDocumentId.From(allocation.SourceDraftId);
                if (!_draftAccountingDocuments.TryGetValue(sourceDraftId, out var sourceDraft) ||
                    sourceDraft.OrganisationId != organisationId)
                {
                    throw new EntityNotFoundException("Posted accounting document");
                }

                if (sourceDraft.Revision != allocation.ExpectedRevision)
                {
                    throw new ConcurrencyConflictException(allocation.ExpectedRevision, sourceDraft.Revision);
                }

                return (allocation, sourceDraftId, sourceDraft);
            }).ToArray();
            // Allocations to the same document are summed before the limit check. For example,
            // gross 100, paid 30 and credited 10 leave 60 available, so allocations of 40 and 25
            // (65) are refused even though each fits alone.
            foreach (var group in allocationsWithDocuments.GroupBy(item => item.sourceDraftId))
            {
                var sourceDraft = group.First().sourceDraft;
                var existingState = _settlementStates.TryGetValue(group.Key, out var state)
                    ? state
                    : null;
                var priorPaid = existingState?.PaidAmount ?? decimal.Zero;
                var credited = existingState?.CreditedAmount ?? decimal.Zero;
                var writtenOff = existingState?.WrittenOffAmount ?? decimal.Zero;
                var groupTotal = RoundMoney(group.Sum(item => item.allocation.Amount));
                var availableAmount = RoundMoney(sourceDraft.GrossTotal - priorPaid - credited - writtenOff);
                if (groupTotal > availableAmount)
                {
                    throw new ArgumentException("Overpayments and prepayments are planned but not yet supported; allocation amount cannot exceed the document amount due.");
                }
            }

            // At least one allocation is required, because the first allocation's document decides
            // the audit type and the ledger source. A sales invoice gives CustomerReceipt and any
            // other type gives SupplierPayment.
            var paymentTypeName = allocationsWithDocuments[0].sourceDraft.DocumentType.ToString();
            var ledgerSourceType = allocationsWithDocuments[0].sourceDraft.DocumentType == AccountingDocumentType.SalesInvoice
                ? "CustomerReceipt"
                : "SupplierPayment";
            // The single ledger entry for the payment links to the first allocation's document,
            // even when the payment covers several documents.
            var ledgerEntry = PostedLedgerEntry.Create(
                organisationId,
                DraftAccountingDocumentId.From(allocations[0].SourceDraftId),
                AllocateJournalNumber(organisationId),
                paymentDateUtc,
                ledgerSourceType,
                reference,
                ledgerLines);
            _postedLedgerEntries.Add(ledgerEntry.Id, ledgerEntry);
            var paymentId = Guid.NewGuid();
            var paymentAllocations = new List<PaymentAllocationRecord>();
            var settlementStates = new List<SettlementStateRecord>();
            // Re-reads the same prior state as the validation loop. Nothing between the two loops
            // changes the settlement states, so the amounts here match the ones checked.
            foreach (var group in allocationsWithDocuments.GroupBy(item => item.sourceDraftId))
            {
                var sourceDraft = group.First().sourceDraft;
                var priorState = _settlementStates.TryGetValue(group.Key, out var state)
                    ? state
                    : null;
                var priorPaid = priorState?.PaidAmount ?? decimal.Zero;
                var credited = priorState?.CreditedAmount ?? decimal.Zero;
                var writtenOff = priorState?.WrittenOffAmount ?? decimal.Zero;
                var groupTotal = RoundMoney(group.Sum(item => item.allocation.Amount));
                var newPaidAmount = RoundMoney(priorPaid + groupTotal);
                var dueAmount = RoundMoney(sourceDraft.GrossTotal - newPaidAmount - credited - writtenOff);
                // For example, gross 100 with 40 now paid leaves 60 due, so the status is
                // PartPaid; a later 60 makes due 0, so the status is Paid. Due reaching zero
                // reports Paid even when part of the balance was credited or written off.
                var status = dueAmount == decimal.Zero ? "Paid" : newPaidAmount == decimal.Zero ? "Unpaid" : "PartPaid";
                sourceDraft.ApplySettlement(newPaidAmount, nowUtc);
                var settlement = new SettlementStateRecord(
                    sourceDraft.Id.Value,
                    sourceDraft.DocumentType.ToString(),
                    sourceDraft.GrossTotal,
                    newPaidAmount,
                    credited,
                    writtenOff,
                    dueAmount,
                    status,
                    nowUtc);
                _settlementStates[group.Key] = settlement;
                settlementStates.Add(settlement);
                // One allocation record per input allocation. Two allocations to the same document
                // stay separate lines even though they were summed for the settlement.
                foreach (var item in group)
                {
                    paymentAllocations.Add(new PaymentAllocationRecord(
                        Guid.NewGuid(), paymentId, item.sourceDraft.Id.Value, item.allocation.Amount, nowUtc));
                }
            }

            // The payment amount is the rounded sum of all allocations across every document. The
            // reference is trimmed, and blank becomes null.
            var payment = new PaymentRecord(
                paymentId,
                organisationId.Value,
                ledgerEntry.Id.Value,
                ledgerSourceType,
                paymentDateUtc,
                bankAccountCode,
                string.IsNullOrWhiteSpace(reference) ? null : reference.Trim(),
                RoundMoney(allocations.Sum(allocation => allocation.Amount)),
                nowUtc,
                paymentAllocations,
                settlementStates);
            _payments[paymentId] = payment;
            if (normalizedIdempotencyKey is not null)
            {
                _paymentIdempotencyKeys[(organisationId, normalizedIdempotencyKey)] = paymentId;
            }

            _auditEvents.Add(new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                "PaymentRecorded",
                paymentTypeName,
                paymentId,
                1,
                nowUtc));
            return Task.FromResult(payment);
        }
    }

    public Task<IReadOnlyList<PaymentRecord>> ListPaymentsAsync(
        OrganisationId organisationId,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            // Returns a snapshot ordered by creation time, oldest first.
            return Task.FromResult<IReadOnlyList<PaymentRecord>>([.. _payments.Values
                .Where(payment => payment.OrganisationId == organisationId.Value)
                .OrderBy(payment => payment.CreatedAtUtc)]);
        }
    }

    public Task<SettlementStateRecord?> GetSettlementStateAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            // Matches on the document id, and only returns state for a document owned by the
            // given organisation.
            return Task.FromResult(_settlementStates.TryGetValue(sourceDraftId, out var state) && state.SourceDraftId == sourceDraftId.Value &&
                _draftAccountingDocuments.TryGetValue(sourceDraftId, out var draft) && draft.OrganisationId == organisationId
                ? state
                : null);
        }
    }

    public Task<CutoverStateRecord?> GetCutoverStateAsync(
        OrganisationId organisationId,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            // Returns null until a cutover state has been saved or opening balances have been
            // posted.
            return Task.FromResult(_cutoverStates.GetValueOrDefault(organisationId));
        }
    }

    public Task<CutoverStateRecord> SaveCutoverStateAsync(
        OrganisationId organisationId,
        string connectionMode,
        DateTime? cutoverDateUtc,
        bool openingBalancesAccepted,
        string? openingBalanceBasis,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            // Replaces any earlier record wholesale. OpeningBalancesAccepted takes whatever value
            // the caller passes, and a blank basis becomes null.
            var state = new CutoverStateRecord(
                organisationId.Value,
                connectionMode,
                cutoverDateUtc,
                openingBalancesAccepted,
                string.IsNullOrWhiteSpace(openingBalanceBasis) ? null : openingBalanceBasis.Trim(),
                DateTime.UtcNow);
            _cutoverStates[organisationId] = state;
            return Task.FromResult(state);
        }
    }

    public Task<(CutoverStateRecord CutoverState, PostedLedgerEntry LedgerEntry)> PostOpeningBalancesAsync(
        OrganisationId organisationId,
        string connectionMode,
        DateTime cutoverDateUtc,
        string openingBalanceBasis,
        IEnumerable<PostedLedgerEntryLine> ledgerLines,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            var normalizedIdempotencyKey = NormalizeIdempotencyKey(idempotencyKey);
            // On replay, the organisation's current cutover state is returned alongside the stored
            // ledger entry.
            if (normalizedIdempotencyKey is not null &&
                _postingIdempotencyKeys.TryGetValue((organisationId, normalizedIdempotencyKey), out var existingLedgerEntryId) &&
                _postedLedgerEntries.TryGetValue(existingLedgerEntryId, out var existingLedgerEntry))
            {
                return Task.FromResult((_cutoverStates[organisationId], existingLedgerEntry));
            }

            // Once accepted, opening balances cannot be posted again without a new key. The only
            // way past this check is a cutover state saved with the flag false.
            if (_cutoverStates.TryGetValue(organisationId, out var existingCutoverState) &&
                existingCutoverState.OpeningBalancesAccepted)
            {
                throw new InvalidOperationException("Opening balances have already been accepted for this organisation.");
            }

            var nowUtc = DateTime.UtcNow;
            var cutoverState = new CutoverStateRecord(
                organisationId.Value,
                connectionMode,
                cutoverDateUtc,
                OpeningBalancesAccepted: true,
                string.IsNullOrWhiteSpace(openingBalanceBasis) ? null : openingBalanceBasis.Trim(),
                nowUtc);
            // The entry is dated at the cutover date, not at the current time. The trimmed basis
            // is used as its reference.
            var ledgerEntry = PostedLedgerEntry.CreateSystemEntry(
                organisationId,
                AllocateJournalNumber(organisationId),
                cutoverDateUtc,
                "OpeningBalance",
                cutoverState.OpeningBalanceBasis,
                ledgerLines);
            // The ledger entry, the accepted cutover state and the key are written together, after
            // every check has passed.
            _postedLedgerEntries.Add(ledgerEntry.Id, ledgerEntry);
            _cutoverStates[organisationId] = cutoverState;
            if (normalizedIdempotencyKey is not null)
            {
                _postingIdempotencyKeys[(organisationId, normalizedIdempotencyKey)] = ledgerEntry.Id;
            }

            _auditEvents.Add(new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                "OpeningBalancesAccepted",
                "Cutover",
                ledgerEntry.Id.Value,
                ledgerEntry.JournalNumber,
                nowUtc));
            return Task.FromResult((cutoverState, ledgerEntry));
        }
    }

    public Task<CorrectionRecord> VoidPostedDocumentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        int expectedRevision,
        string? reference,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            var normalizedIdempotencyKey = NormalizeIdempotencyKey(idempotencyKey);
            // Correction keys are checked in their own table, so a key already used for a credit
            // note replays that credit note here as well.
            if (TryReadIdempotentCorrection(organisationId, normalizedIdempotencyKey, out var existingCorrection))
            {
                return Task.FromResult(existingCorrection);
            }

            var draft = ReadCorrectableDraft(organisationId, sourceDraftId, expectedRevision);
            var settlement = ReadOrCreateSettlement(draft);
            // A void needs a document with no payments, credits or write-offs. The settlement view
            // built by ReadOrCreateSettlement has all three at zero when nothing was stored.
            if (settlement.PaidAmount != decimal.Zero || settlement.CreditedAmount != decimal.Zero || settlement.WrittenOffAmount != decimal.Zero)
            {
                throw new InvalidOperationException("Paid or adjusted documents cannot be voided; use credit notes or adjustments instead.");
            }

            // Matching on the document-type source type picks the document's own posting entry. It
            // skips payment entries (CustomerReceipt or SupplierPayment), credit note and
            // write-off entries, and any reversals.
            PostedLedgerEntry originalLedgerEntry = _postedLedgerEntries.Values.FirstOrDefault(entry =>
                    entry.OrganisationId == organisationId &&
                    entry.SourceDraftId == sourceDraftId &&
                    entry.ReversesLedgerEntryId is null &&
                    entry.SourceType == draft.DocumentType.ToString())
                ?? throw new EntityNotFoundException("Posted ledger entry");
            // Catches both an earlier void and a reversal made through ReverseLedgerEntryAsync,
            // since both store an entry that reverses the original.
            if (_postedLedgerEntries.Values.Any(entry => entry.ReversesLedgerEntryId == originalLedgerEntry.Id))
            {
                throw new InvalidOperationException("Posted document has already been reversed or voided.");
            }

            var correctedAtUtc = DateTime.UtcNow;
            var reversalLedgerEntry = PostedLedgerEntry.CreateReversal(
                originalLedgerEntry,
                AllocateJournalNumber(organisationId),
                correctedAtUtc,
                reference);
            _postedLedgerEntries.Add(reversalLedgerEntry.Id, reversalLedgerEntry);
            draft.MarkVoided(correctedAtUtc);
            // Paid, credited and written-off stay at zero. Only due is cleared, and the status
            // becomes Voided.
            var updatedSettlement = settlement with
            {
                DueAmount = decimal.Zero,
                SettlementStatus = "Voided",
                UpdatedAtUtc = correctedAtUtc
            };
            _settlementStates[sourceDraftId] = updatedSettlement;
            // A void is recorded as a correction for the document's full gross total.
            var correction = CreateCorrectionRecord(
                organisationId,
                sourceDraftId,
                reversalLedgerEntry.Id,
                "Void",
                draft.GrossTotal,
                reference,
                correctedAtUtc,
                updatedSettlement,
                normalizedIdempotencyKey);
            AddCorrectionAudit(organisationId, actorUserId, correction, correctedAtUtc);
            return Task.FromResult(correction);
        }
    }

    public Task<CorrectionRecord> CreateCreditNoteAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        int expectedRevision,
        decimal amount,
        IEnumerable<PostedLedgerEntryLine> ledgerLines,
        string? reference,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            // Shares ApplyAdjustment with write-offs. The type string selects which settlement
            // amount grows and which final status applies.
            return Task.FromResult(ApplyAdjustment(
                organisationId,
                sourceDraftId,
                expectedRevision,
                amount,
                ledgerLines,
                reference,
                actorUserId,
                idempotencyKey,
                "CreditNote"));
        }
    }

    public Task<CorrectionRecord> WriteOffDocumentBalanceAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        int expectedRevision,
        decimal amount,
        IEnumerable<PostedLedgerEntryLine> ledgerLines,
        string? reference,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            // Same path as credit notes, but the amount is added to WrittenOffAmount and a zero
            // balance ends as WrittenOff.
            return Task.FromResult(ApplyAdjustment(
                organisationId,
                sourceDraftId,
                expectedRevision,
                amount,
                ledgerLines,
                reference,
                actorUserId,
                idempotencyKey,
                "WriteOff"));
        }
    }

    public Task<IReadOnlyList<CorrectionRecord>> ListCorrectionsAsync(
        OrganisationId organisationId,
        CancellationToken cancellationToken = default)
    {
        // This is the only method that checks the cancellation token, and it does so before taking
        // the lock.
        cancellationToken.ThrowIfCancellationRequested();
        lock (_syncRoot)
        {
            // Corrections with equal timestamps are ordered by id, so repeated reads return the
            // same order.
            return Task.FromResult<IReadOnlyList<CorrectionRecord>>([.. _corrections.Values
                .Where(correction => correction.OrganisationId == organisationId.Value)
                .OrderBy(correction => correction.CreatedAtUtc)
                .ThenBy(correction => correction.CorrectionId)]);
        }
    }

    public Task<IReadOnlyList<PostedLedgerEntry>> ListPostedLedgerEntriesAsync(
        OrganisationId organisationId,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            // Journal numbers rise by one per organisation, so ordering by them returns entries in
            // the order they were allocated.
            return Task.FromResult<IReadOnlyList<PostedLedgerEntry>>(
                [.. _postedLedgerEntries.Values
                    .Where(entry => entry.OrganisationId == organisationId)
                    .OrderBy(entry => entry.JournalNumber)]);
        }
    }

    public Task<IReadOnlyList<AuditEvent>> ListAuditEventsAsync(
        OrganisationId organisationId,
        CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            // OrderBy is a stable sort, so events with the same timestamp, such as the two
            // recorded for one transition, keep the order they were added in.
            return Task.FromResult<IReadOnlyList<AuditEvent>>(
                [.. _auditEvents
                    .Where(auditEvent => auditEvent.OrganisationId == organisationId)
                    .OrderBy(auditEvent => auditEvent.OccurredAtUtc)]);
        }
    }

    /// <summary>
    /// Returns the current counter and stores the next one. For example, the first call for an
    /// organisation returns 1 and leaves 2. The caller must hold the lock.
    /// </summary>
    private int AllocateJournalNumber(OrganisationId organisationId)
    {
        var nextNumber = _nextJournalNumbers.GetValueOrDefault(organisationId, 1);
        _nextJournalNumbers[organisationId] = nextNumber + 1;
        return nextNumber;
    }

    /// <summary>
    /// Works like AllocateJournalNumber, but each organisation and document type has its own
    /// counter. For example, invoices and bills each start at 1.
    /// </summary>
    private string AllocateDocumentNumber(OrganisationId organisationId, AccountingDocumentType documentType)
    {
        var sequenceName = GetDocumentSequenceName(documentType);
        var sequenceKey = (organisationId, sequenceName);
        var nextNumber = _nextDocumentNumbers.GetValueOrDefault(sequenceKey, 1);
        _nextDocumentNumbers[sequenceKey] = nextNumber + 1;

        return FormatDocumentNumber(documentType, nextNumber);
    }

    /// <summary>
    /// Each named case returns the same text as the enum name, so every document type, listed or
    /// not, gets a sequence named after itself.
    /// </summary>
    private static string GetDocumentSequenceName(AccountingDocumentType documentType) => documentType switch
    {
        AccountingDocumentType.SalesInvoice => "SalesInvoice",
        AccountingDocumentType.PurchaseBill => "PurchaseBill",
        AccountingDocumentType.ManualJournal => "ManualJournal",
        _ => documentType.ToString()
    };

    /// <summary>
    /// Pads to at least six digits: 7 becomes INV-000007, while 1234567 prints in full as
    /// INV-1234567. Other types use their upper-cased enum name as the prefix.
    /// </summary>
    private static string FormatDocumentNumber(AccountingDocumentType documentType, int number) => documentType switch
    {
        AccountingDocumentType.SalesInvoice => $"INV-{number:000000}",
        AccountingDocumentType.PurchaseBill => $"BILL-{number:000000}",
        AccountingDocumentType.ManualJournal => $"MJ-{number:000000}",
        _ => $"{documentType.ToString().ToUpperInvariant()}-{number:000000}"
    };

    /// <summary>
    /// Examples: " approve " gives Authorise, "mark-sent" gives MarkSent, and "submit" gives Submit
    /// by upper-casing the first letter. Other words such as "post" become "Post", which the
    /// caller's switch rejects.
    /// </summary>
    private static string NormalizeLifecycleAction(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Lifecycle action is required.", nameof(value));
        }

        var normalized = value.Trim();
        return normalized.Equals("approve", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("approved", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("authorised", StringComparison.OrdinalIgnoreCase)
            ? "Authorise"
            : normalized.Equals("mark-sent", StringComparison.OrdinalIgnoreCase)
                ? "MarkSent"
            : normalized[..1].ToUpperInvariant() + normalized[1..];
    }

    /// <summary>
    /// Null, empty or whitespace means no idempotency. Other keys are trimmed, so " k1 " and "k1"
    /// match, while differences in letter case still count.
    /// </summary>
    private static string? NormalizeIdempotencyKey(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Shared guard for voids and adjustments. It checks ownership, then revision, then status,
    /// each with its own exception.
    /// </summary>
    private DraftAccountingDocument ReadCorrectableDraft(
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        int expectedRevision)
    {
        if (!_draftAccountingDocuments.TryGetValue(sourceDraftId, out var draft) || draft.OrganisationId != organisationId)
        {
            throw new EntityNotFoundException("Posted accounting document");
        }

        if (draft.Revision != expectedRevision)
        {
            throw new ConcurrencyConflictException(expectedRevision, draft.Revision);
        }

        // Drafts, submitted or authorised documents, and already voided ones are outside this
        // list, so they cannot be corrected.
        if (draft.Status is not ("Posted" or "Sent" or "Paid" or "PartPaid" or "Credited" or "PartSettled" or "WrittenOff"))
        {
            throw new InvalidOperationException("Corrections can only be applied to posted accounting documents.");
        }

        return draft;
    }

    /// <summary>
    /// The synthetic state is returned but not stored: nothing paid or adjusted, due equal to
    /// gross, and the status Unpaid. It is only saved once a correction writes its updated copy.
    /// </summary>
    private SettlementStateRecord ReadOrCreateSettlement(DraftAccountingDocument draft) =>
        _settlementStates.TryGetValue(draft.Id, out var state)
            ? state
            : new SettlementStateRecord(
                draft.Id.Value,
                draft.DocumentType.ToString(),
                draft.GrossTotal,
                decimal.Zero,
                decimal.Zero,
                decimal.Zero,
                draft.GrossTotal,
                "Unpaid",
                draft.UpdatedAtUtc);

    /// <summary>
    /// Runs inside the lock taken by the public caller. The correction type doubles as the ledger
    /// entry's source type, which keeps these entries out of the void lookup.
    /// </summary>
    private CorrectionRecord ApplyAdjustment(
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        int expectedRevision,
        decimal amount,
        IEnumerable<PostedLedgerEntryLine> ledgerLines,
        string? reference,
        UserId actorUserId,
        string? idempotencyKey,
        string correctionType)
    {
        var normalizedIdempotencyKey = NormalizeIdempotencyKey(idempotencyKey);
        if (TryReadIdempotentCorrection(organisationId, normalizedIdempotencyKey, out var existing))
        {
            return existing;
        }

        var draft = ReadCorrectableDraft(organisationId, sourceDraftId, expectedRevision);
        var settlement = ReadOrCreateSettlement(draft);
        var currentDue = RoundMoney(draft.GrossTotal - settlement.PaidAmount - settlement.CreditedAmount - settlement.WrittenOffAmount);
        // For example, gross 100 with 30 paid leaves 70 due. Amounts of 0 or above 70 are refused,
        // and 70 exactly is allowed. The amount is compared as given, without rounding.
        if (amount <= decimal.Zero || amount > currentDue)
        {
            throw new ArgumentException("Correction amount must be greater than zero and cannot exceed the document amount due.");
        }

        var now = DateTime.UtcNow;
        var ledgerEntry = PostedLedgerEntry.Create(
            organisationId, sourceDraftId, AllocateJournalNumber(organisationId), now, correctionType, reference, ledgerLines);
        _postedLedgerEntries.Add(ledgerEntry.Id, ledgerEntry);

        // Only the field that matches the correction type grows; the other keeps its prior value.
        var credited = correctionType == "CreditNote"
            ? RoundMoney(settlement.CreditedAmount + amount)
            : settlement.CreditedAmount;
        var writtenOff = correctionType == "WriteOff"
            ? RoundMoney(settlement.WrittenOffAmount + amount)
            : settlement.WrittenOffAmount;
        var dueAmount = RoundMoney(draft.GrossTotal - settlement.PaidAmount - credited - writtenOff);
        // Continuing the example, a credit of 20 leaves 50 due, and the status is PartPaid because
        // 30 was paid. With nothing paid it would be PartSettled. Crediting the full 70 gives
        // Credited.
        var status = dueAmount == decimal.Zero
            ? correctionType == "CreditNote" ? "Credited" : "WrittenOff"
            : settlement.PaidAmount > decimal.Zero ? "PartPaid" : "PartSettled";
        draft.ApplyAdjustedSettlement(settlement.PaidAmount, credited, writtenOff, now);
        var updated = settlement with
        {
            CreditedAmount = credited,
            WrittenOffAmount = writtenOff,
            DueAmount = dueAmount,
            SettlementStatus = status,
            UpdatedAtUtc = now
        };
        _settlementStates[sourceDraftId] = updated;
        var correction = CreateCorrectionRecord(
            organisationId, sourceDraftId, ledgerEntry.Id, correctionType, amount, reference,
            now, updated, normalizedIdempotencyKey);
        AddCorrectionAudit(organisationId, actorUserId, correction, now);
        return correction;
    }

    private bool TryReadIdempotentCorrection(
        OrganisationId organisationId,
        string? idempotencyKey,
        out CorrectionRecord correction)
    {
        // A replay needs both the key mapping and the stored correction. A key whose correction is
        // absent is treated as new.
        if (idempotencyKey is not null &&
            _correctionIdempotencyKeys.TryGetValue((organisationId, idempotencyKey), out var correctionId) &&
            _corrections.TryGetValue(correctionId, out correction!))
        {
            return true;
        }

        // Callers must test the return value before using the out value, which is null on a miss.
        correction = null!;
        return false;
    }

    private CorrectionRecord CreateCorrectionRecord(
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        PostedLedgerEntryId ledgerEntryId,
        string correctionType,
        decimal amount,
        string? reference,
        DateTime createdAtUtc,
        SettlementStateRecord settlement,
        string? idempotencyKey)
    {
        var correction = new CorrectionRecord(
            Guid.NewGuid(),
            organisationId.Value,
            sourceDraftId.Value,
            ledgerEntryId.Value,
            correctionType,
            amount,
            string.IsNullOrWhiteSpace(reference) ? null : reference.Trim(),
            createdAtUtc,
            settlement);
        // The key is linked only when a key was supplied. The record itself is always stored,
        // under a fresh id.
        if (idempotencyKey is not null)
        {
            _correctionIdempotencyKeys[(organisationId, idempotencyKey)] = correction.CorrectionId;
        }

        _corrections[correction.CorrectionId] = correction;
        return correction;
    }

    private void AddCorrectionAudit(OrganisationId organisationId, UserId actorUserId, CorrectionRecord correction, DateTime occurredAtUtc)
    {
        // Event names follow the correction type, for example DocumentVoidRecorded or
        // DocumentCreditNoteRecorded. The revision is fixed at 1.
        _auditEvents.Add(new AuditEvent(
            Guid.NewGuid(),
            organisationId,
            actorUserId,
            "Document" + correction.CorrectionType + "Recorded",
            correction.CorrectionType,
            correction.CorrectionId,
            1,
            occurredAtUtc));
    }

    /// <summary>
    /// Ignores memberships that are not Active, so a suspended or pending member is treated as
    /// having no membership.
    /// </summary>
    private OrganisationMembership? FindMembership(OrganisationId organisationId, UserId userId) =>
        _memberships.FirstOrDefault(membership =>
            membership.OrganisationId == organisationId &&
            membership.UserId == userId &&
            membership.Status == OrganisationMembershipStatus.Active);

    private void UpsertMembership(OrganisationMembership membership)
    {
        // Removes every membership for this organisation and user whatever its role or status,
        // leaving at most one afterwards.
        _memberships.RemoveWhere(existing =>
            existing.OrganisationId == membership.OrganisationId &&
            existing.UserId == membership.UserId);
        _memberships.Add(membership);
    }

    /// <summary>
    /// Rounds to four decimal places with halves away from zero. For example, 1.00005 gives 1.0001
    /// and -1.00005 gives -1.0001.
    /// </summary>
    private static decimal RoundMoney(decimal value) =>
        decimal.Round(value, 4, MidpointRounding.AwayFromZero);
}
