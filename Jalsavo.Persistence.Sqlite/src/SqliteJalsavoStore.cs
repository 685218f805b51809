/*
 * Implements the application's persistence store over a single SQLite company file, covering
 * membership checks, contacts, draft accounting documents, their lifecycle, posting into a ledger,
 * payments, cutover and opening balances, voids, credit notes and write-offs. Every public method
 * opens its own connection, checks cancellation only once at the start, and runs synchronously
 * before returning an already completed task. Each write runs in one transaction that commits only
 * at the end, so an exception anywhere leaves the file unchanged. Drafts and contacts carry a
 * revision that each update checks twice, once on the loaded row and once in the UPDATE's WHERE
 * clause. Ledger-changing operations first look up an idempotency key and return the earlier
 * result if one exists. Otherwise they write a posting batch, allocate a journal number, insert
 * the entry, update projections, and then add lifecycle, validation and audit rows.
 */
using Jalsavo.Domain.Accounting;
using Jalsavo.Domain.Audit;
using Jalsavo.Domain.Contacts;
using Jalsavo.Domain.Identity;
using Jalsavo.Domain.Organisations;
using Jalsavo.Domain.Security;
using Jalsavo.Application.Persistence;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Persistence.Sqlite;

/// <summary>
/// Implements the store contract over a file path kept from construction. No connection stays open
/// between calls; each method opens a fresh one through OpenConnection, so instances hold no
/// database state beyond the path.
/// </summary>
public sealed class SqliteJalsavoStore : IJalsavoStore
{
    /// <summary>
    /// Sequence name shared by every ledger entry this class writes: draft postings, reversals,
    /// payments, opening balances, voids and corrections all draw from one per-organisation
    /// counter, so their journal numbers interleave in one series.
    /// </summary>
    private const string JournalSequenceName = "Journal";
    /// <summary>
    /// Path passed to the connection factory on every call; set once in the constructor and never
    /// changed.
    /// </summary>
    private readonly string _databasePath;

    /// <summary>
    /// Prepares the company file and then seeds the given membership, so a store is usable for that
    /// member once construction returns. Construction touches the database twice: once through the
    /// file database helper and once to upsert the membership row.
    /// </summary>
    public SqliteJalsavoStore(
        string databasePath,
        Organisation organisation,
        OrganisationMembership membership)
    {
        // Rejects a null, empty or whitespace path before any file work, so File.Exists and the
        // connection factory never see a blank path.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        _databasePath = databasePath;
        // The helper object is only used inside the constructor; later calls reach the file
        // through OpenConnection rather than through it.
        var database = new LocalCompanyFileDatabase(databasePath);
        // An existing file is opened as is and the organisation argument is not used; only a new
        // file is created with the organisation's name and slug, plus the fixed values passed
        // below.
        if (File.Exists(databasePath))
        {
            database.OpenExisting();
        }
        else
        {
            // The slug comes from BuildSlug, so a name like "Blue Harbour Cafe" is stored with the
            // slug "blue-harbour-cafe".
            database.OpenOrCreate(
                organisation.Name,
                BuildSlug(organisation.Name),
                "AU",
                "AUD",
                7,
                "AU-GST");
        }

        // Runs on every construction, not only for new files; the upsert in SeedMembership keeps
        // an existing row's role and refreshes only its status.
        SeedMembership(membership);
    }

    /// <summary>
    /// Answers whether the user holds an Active membership row for the organisation. Rows with any
    /// other status count as non-members, so this returns false rather than throwing.
    /// </summary>
    public Task<bool> IsOrganisationMemberAsync(
        OrganisationId organisationId,
        UserId userId,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is honoured only here; once the query starts it runs to completion.
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        // The count over OrganisationId and UserId is at most one when the membership upsert's
        // conflict key is unique, but the code only tests for greater than zero, so duplicates
        // would still read as true.
        using var command = CreateCommand(
            connection,
            null,
            """
            select count(*)
            from LocalOrganisationMembership
            where OrganisationId = $org
              and UserId = $user
              and Status = 'Active';
            """,
            ("$org", organisationId.Value),
            ("$user", userId.Value));

        // ExecuteScalar returns the count as a boxed integer; the invariant-culture conversion
        // turns it into an int before the comparison.
        return Task.FromResult(
            Convert.ToInt32(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) > 0);
    }

    /// <summary>
    /// Builds the posting authority from two places: the member's role from the membership table
    /// and the operating mode from the single CompanyFile row. The timestamp in the returned record
    /// is the read time, not a stored value.
    /// </summary>
    public Task<Application.Accounting.PostingAuthorityStateRecord> GetPostingAuthorityStateAsync(
        OrganisationId organisationId,
        UserId userId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        // A user without an Active row, or with a role text that does not parse as
        // JalsavoUserRole, gets an access-denied exception instead of a record.
        var role = ReadMembershipRole(connection, organisationId, userId)
            ?? throw new Application.Common.OrganisationAccessDeniedException(organisationId.Value);
        // Read without a transaction; an absent or unparseable value falls back to CleanRoomManual
        // inside ReadOperatingMode.
        var mode = ReadOperatingMode(connection);

        return Task.FromResult(
            Application.Accounting.PostingAuthorityStateRecord.Create(
                organisationId,
                userId,
                mode,
                role,
                DateTime.UtcNow));
    }

    /// <summary>
    /// Saves mode and role for an existing active member in one transaction, writing the mode and
    /// owner role onto CompanyFile row 1 and the role onto the member's row. Only members who
    /// already hold an Active row can be updated; this never creates membership.
    /// </summary>
    public Task<Application.Accounting.PostingAuthorityStateRecord> SavePostingAuthorityStateAsync(
        OrganisationId organisationId,
        UserId userId,
        JalsavoOperatingMode operatingMode,
        JalsavoUserRole role,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        // The membership check runs inside the transaction so that the check and both updates see
        // the same file state.
        using var transaction = connection.BeginTransaction();

        // Passing the transaction matters: a command on a connection with an open transaction must
        // be enlisted in it, so the optional argument is supplied here.
        if (ReadMembershipRole(connection, organisationId, userId, transaction) is null)
        {
            throw new Application.Common.OrganisationAccessDeniedException(organisationId.Value);
        }

        // Writes to the fixed row CompanyFileId = 1, so the mode is file-wide and not scoped to
        // the organisation argument; enum values are stored by name.
        using var updateCompanyFile = CreateCommand(
            connection,
            transaction,
            """
            update CompanyFile
            set OperatingMode = $mode,
                LocalOwnerRole = $role,
                UpdatedAtUtc = $updated
            where CompanyFileId = 1;
            """,
            ("$mode", operatingMode.ToString()),
            ("$role", role.ToString()),
            ("$updated", FormatDate(DateTime.UtcNow)));
        updateCompanyFile.ExecuteNonQuery();

        // Status is set to Active again even though the check above already required it, so the
        // row ends Active whatever happens between read and write inside this transaction.
        using var updateMembership = CreateCommand(
            connection,
            transaction,
            """
            update LocalOrganisationMembership
            set Role = $role,
                Status = 'Active'
            where OrganisationId = $org
              and UserId = $user;
            """,
            ("$role", role.ToString()),
            ("$org", organisationId.Value),
            ("$user", userId.Value));
        updateMembership.ExecuteNonQuery();

        // Until this commit, an exception from either update leaves both tables unchanged, because
        // disposing an uncommitted transaction rolls it back.
        transaction.Commit();

        return Task.FromResult(
            Application.Accounting.PostingAuthorityStateRecord.Create(
                organisationId,
                userId,
                operatingMode,
                role,
                DateTime.UtcNow));
    }

    /// <summary>
    /// Inserts the contact and its supplied audit event together; a failure in either insert rolls
    /// back both, so no contact exists without its audit row.
    /// </summary>
    public Task<Contact> AddContactAsync(
        Contact contact,
        AuditEvent auditEvent,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        // The transaction spans both inserts; the caller's contact object is returned as is,
        // without reading it back.
        using var transaction = connection.BeginTransaction();

        // The contact's own revision and timestamps are stored as given; this method does not set
        // them.
        InsertContact(connection, transaction, contact);
        InsertAuditEvent(connection, transaction, auditEvent);

        transaction.Commit();
        return Task.FromResult(contact);
    }

    /// <summary>
    /// Looks up a contact by id within the organisation; a contact that exists under another
    /// organisation returns null, as does an absent one.
    /// </summary>
    public Task<Contact?> GetContactAsync(
        OrganisationId organisationId,
        ContactId contactId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        return Task.FromResult(ReadContact(connection, null, organisationId, contactId));
    }

    /// <summary>
    /// Applies an optimistic-concurrency edit: the caller's expected revision must equal the stored
    /// one, the domain object applies the change, and the row is rewritten only if its stored
    /// revision still matches. An audit event then records the new revision.
    /// </summary>
    public Task<Contact> UpdateContactAsync(
        OrganisationId organisationId,
        ContactId contactId,
        int expectedRevision,
        string displayName,
        string? email,
        UserId actorUserId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        // Reading inside the transaction keeps the revision check and the update consistent with
        // one another.
        var contact = ReadContact(connection, transaction, organisationId, contactId)
            ?? throw new Application.Common.EntityNotFoundException("Contact");

        // First guard: a caller holding revision 3 while the row is at 4 gets a conflict naming
        // both numbers before anything is changed.
        if (contact.Revision != expectedRevision)
        {
            throw new Application.Common.ConcurrencyConflictException(expectedRevision, contact.Revision);
        }

        // The domain object decides the new name, email, revision and update time; the SQL below
        // persists whatever it leaves in those properties.
        contact.Update(displayName, email, DateTime.UtcNow);

        // Second guard: the WHERE clause repeats the expected-revision test, so if the row changed
        // between read and write, zero rows are updated.
        using var update = CreateCommand(
            connection,
            transaction,
            """
            update LocalContact
            set DisplayName = $name,
                Email = $email,
                Revision = $revision,
                UpdatedAtUtc = $updated
            where ContactId = $id
              and OrganisationId = $org
              and Revision = $expectedRevision;
            """,
            ("$name", contact.DisplayName),
            ("$email", (object?)contact.Email ?? DBNull.Value),
            ("$revision", contact.Revision),
            ("$updated", FormatDate(contact.UpdatedAtUtc)),
            ("$id", contact.Id.Value),
            ("$org", organisationId.Value),
            ("$expectedRevision", expectedRevision));

        // Zero affected rows means the expected revision no longer matches; the exception rolls
        // the transaction back, including any audit insert not yet made.
        if (update.ExecuteNonQuery() == 0)
        {
            throw new Application.Common.ConcurrencyConflictException(expectedRevision, contact.Revision);
        }

        // The audit event carries the revision after the update and the domain's update time, with
        // a fresh event id for every call.
        InsertAuditEvent(
            connection,
            transaction,
            new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                "ContactUpdated",
                nameof(Contact),
                contact.Id.Value,
                contact.Revision,
                contact.UpdatedAtUtc));

        transaction.Commit();
        return Task.FromResult(contact);
    }

    /// <summary>
    /// Inserts a new draft, its lines and the supplied audit event in one transaction; the caller's
    /// draft object is returned without re-reading.
    /// </summary>
    public Task<DraftAccountingDocument> AddDraftAccountingDocumentAsync(
        DraftAccountingDocument draft,
        AuditEvent auditEvent,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        // InsertDraft also writes the lines through ReplaceDraftLines, so the header and its lines
        // land together.
        InsertDraft(connection, transaction, draft);
        InsertAuditEvent(connection, transaction, auditEvent);

        transaction.Commit();
        return Task.FromResult(draft);
    }

    /// <summary>
    /// Loads a draft with its lines, scoped to the organisation; returns null when no row matches
    /// both ids.
    /// </summary>
    public Task<DraftAccountingDocument?> GetDraftAccountingDocumentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId draftId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        return Task.FromResult(ReadDraft(connection, null, organisationId, draftId));
    }

    /// <summary>
    /// Lists an organisation's drafts, most recently updated first, each fully loaded with its
    /// lines. Ids are collected first and each draft is then loaded separately.
    /// </summary>
    public Task<IReadOnlyList<DraftAccountingDocument>> ListDraftAccountingDocumentsAsync(
        OrganisationId organisationId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        // Ordering is on the stored UpdatedAtUtc text; FormatDate writes every timestamp in the
        // same fixed-width UTC round-trip form, so text order matches time order.
        using var command = CreateCommand(
            connection,
            null,
            """
            select DraftId
            from AccountingDraftDocument
            where OrganisationId = $org
            order by UpdatedAtUtc desc;
            """,
            ("$org", organisationId.Value));
        using var reader = command.ExecuteReader();

        var ids = new List<DraftAccountingDocumentId>();
        while (reader.Read())
        {
            ids.Add(DraftAccountingDocumentId.From(reader.GetGuid(0)));
        }
        // The id reader is closed before ReadDraft issues its own queries on the same connection.
        reader.Close();

        // A draft whose row cannot be found by the second read is filtered out rather than
        // returned as null; the result keeps the id query's order.
        return Task.FromResult<IReadOnlyList<DraftAccountingDocument>>(
            ids.Select(id => ReadDraft(connection, null, organisationId, id))
                .Where(draft => draft is not null)
                .Cast<DraftAccountingDocument>()
                .ToArray());
    }

    /// <summary>
    /// Replaces a draft's editable content under an optimistic-concurrency check: the domain object
    /// applies the change, the header is rewritten with the revision guard, all lines are replaced,
    /// and an audit event is added. Every step shares one transaction.
    /// </summary>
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
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        // The organisation id is part of the lookup, so a draft belonging to another organisation
        // surfaces as not found.
        var draft = ReadDraft(connection, transaction, organisationId, draftId)
            ?? throw new Application.Common.EntityNotFoundException("Draft accounting document");

        if (draft.Revision != expectedRevision)
        {
            throw new Application.Common.ConcurrencyConflictException(expectedRevision, draft.Revision);
        }

        // Validation of contact, currency, lines and dates and the new revision all come from the
        // domain object's Update; this method only persists the outcome.
        draft.Update(
            contactId,
            reference,
            currencyCode,
            lines,
            DateTime.UtcNow,
            transactionDate,
            dueDate);
        // Must run before the lines are replaced: it throws a conflict when zero rows match the
        // expected revision, so no line change is made for a stale edit.
        UpdateDraft(connection, transaction, draft, expectedRevision);
        // Deletes every existing line and inserts the new set, renumbering them from 1 in the
        // order the draft now holds.
        ReplaceDraftLines(connection, transaction, draft);
        // The entity type is the document type name rather than a fixed string, so audit rows
        // distinguish, for example, sales invoices from purchase bills.
        InsertAuditEvent(
            connection,
            transaction,
            new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                "DraftAccountingDocumentUpdated",
                draft.DocumentType.ToString(),
                draft.Id.Value,
                draft.Revision,
                draft.UpdatedAtUtc));

        transaction.Commit();
        return Task.FromResult(draft);
    }

    /// <summary>
    /// Deletes a draft that is still in Draft status, after the revision check, and records an
    /// audit event with the revision it had when discarded.
    /// </summary>
    public Task DiscardDraftAccountingDocumentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId draftId,
        int expectedRevision,
        UserId actorUserId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        var draft = ReadDraft(connection, transaction, organisationId, draftId)
            ?? throw new Application.Common.EntityNotFoundException("Draft accounting document");

        if (draft.Revision != expectedRevision)
        {
            throw new Application.Common.ConcurrencyConflictException(expectedRevision, draft.Revision);
        }

        // The comparison is ordinal, so only the exact text "Draft" qualifies; a draft in any
        // other status, such as Submitted, throws and nothing is deleted.
        if (!string.Equals(draft.Status, "Draft", StringComparison.Ordinal))
        {
            throw new ArgumentException("Only draft accounting documents can be discarded.");
        }

        // The revision is part of the delete's WHERE clause as a further guard; the affected-row
        // count is not checked here.
        using (var delete = CreateCommand(
                   connection,
                   transaction,
                   "delete from AccountingDraftDocument where DraftId = $id and OrganisationId = $org and Revision = $revision;",
                   ("$id", draftId.Value),
                   ("$org", organisationId.Value),
                   ("$revision", expectedRevision)))
        {
            delete.ExecuteNonQuery();
        }

        // The audit time is taken here with DateTime.UtcNow because the draft itself is not
        // updated and has no new update time to use.
        InsertAuditEvent(
            connection,
            transaction,
            new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                "DraftAccountingDocumentDiscarded",
                draft.DocumentType.ToString(),
                draft.Id.Value,
                draft.Revision,
                DateTime.UtcNow));

        transaction.Commit();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Moves a draft through a lifecycle step named by a free-text action. The action is
    /// normalised, the matching domain method applies the change, the row is rewritten under the
    /// revision guard, and a lifecycle event with the before and after status plus an audit event
    /// are added.
    /// </summary>
    public Task<DraftAccountingDocument> TransitionDraftAccountingDocumentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId draftId,
        int expectedRevision,
        string lifecycleAction,
        UserId actorUserId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        var draft = ReadDraft(connection, transaction, organisationId, draftId)
            ?? throw new Application.Common.EntityNotFoundException("Draft accounting document");

        if (draft.Revision != expectedRevision)
        {
            throw new Application.Common.ConcurrencyConflictException(expectedRevision, draft.Revision);
        }

        // One timestamp is shared by the domain change, the lifecycle event and the audit event,
        // so all three agree.
        var updatedAtUtc = DateTime.UtcNow;
        // Captured before the transition so the lifecycle event can record the status the draft
        // left.
        var fromStatus = draft.Status;

        // Maps spelling variants to canonical names; for example " approve " becomes "Authorise"
        // and "mark-sent" becomes "MarkSent" before the switch below.
        var normalizedAction = NormalizeLifecycleAction(lifecycleAction);
        switch (normalizedAction)
        {
            case "Submit":
                draft.Submit(updatedAtUtc);
                break;
            case "Authorise":
                // Authorising is the step that consumes a document number; the per-type sequence
                // advances inside this transaction, so a later failure rolls the number back as
                // well.
                draft.Authorise(AllocateDocumentNumber(connection, transaction, organisationId, draft.DocumentType, updatedAtUtc), updatedAtUtc);
                break;
            case "MarkSent":
                draft.MarkSent(updatedAtUtc);
                break;
            case "Archive":
                draft.Archive(updatedAtUtc);
                break;
            default:
                // Reached by any text that normalises to something else, for example "SUBMIT",
                // which normalisation leaves upper-case and so does not match "Submit".
                throw new ArgumentException("Lifecycle action must be Submit, Authorise, MarkSent, or Archive.", nameof(lifecycleAction));
        }

        // Throws a conflict if the stored revision moved since the read, which rolls back any
        // document number allocated above.
        UpdateDraft(connection, transaction, draft, expectedRevision);
        // The event type is the normalised action, such as "Authorise", while from and to statuses
        // come from the draft before and after the domain call.
        InsertLifecycleEvent(
            connection,
            transaction,
            organisationId,
            draft.Id.Value,
            draft.DocumentType.ToString(),
            normalizedAction,
            actorUserId,
            fromStatus,
            draft.Status,
            updatedAtUtc);
        InsertAuditEvent(
            connection,
            transaction,
            new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                $"DraftAccountingDocument{normalizedAction}",
                draft.DocumentType.ToString(),
                draft.Id.Value,
                draft.Revision,
                updatedAtUtc));

        transaction.Commit();
        return Task.FromResult(draft);
    }

    /// <summary>
    /// Posts a draft into the ledger: if the idempotency key was used before, the earlier ledger
    /// entry is returned with no new writes. Otherwise the method writes a posting batch, builds a
    /// ledger entry with the next journal number, marks the draft posted, and records the entry, a
    /// posted-document snapshot, a lifecycle event, a validation result and an audit event.
    /// </summary>
    public Task<PostedLedgerEntry> PostDraftAccountingDocumentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId draftId,
        int expectedRevision,
        IEnumerable<PostedLedgerEntryLine> lines,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        // A null or whitespace key becomes null, which turns off the idempotency lookup and stores
        // the batch without a key.
        var normalizedIdempotencyKey = NormalizeIdempotencyKey(idempotencyKey);
        // The lookup searches batches from every operation in the organisation, so a key that was
        // earlier used for a reversal or payment also returns that operation's ledger entry here.
        var idempotentEntry = ReadIdempotentLedgerEntry(
            connection,
            transaction,
            organisationId,
            normalizedIdempotencyKey);

        // A repeated request returns the first entry even if the draft's revision has moved on
        // since, because the revision check comes after this branch.
        if (idempotentEntry is not null)
        {
            // Committing a read-only transaction ends it cleanly before the early return; no
            // writes were made on this path.
            transaction.Commit();
            return Task.FromResult(idempotentEntry);
        }

        var draft = ReadDraft(connection, transaction, organisationId, draftId)
            ?? throw new Application.Common.EntityNotFoundException("Draft accounting document");

        if (draft.Revision != expectedRevision)
        {
            throw new Application.Common.ConcurrencyConflictException(expectedRevision, draft.Revision);
        }

        var postedAtUtc = DateTime.UtcNow;
        var fromStatus = draft.Status;
        // A draft authorised earlier keeps its document number; only an unnumbered draft draws one
        // now from its type's sequence.
        var documentNumber = draft.DocumentNumber ?? AllocateDocumentNumber(connection, transaction, organisationId, draft.DocumentType, postedAtUtc);
        var postingBatchId = Guid.NewGuid();
        // The batch row is written before the ledger entry because the entry stores this batch id
        // and the idempotency lookup joins on it.
        InsertPostingBatch(
            connection,
            transaction,
            postingBatchId,
            organisationId,
            draft.Id,
            "PostDraft",
            normalizedIdempotencyKey,
            postedAtUtc);

        // The domain factory receives the caller's lines and the journal number; any balancing
        // rule on the lines lives there, and a failure aborts the whole transaction.
        var ledgerEntry = PostedLedgerEntry.Create(
            organisationId,
            draft.Id,
            AllocateNumber(connection, transaction, organisationId, JournalSequenceName, postedAtUtc),
            postedAtUtc,
            draft.DocumentType.ToString(),
            draft.Reference,
            lines);

        // Sets the posted status and document number on the draft object, so the UPDATE below and
        // the snapshot both carry them.
        draft.MarkPosted(postedAtUtc, documentNumber);
        UpdateDraft(connection, transaction, draft, expectedRevision);
        // Writes the entry header and then its lines numbered from 1 in the order the entry holds
        // them.
        InsertPostedLedgerEntry(connection, transaction, ledgerEntry, postingBatchId);
        // Records the posted document with a JSON snapshot of the draft as it stands after
        // MarkPosted, so later edits to the draft row do not alter the snapshot.
        InsertPostedDocument(connection, transaction, draft, postingBatchId, ledgerEntry.JournalNumber, postedAtUtc);
        InsertLifecycleEvent(
            connection,
            transaction,
            organisationId,
            draft.Id.Value,
            draft.DocumentType.ToString(),
            "Posted",
            actorUserId,
            fromStatus,
            "Posted",
            postedAtUtc);
        // Every successful ledger operation writes one validation row tied to its batch; here it
        // also names the source draft.
        InsertPostingValidationResult(
            connection,
            transaction,
            organisationId,
            draft.Id,
            postingBatchId,
            "Success",
            "Draft posted into immutable ledger.",
            postedAtUtc);
        InsertAuditEvent(
            connection,
            transaction,
            new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                "DraftAccountingDocumentPosted",
                draft.DocumentType.ToString(),
                draft.Id.Value,
                draft.Revision,
                postedAtUtc));

        transaction.Commit();
        return Task.FromResult(ledgerEntry);
    }

    /// <summary>
    /// Reverses a posted ledger entry with a new entry created by the domain factory from the
    /// source. An original can be reversed at most once and a reversal entry can never be reversed;
    /// the source itself is left unchanged.
    /// </summary>
    public Task<PostedLedgerEntry> ReverseLedgerEntryAsync(
        OrganisationId organisationId,
        PostedLedgerEntryId ledgerEntryId,
        string? reference,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        var normalizedIdempotencyKey = NormalizeIdempotencyKey(idempotencyKey);
        var idempotentEntry = ReadIdempotentLedgerEntry(
            connection,
            transaction,
            organisationId,
            normalizedIdempotencyKey);

        if (idempotentEntry is not null)
        {
            transaction.Commit();
            return Task.FromResult(idempotentEntry);
        }

        var source = ReadPostedLedgerEntry(connection, transaction, organisationId, ledgerEntryId)
            ?? throw new Application.Common.EntityNotFoundException("Posted ledger entry");

        // Rejects reversal-of-reversal: an entry that already points at another entry through
        // ReversesLedgerEntryId is refused.
        if (source.ReversesLedgerEntryId is not null)
        {
            throw new InvalidOperationException("Reversal ledger entries cannot be reversed.");
        }

        // Counts entries pointing back at this one; any count above zero means a reversal exists
        // already, and this call throws before writing.
        if (HasReversal(connection, transaction, organisationId, ledgerEntryId))
        {
            throw new InvalidOperationException("Posted ledger entry has already been reversed.");
        }

        var reversedAtUtc = DateTime.UtcNow;
        var postingBatchId = Guid.NewGuid();
        InsertPostingBatch(
            connection,
            transaction,
            postingBatchId,
            organisationId,
            null,
            "ReverseLedgerEntry",
            normalizedIdempotencyKey,
            reversedAtUtc);

        // The reversal takes the next number from the shared journal sequence, so it always sorts
        // after its source in ListPostedLedgerEntriesAsync.
        var reversal = PostedLedgerEntry.CreateReversal(
            source,
            AllocateNumber(connection, transaction, organisationId, JournalSequenceName, reversedAtUtc),
            reversedAtUtc,
            reference);

        InsertPostedLedgerEntry(connection, transaction, reversal, postingBatchId);
        // The lifecycle event is keyed by the ledger entry id, not a draft id, and records no
        // from-status because ledger entries carry none.
        InsertLifecycleEvent(
            connection,
            transaction,
            organisationId,
            source.Id.Value,
            source.SourceType,
            "Reversed",
            actorUserId,
            null,
            "Reversed",
            reversedAtUtc);
        InsertPostingValidationResult(
            connection,
            transaction,
            organisationId,
            null,
            postingBatchId,
            "Success",
            "Posted ledger entry reversed with a separate balanced entry.",
            reversedAtUtc);
        // The audit row names the source entry as the entity and stores the reversal's journal
        // number in the revision field.
        InsertAuditEvent(
            connection,
            transaction,
            new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                "PostedLedgerEntryReversed",
                reversal.SourceType,
                source.Id.Value,
                reversal.JournalNumber,
                reversedAtUtc));

        transaction.Commit();
        return Task.FromResult(reversal);
    }

    /// <summary>
    /// Records one payment split across one or more posted documents. After the idempotency lookup,
    /// every allocation is validated before any write; then the method writes one batch, one ledger
    /// entry and one Payment row. For each allocation it updates the draft, the posted-document
    /// status, the allocation rows, events and the settlement projection. At least one allocation
    /// is required, since the first one fixes the payment type, the batch's draft and the ledger
    /// entry's draft.
    /// </summary>
    public Task<Application.Accounting.PaymentRecord> RecordPaymentAsync(
        OrganisationId organisationId,
        DateTime paymentDateUtc,
        string bankAccountCode,
        string? reference,
        IReadOnlyList<Application.Accounting.RecordPaymentAllocationCommand> allocations,
        IEnumerable<PostedLedgerEntryLine> ledgerLines,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        var normalizedIdempotencyKey = NormalizeIdempotencyKey(idempotencyKey);
        var idempotentPayment = ReadIdempotentPayment(
            connection,
            transaction,
            organisationId,
            normalizedIdempotencyKey);

        if (idempotentPayment is not null)
        {
            transaction.Commit();
            return Task.FromResult(idempotentPayment);
        }

        // Loads and revision-checks every allocated document up front; ToArray forces this to run
        // now, so a not-found or conflict exception stops the call before any insert.
        var drafts = allocations
            .Select(allocation =>
            {
                var draftId = DraftAccountingDocumentId.From(allocation.SourceDraftId);
                var draft = ReadDraft(connection, transaction, organisationId, draftId)
                    ?? throw new Application.Common.EntityNotFoundException("Posted accounting document");

                // Each allocation carries its own expected revision, so one stale document fails
                // the whole payment.
                if (draft.Revision != allocation.ExpectedRevision)
                {
                    throw new Application.Common.ConcurrencyConflictException(allocation.ExpectedRevision, draft.Revision);
                }

                return (allocation, draftId, draft);
            })
            .ToArray();

        // Validation pass with no writes. Amount due is gross minus paid, credited and written
        // off, rounded to four places. For example, gross 110, paid 50 and credited 10 leave 50
        // due, and an allocation of 60 is rejected.
        foreach (var item in drafts)
        {
            var settlement = ReadSettlementState(connection, transaction, organisationId, item.draftId);
            var paidAmount = settlement?.PaidAmount ?? 0m;
            var creditedAmount = settlement?.CreditedAmount ?? 0m;
            var writtenOffAmount = settlement?.WrittenOffAmount ?? 0m;
            // An absent settlement row counts as nothing paid, credited or written off, so the
            // full gross total is due.
            var amountDue = RoundMoney(item.draft.GrossTotal - paidAmount - creditedAmount - writtenOffAmount);

            // Only amounts above the due figure are refused; an allocation exactly equal to the
            // amount due is accepted and settles the document.
            if (item.allocation.Amount > amountDue)
            {
                throw new ArgumentException("Overpayments and prepayments are planned but not yet supported; allocation amount cannot exceed the document amount due.");
            }
        }

        var paymentAtUtc = DateTime.UtcNow;
        var paymentId = Guid.NewGuid();
        // Decided by the first allocated document alone: a sales invoice makes the whole payment a
        // customer receipt, any other document type a supplier payment.
        var paymentType = drafts[0].draft.DocumentType == AccountingDocumentType.SalesInvoice
            ? "CustomerReceipt"
            : "SupplierPayment";
        // The stored payment amount is the rounded sum of allocation amounts, not a value derived
        // from the ledger lines.
        var totalAmount = RoundMoney(allocations.Sum(allocation => allocation.Amount));
        var postingBatchId = Guid.NewGuid();

        // The batch is linked to the first allocation's document only, even when the payment
        // covers several documents.
        InsertPostingBatch(
            connection,
            transaction,
            postingBatchId,
            organisationId,
            DraftAccountingDocumentId.From(allocations[0].SourceDraftId),
            "RecordPayment",
            normalizedIdempotencyKey,
            paymentAtUtc);

        // The ledger entry is dated with the caller's payment date, while the batch, Payment row
        // and events use the current time as their creation time.
        var ledgerEntry = PostedLedgerEntry.Create(
            organisationId,
            DraftAccountingDocumentId.From(allocations[0].SourceDraftId),
            AllocateNumber(connection, transaction, organisationId, JournalSequenceName, paymentAtUtc),
            paymentDateUtc,
            paymentType,
            reference,
            ledgerLines);

        InsertPostedLedgerEntry(connection, transaction, ledgerEntry, postingBatchId);
        InsertPayment(
            connection,
            transaction,
            paymentId,
            organisationId,
            ledgerEntry.Id,
            paymentType,
            paymentDateUtc,
            bankAccountCode,
            reference,
            totalAmount,
            normalizedIdempotencyKey,
            paymentAtUtc);

        var allocationRecords = new List<Application.Accounting.PaymentAllocationRecord>();
        var settlements = new List<Application.Accounting.SettlementStateRecord>();

        // Write pass. The settlement is read again here rather than reusing the validation pass,
        // because each iteration's upsert changes the projection that later reads see within the
        // transaction.
        foreach (var item in drafts)
        {
            var settlement = ReadSettlementState(connection, transaction, organisationId, item.draftId);
            // Each figure defaults to zero when the document has no settlement row yet.
            var paidBeforeAllocation = settlement?.PaidAmount ?? 0m;
            var creditedAmount = settlement?.CreditedAmount ?? 0m;
            var writtenOffAmount = settlement?.WrittenOffAmount ?? 0m;
            var paidAfterAllocation = RoundMoney(paidBeforeAllocation + item.allocation.Amount);
            var dueAmount = RoundMoney(item.draft.GrossTotal - paidAfterAllocation - creditedAmount - writtenOffAmount);
            // Status is chosen from the new figures. For example, with gross 110 and nothing paid,
            // allocating 40 gives paid 40 and due 70, so PartPaid. Allocating 110 gives due 0, so
            // Paid. Unpaid arises only when the paid total is still zero.
            var settlementStatus = dueAmount == 0m
                ? "Paid"
                : paidAfterAllocation == 0m
                    ? "Unpaid"
                    : "PartPaid";
            var fromStatus = item.draft.Status;

            // The domain object records the new paid total; its resulting status is what the
            // lifecycle event below reports as the to-status.
            item.draft.ApplySettlement(paidAfterAllocation, paymentAtUtc);
            // Guarded by the allocation's expected revision; if the row moved, a conflict aborts
            // the entire payment.
            UpdateDraft(connection, transaction, item.draft, item.allocation.ExpectedRevision);
            // Keeps the posted-document row's status in step with the settlement status computed
            // above.
            UpdatePostedDocumentStatus(connection, transaction, organisationId, item.draft.Id, settlementStatus);

            var allocationId = Guid.NewGuid();
            InsertPaymentAllocation(
                connection,
                transaction,
                allocationId,
                paymentId,
                item.draft.Id,
                item.allocation.Amount,
                paymentAtUtc);
            InsertAllocationEvent(
                connection,
                transaction,
                organisationId,
                paymentId,
                item.draft.Id,
                "Allocated",
                actorUserId,
                item.allocation.Amount,
                paymentAtUtc);
            InsertLifecycleEvent(
                connection,
                transaction,
                organisationId,
                item.draft.Id.Value,
                item.draft.DocumentType.ToString(),
                "PaymentAllocated",
                actorUserId,
                fromStatus,
                item.draft.Status,
                paymentAtUtc);

            // The same record is written to the projection and returned to the caller, so the
            // response shows exactly what was stored.
            var settlementRecord = new Application.Accounting.SettlementStateRecord(
                item.draft.Id.Value,
                item.draft.DocumentType.ToString(),
                item.draft.GrossTotal,
                paidAfterAllocation,
                creditedAmount,
                writtenOffAmount,
                dueAmount,
                settlementStatus,
                paymentAtUtc);

            // Insert-or-update keyed on the draft id; see UpsertSettlementState for which columns
            // an existing row keeps.
            UpsertSettlementState(connection, transaction, organisationId, settlementRecord);
            allocationRecords.Add(new Application.Accounting.PaymentAllocationRecord(
                allocationId,
                paymentId,
                item.draft.Id.Value,
                item.allocation.Amount,
                paymentAtUtc));
            settlements.Add(settlementRecord);
        }

        // The validation row names only the first allocated document, matching the batch.
        InsertPostingValidationResult(
            connection,
            transaction,
            organisationId,
            DraftAccountingDocumentId.From(allocations[0].SourceDraftId),
            postingBatchId,
            "Success",
            "Payment recorded and allocated with immutable ledger impact.",
            paymentAtUtc);
        // The audited entity is the payment itself, with a fixed revision of 1 since payments are
        // not revised.
        InsertAuditEvent(
            connection,
            transaction,
            new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                "PaymentRecorded",
                paymentType,
                paymentId,
                1,
                paymentAtUtc));

        transaction.Commit();

        // The returned reference is trimmed, or null when blank, while allocations and settlements
        // come from the lists built during the write pass.
        return Task.FromResult(new Application.Accounting.PaymentRecord(
            paymentId,
            organisationId.Value,
            ledgerEntry.Id.Value,
            paymentType,
            paymentDateUtc,
            bankAccountCode,
            string.IsNullOrWhiteSpace(reference) ? null : reference.Trim(),
            totalAmount,
            paymentAtUtc,
            allocationRecords,
            settlements));
    }

    /// <summary>
    /// Lists payments for the organisation in creation order, each loaded with its allocations and
    /// the current settlement states of the documents it touched.
    /// </summary>
    public Task<IReadOnlyList<Application.Accounting.PaymentRecord>> ListPaymentsAsync(
        OrganisationId organisationId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        using var command = CreateCommand(
            connection,
            null,
            """
            select PaymentId
            from Payment
            where OrganisationId = $org
            order by CreatedAtUtc;
            """,
            ("$org", organisationId.Value));
        using var reader = command.ExecuteReader();

        var ids = new List<Guid>();
        while (reader.Read())
        {
            ids.Add(reader.GetGuid(0));
        }
        reader.Close();

        // Payments that cannot be re-read are dropped from the list rather than returned as nulls.
        return Task.FromResult<IReadOnlyList<Application.Accounting.PaymentRecord>>(
            ids.Select(id => ReadPayment(connection, null, organisationId, id))
                .Where(payment => payment is not null)
                .Cast<Application.Accounting.PaymentRecord>()
                .ToArray());
    }

    /// <summary>
    /// Returns the current settlement projection row for a document, or null when no payment or
    /// correction has been recorded for it.
    /// </summary>
    public Task<Application.Accounting.SettlementStateRecord?> GetSettlementStateAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        return Task.FromResult(ReadSettlementState(connection, null, organisationId, sourceDraftId));
    }

    /// <summary>
    /// Returns the organisation's cutover row, or null before any cutover has been saved.
    /// </summary>
    public Task<Application.Accounting.CutoverStateRecord?> GetCutoverStateAsync(
        OrganisationId organisationId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        return Task.FromResult(ReadCutoverState(connection, null, organisationId));
    }

    /// <summary>
    /// Saves cutover settings as given, replacing any earlier row for the organisation. Unlike
    /// PostOpeningBalancesAsync, it posts nothing and does not refuse to overwrite a row whose
    /// opening balances were already accepted.
    /// </summary>
    public Task<Application.Accounting.CutoverStateRecord> SaveCutoverStateAsync(
        OrganisationId organisationId,
        string connectionMode,
        DateTime? cutoverDateUtc,
        bool openingBalancesAccepted,
        string? openingBalanceBasis,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        // The basis text is trimmed and a blank value becomes null; the update time is stamped
        // here, not taken from the caller.
        var state = new Application.Accounting.CutoverStateRecord(
            organisationId.Value,
            connectionMode,
            cutoverDateUtc,
            openingBalancesAccepted,
            string.IsNullOrWhiteSpace(openingBalanceBasis) ? null : openingBalanceBasis.Trim(),
            DateTime.UtcNow);

        UpsertCutoverState(connection, transaction, state);
        transaction.Commit();

        return Task.FromResult(state);
    }

    /// <summary>
    /// Posts the opening-balance journal and marks the cutover accepted in one transaction. A
    /// repeated idempotency key returns the stored cutover and the earlier entry; otherwise
    /// acceptance can happen only once per organisation.
    /// </summary>
    public Task<(Application.Accounting.CutoverStateRecord CutoverState, PostedLedgerEntry LedgerEntry)> PostOpeningBalancesAsync(
        OrganisationId organisationId,
        string connectionMode,
        DateTime cutoverDateUtc,
        string openingBalanceBasis,
        IEnumerable<PostedLedgerEntryLine> ledgerLines,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        var normalizedIdempotencyKey = NormalizeIdempotencyKey(idempotencyKey);
        var idempotentEntry = ReadIdempotentLedgerEntry(
            connection,
            transaction,
            organisationId,
            normalizedIdempotencyKey);

        // A matching key means the earlier call committed, and that call wrote the cutover row in
        // the same transaction, so the row is expected to exist; its absence raises not-found.
        if (idempotentEntry is not null)
        {
            var idempotentCutover = ReadCutoverState(connection, transaction, organisationId)
                ?? throw new Application.Common.EntityNotFoundException("Cutover state");

            transaction.Commit();
            // The cast only narrows the nullable result, which the throw above has already ruled
            // out.
            return Task.FromResult(((Application.Accounting.CutoverStateRecord)idempotentCutover, idempotentEntry));
        }

        var existingCutover = ReadCutoverState(connection, transaction, organisationId);
        // A cutover row saved earlier without acceptance is allowed and is overwritten below; only
        // an accepted row blocks a second posting.
        if (existingCutover?.OpeningBalancesAccepted == true)
        {
            throw new InvalidOperationException("Opening balances have already been accepted for this organisation.");
        }

        var acceptedAtUtc = DateTime.UtcNow;
        var state = new Application.Accounting.CutoverStateRecord(
            organisationId.Value,
            connectionMode,
            cutoverDateUtc,
            true,
            string.IsNullOrWhiteSpace(openingBalanceBasis) ? null : openingBalanceBasis.Trim(),
            acceptedAtUtc);
        var postingBatchId = Guid.NewGuid();

        InsertPostingBatch(
            connection,
            transaction,
            postingBatchId,
            organisationId,
            null,
            "PostOpeningBalances",
            normalizedIdempotencyKey,
            acceptedAtUtc);

        // A system entry carries no source draft. It is dated at the cutover date rather than now,
        // while its journal number still comes from the shared sequence.
        var ledgerEntry = PostedLedgerEntry.CreateSystemEntry(
            organisationId,
            AllocateNumber(connection, transaction, organisationId, JournalSequenceName, acceptedAtUtc),
            cutoverDateUtc,
            "OpeningBalance",
            state.OpeningBalanceBasis,
            ledgerLines);

        InsertPostedLedgerEntry(connection, transaction, ledgerEntry, postingBatchId);
        // Upserted after the ledger entry within the same transaction, so acceptance and the entry
        // commit or roll back together.
        UpsertCutoverState(connection, transaction, state);
        // The lifecycle event's document id is the new ledger entry id, with "Cutover" as the
        // document type and no from-status.
        InsertLifecycleEvent(
            connection,
            transaction,
            organisationId,
            ledgerEntry.Id.Value,
            "Cutover",
            "OpeningBalancesAccepted",
            actorUserId,
            null,
            "Accepted",
            acceptedAtUtc);
        InsertPostingValidationResult(
            connection,
            transaction,
            organisationId,
            null,
            postingBatchId,
            "Success",
            "Opening balances posted and cutover accepted.",
            acceptedAtUtc);
        // The audit row points at the ledger entry and stores its journal number in the revision
        // field.
        InsertAuditEvent(
            connection,
            transaction,
            new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                "OpeningBalancesAccepted",
                "Cutover",
                ledgerEntry.Id.Value,
                ledgerEntry.JournalNumber,
                acceptedAtUtc));

        transaction.Commit();
        return Task.FromResult((state, ledgerEntry));
    }

    /// <summary>
    /// Voids a posted document that has had no payment, credit or write-off by reversing its
    /// original ledger entry. It then marks the draft and posted document Voided, zeroes the amount
    /// due, and records a correction event for the full gross amount.
    /// </summary>
    public Task<Application.Accounting.CorrectionRecord> VoidPostedDocumentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        int expectedRevision,
        string? reference,
        UserId actorUserId,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        var normalizedIdempotencyKey = NormalizeIdempotencyKey(idempotencyKey);
        var idempotentCorrection = ReadIdempotentCorrection(
            connection,
            transaction,
            organisationId,
            normalizedIdempotencyKey);

        if (idempotentCorrection is not null)
        {
            transaction.Commit();
            return Task.FromResult(idempotentCorrection);
        }

        // Loads the document and checks its revision and that its status is one of the
        // posted-family statuses listed in ReadCorrectionDraft.
        var source = ReadCorrectionDraft(
            connection,
            transaction,
            organisationId,
            sourceDraftId,
            expectedRevision);
        // With no settlement row yet, an unpaid state is synthesised with the gross total as the
        // amount due.
        var settlement = ReadSettlementState(connection, transaction, organisationId, sourceDraftId)
            ?? CreateUnpaidSettlement(source);

        // Any non-zero paid, credited or written-off amount blocks the void, so only an untouched
        // document can be voided.
        if (settlement.PaidAmount != 0m || settlement.CreditedAmount != 0m || settlement.WrittenOffAmount != 0m)
        {
            throw new InvalidOperationException("Paid or adjusted documents cannot be voided; use credit notes or adjustments instead.");
        }

        // The document-type filter picks the document's own posting entry, because payment and
        // correction entries also carry the draft id but use types such as "CustomerReceipt" or
        // "CreditNote". Among matches, the lowest journal number that is not itself a reversal is
        // used.
        var sourceEntry = ReadPostedLedgerEntryBySourceDraft(
            connection,
            transaction,
            organisationId,
            sourceDraftId,
            source.DocumentType.ToString())
            ?? throw new Application.Common.EntityNotFoundException("Posted ledger entry");

        // Stops a second void, or a void after a direct reversal through ReverseLedgerEntryAsync.
        if (HasReversal(connection, transaction, organisationId, sourceEntry.Id))
        {
            throw new InvalidOperationException("Posted document has already been reversed or voided.");
        }

        var correctedAtUtc = DateTime.UtcNow;
        var postingBatchId = Guid.NewGuid();
        InsertPostingBatch(
            connection,
            transaction,
            postingBatchId,
            organisationId,
            sourceDraftId,
            "VoidPostedDocument",
            normalizedIdempotencyKey,
            correctedAtUtc);

        // The void is carried out as a reversal of the original entry, so it is also recognised by
        // HasReversal and cannot be repeated.
        var reversal = PostedLedgerEntry.CreateReversal(
            sourceEntry,
            AllocateNumber(connection, transaction, organisationId, JournalSequenceName, correctedAtUtc),
            correctedAtUtc,
            reference);
        InsertPostedLedgerEntry(connection, transaction, reversal, postingBatchId);

        var fromStatus = source.Status;
        // Captures the old status first, then lets the domain object set the voided status saved
        // just below under the revision guard.
        source.MarkVoided(correctedAtUtc);
        UpdateDraft(connection, transaction, source, expectedRevision);
        UpdatePostedDocumentStatus(connection, transaction, organisationId, sourceDraftId, "Voided");

        // Copies the settlement and changes only due amount, status and time; gross, paid,
        // credited and written-off values stay as they were, all zero by the check above.
        var voidedSettlement = settlement with
        {
            DueAmount = 0m,
            SettlementStatus = "Voided",
            UpdatedAtUtc = correctedAtUtc
        };
        UpsertSettlementState(connection, transaction, organisationId, voidedSettlement);

        var correctionId = Guid.NewGuid();
        // The correction amount is the document's full gross total, and the correction is linked
        // to the reversal entry.
        InsertCorrectionEvent(
            connection,
            transaction,
            correctionId,
            organisationId,
            sourceDraftId,
            reversal.Id,
            "Void",
            source.GrossTotal,
            reference,
            actorUserId,
            correctedAtUtc);
        InsertLifecycleEvent(
            connection,
            transaction,
            organisationId,
            sourceDraftId.Value,
            source.DocumentType.ToString(),
            "Voided",
            actorUserId,
            fromStatus,
            "Voided",
            correctedAtUtc);
        InsertPostingValidationResult(
            connection,
            transaction,
            organisationId,
            sourceDraftId,
            postingBatchId,
            "Success",
            "Posted document voided with a separate reversal entry.",
            correctedAtUtc);
        InsertAuditEvent(
            connection,
            transaction,
            new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                "DocumentVoidRecorded",
                source.DocumentType.ToString(),
                correctionId,
                1,
                correctedAtUtc));

        transaction.Commit();
        return Task.FromResult(new Application.Accounting.CorrectionRecord(
            correctionId,
            organisationId.Value,
            sourceDraftId.Value,
            reversal.Id.Value,
            "Void",
            source.GrossTotal,
            string.IsNullOrWhiteSpace(reference) ? null : reference.Trim(),
            correctedAtUtc,
            voidedSettlement));
    }

    /// <summary>
    /// Records a credit note against a posted document by delegating to the shared adjustment path
    /// with the type "CreditNote", which raises the credited amount.
    /// </summary>
    public Task<Application.Accounting.CorrectionRecord> CreateCreditNoteAsync(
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
        return ApplyCorrectionAdjustmentAsync(
            organisationId,
            sourceDraftId,
            expectedRevision,
            amount,
            ledgerLines,
            reference,
            actorUserId,
            idempotencyKey,
            "CreditNote",
            cancellationToken);
    }

    /// <summary>
    /// Writes off part or all of a document's outstanding balance through the shared adjustment
    /// path with the type "WriteOff", which raises the written-off amount.
    /// </summary>
    public Task<Application.Accounting.CorrectionRecord> WriteOffDocumentBalanceAsync(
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
        return ApplyCorrectionAdjustmentAsync(
            organisationId,
            sourceDraftId,
            expectedRevision,
            amount,
            ledgerLines,
            reference,
            actorUserId,
            idempotencyKey,
            "WriteOff",
            cancellationToken);
    }

    /// <summary>
    /// Lists corrections (voids, credit notes and write-offs) in creation order, each with the
    /// document's current settlement state.
    /// </summary>
    public Task<IReadOnlyList<Application.Accounting.CorrectionRecord>> ListCorrectionsAsync(
        OrganisationId organisationId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        // CorrectionEventId breaks ties, so corrections created with the same timestamp text come
        // back in a stable order.
        using var command = CreateCommand(
            connection,
            null,
            """
            select CorrectionEventId
            from CorrectionEvent
            where OrganisationId = $org
            order by CreatedAtUtc, CorrectionEventId;
            """,
            ("$org", organisationId.Value));
        using var reader = command.ExecuteReader();

        var ids = new List<Guid>();
        while (reader.Read())
        {
            ids.Add(reader.GetGuid(0));
        }
        reader.Close();

        return Task.FromResult<IReadOnlyList<Application.Accounting.CorrectionRecord>>(
            ids.Select(id => ReadCorrection(connection, null, organisationId, id))
                .Where(correction => correction is not null)
                .Cast<Application.Accounting.CorrectionRecord>()
                .ToArray());
    }

    /// <summary>
    /// Shared body for credit notes and write-offs. It checks idempotency, revision and status,
    /// limits the amount to what is outstanding, posts the caller's ledger lines as a new entry,
    /// then updates draft, posted document, settlement projection and events. The correctionType
    /// string is compared with "CreditNote" and "WriteOff" directly, and is also used as the batch
    /// operation and the ledger source type.
    /// </summary>
    private Task<Application.Accounting.CorrectionRecord> ApplyCorrectionAdjustmentAsync(
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        int expectedRevision,
        decimal amount,
        IEnumerable<PostedLedgerEntryLine> ledgerLines,
        string? reference,
        UserId actorUserId,
        string? idempotencyKey,
        string correctionType,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        var normalizedIdempotencyKey = NormalizeIdempotencyKey(idempotencyKey);
        var idempotentCorrection = ReadIdempotentCorrection(
            connection,
            transaction,
            organisationId,
            normalizedIdempotencyKey);

        if (idempotentCorrection is not null)
        {
            transaction.Commit();
            return Task.FromResult(idempotentCorrection);
        }

        var source = ReadCorrectionDraft(
            connection,
            transaction,
            organisationId,
            sourceDraftId,
            expectedRevision);
        var settlement = ReadSettlementState(connection, transaction, organisationId, sourceDraftId)
            ?? CreateUnpaidSettlement(source);
        // Outstanding is gross minus paid, credited and written off, rounded to four places; for
        // example 110 − 50 − 0 − 20 = 40.
        var outstanding = RoundMoney(source.GrossTotal - settlement.PaidAmount - settlement.CreditedAmount - settlement.WrittenOffAmount);

        // Amounts must lie in (0, outstanding]. With 40 outstanding, 40 is accepted and 40.0001 or
        // 0 are refused before anything is written.
        if (amount <= 0m || amount > outstanding)
        {
            throw new ArgumentException("Correction amount must be greater than zero and cannot exceed the document amount due.");
        }

        var correctedAtUtc = DateTime.UtcNow;
        var postingBatchId = Guid.NewGuid();
        InsertPostingBatch(
            connection,
            transaction,
            postingBatchId,
            organisationId,
            sourceDraftId,
            correctionType,
            normalizedIdempotencyKey,
            correctedAtUtc);

        // The entry is tied to the source draft but typed with the correction type, which keeps it
        // out of the void lookup by document type.
        var correctionEntry = PostedLedgerEntry.Create(
            organisationId,
            sourceDraftId,
            AllocateNumber(connection, transaction, organisationId, JournalSequenceName, correctedAtUtc),
            correctedAtUtc,
            correctionType,
            reference,
            ledgerLines);
        InsertPostedLedgerEntry(connection, transaction, correctionEntry, postingBatchId);

        // Only the figure matching the correction type grows; the other is carried over unchanged.
        var creditedAmount = correctionType == "CreditNote"
            ? RoundMoney(settlement.CreditedAmount + amount)
            : settlement.CreditedAmount;
        var writtenOffAmount = correctionType == "WriteOff"
            ? RoundMoney(settlement.WrittenOffAmount + amount)
            : settlement.WrittenOffAmount;
        var dueAmount = RoundMoney(source.GrossTotal - settlement.PaidAmount - creditedAmount - writtenOffAmount);
        // Status choice, for example with gross 110: a credit note of 110 on an unpaid document
        // leaves 0 due, so Credited. A credit of 30 leaves 80 due with nothing paid, so
        // PartSettled. A write-off of 20 after 50 paid leaves 40 due, so PartPaid.
        var settlementStatus = dueAmount == 0m
            ? correctionType == "CreditNote" ? "Credited" : "WrittenOff"
            : settlement.PaidAmount > 0m ? "PartPaid" : "PartSettled";
        var fromStatus = source.Status;

        // The domain object receives all three running totals; its resulting status is what the
        // lifecycle event records as the to-status.
        source.ApplyAdjustedSettlement(settlement.PaidAmount, creditedAmount, writtenOffAmount, correctedAtUtc);
        UpdateDraft(connection, transaction, source, expectedRevision);
        UpdatePostedDocumentStatus(connection, transaction, organisationId, sourceDraftId, settlementStatus);

        // Gross total, paid amount and document type are kept from the earlier settlement; only
        // the adjusted figures, due amount, status and time change.
        var adjustedSettlement = settlement with
        {
            CreditedAmount = creditedAmount,
            WrittenOffAmount = writtenOffAmount,
            DueAmount = dueAmount,
            SettlementStatus = settlementStatus,
            UpdatedAtUtc = correctedAtUtc
        };
        UpsertSettlementState(connection, transaction, organisationId, adjustedSettlement);

        var correctionId = Guid.NewGuid();
        // The correction event stores only this call's amount, not the running total.
        InsertCorrectionEvent(
            connection,
            transaction,
            correctionId,
            organisationId,
            sourceDraftId,
            correctionEntry.Id,
            correctionType,
            amount,
            reference,
            actorUserId,
            correctedAtUtc);
        InsertLifecycleEvent(
            connection,
            transaction,
            organisationId,
            sourceDraftId.Value,
            source.DocumentType.ToString(),
            correctionType,
            actorUserId,
            fromStatus,
            source.Status,
            correctedAtUtc);
        InsertPostingValidationResult(
            connection,
            transaction,
            organisationId,
            sourceDraftId,
            postingBatchId,
            "Success",
            $"{correctionType} recorded with immutable ledger impact.",
            correctedAtUtc);
        InsertAuditEvent(
            connection,
            transaction,
            new AuditEvent(
                Guid.NewGuid(),
                organisationId,
                actorUserId,
                $"Document{correctionType}Recorded",
                source.DocumentType.ToString(),
                correctionId,
                1,
                correctedAtUtc));

        transaction.Commit();
        return Task.FromResult(new Application.Accounting.CorrectionRecord(
            correctionId,
            organisationId.Value,
            sourceDraftId.Value,
            correctionEntry.Id.Value,
            correctionType,
            amount,
            string.IsNullOrWhiteSpace(reference) ? null : reference.Trim(),
            correctedAtUtc,
            adjustedSettlement));
    }

    /// <summary>
    /// Lists the organisation's ledger entries in journal-number order, each loaded with its lines.
    /// </summary>
    public Task<IReadOnlyList<PostedLedgerEntry>> ListPostedLedgerEntriesAsync(
        OrganisationId organisationId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        using var command = CreateCommand(
            connection,
            null,
            """
            select LedgerEntryId
            from PostedLedgerEntry
            where OrganisationId = $org
            order by JournalNumber;
            """,
            ("$org", organisationId.Value));
        using var reader = command.ExecuteReader();

        var ids = new List<PostedLedgerEntryId>();
        while (reader.Read())
        {
            ids.Add(PostedLedgerEntryId.From(reader.GetGuid(0)));
        }
        reader.Close();

        return Task.FromResult<IReadOnlyList<PostedLedgerEntry>>(
            ids.Select(id => ReadPostedLedgerEntry(connection, null, organisationId, id))
                .Where(entry => entry is not null)
                .Cast<PostedLedgerEntry>()
                .ToArray());
    }

    /// <summary>
    /// Reads audit events for the organisation in time order straight from one query, without
    /// per-row follow-up reads.
    /// </summary>
    public Task<IReadOnlyList<AuditEvent>> ListAuditEventsAsync(
        OrganisationId organisationId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = OpenConnection();
        // Sorting on OccurredAtUtc text follows time order because FormatDate always writes the
        // same UTC round-trip layout.
        using var command = CreateCommand(
            connection,
            null,
            """
            select AuditEventId, OrganisationId, ActorUserId, Action, EntityType, EntityId, EntityRevision, OccurredAtUtc
            from PostingAuditEvent
            where OrganisationId = $org
            order by OccurredAtUtc;
            """,
            ("$org", organisationId.Value));
        using var reader = command.ExecuteReader();

        var records = new List<AuditEvent>();
        while (reader.Read())
        {
            records.Add(new AuditEvent(
                reader.GetGuid(0),
                OrganisationId.From(reader.GetGuid(1)),
                UserId.From(reader.GetGuid(2)),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetGuid(5),
                reader.GetInt32(6),
                ParseDate(reader.GetString(7))));
        }

        return Task.FromResult<IReadOnlyList<AuditEvent>>(records);
    }

    /// <summary>
    /// Upserts the constructor's membership. A new row gets the given role and status; an existing
    /// row for the same organisation and user keeps its role and takes only the new status. For
    /// example, a stored Owner seeded again with a different role stays Owner.
    /// </summary>
    private void SeedMembership(OrganisationMembership membership)
    {
        using var connection = OpenConnection();
        // Runs without a transaction, as a single statement.
        using var command = CreateCommand(
            connection,
            null,
            """
            insert into LocalOrganisationMembership (OrganisationId, UserId, Role, Status, CreatedAtUtc)
            values ($org, $user, $role, $status, $created)
            on conflict(OrganisationId, UserId) do update set
                Status = excluded.Status;
            """,
            ("$org", membership.OrganisationId.Value),
            ("$user", membership.UserId.Value),
            ("$role", membership.Role.ToString()),
            ("$status", membership.Status.ToString()),
            ("$created", FormatDate(DateTime.UtcNow)));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the file-wide operating mode from CompanyFile row 1, outside any transaction.
    /// </summary>
    private static JalsavoOperatingMode ReadOperatingMode(SqliteConnection connection)
    {
        using var command = CreateCommand(
            connection,
            null,
            """
            select OperatingMode
            from CompanyFile
            where CompanyFileId = 1
            limit 1;
            """);

        // An absent row, a NULL value or text that is not a JalsavoOperatingMode name all yield
        // CleanRoomManual.
        return Enum.TryParse<JalsavoOperatingMode>(command.ExecuteScalar()?.ToString(), out var value)
            ? value
            : JalsavoOperatingMode.CleanRoomManual;
    }

    /// <summary>
    /// Maps the organisation's CutoverState row to a record, or returns null when none exists; the
    /// accepted flag is stored as an integer, where any non-zero value reads as true.
    /// </summary>
    private static Application.Accounting.CutoverStateRecord? ReadCutoverState(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        OrganisationId organisationId)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            select OrganisationId, ConnectionMode, CutoverDateUtc, OpeningBalancesAccepted,
                   OpeningBalanceBasis, UpdatedAtUtc
            from CutoverState
            where OrganisationId = $org
            limit 1;
            """,
            ("$org", organisationId.Value));
        using var reader = command.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        return new Application.Accounting.CutoverStateRecord(
            reader.GetGuid(0),
            reader.GetString(1),
            reader.IsDBNull(2) ? null : ParseDate(reader.GetString(2)),
            reader.GetInt32(3) != 0,
            reader.IsDBNull(4) ? null : reader.GetString(4),
            ParseDate(reader.GetString(5)));
    }

    /// <summary>
    /// Inserts the cutover row or overwrites every column of the existing one, keyed by
    /// organisation, so the last write wins.
    /// </summary>
    private static void UpsertCutoverState(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Application.Accounting.CutoverStateRecord state)
    {
        // The accepted flag is written as 1 or 0, and a null cutover date or basis as SQL NULL.
        using var command = CreateCommand(
            connection,
            transaction,
            """
            insert into CutoverState (
                OrganisationId, ConnectionMode, CutoverDateUtc, OpeningBalancesAccepted,
                OpeningBalanceBasis, UpdatedAtUtc)
            values ($org, $mode, $cutover, $accepted, $basis, $updated)
            on conflict(OrganisationId) do update set
                ConnectionMode = excluded.ConnectionMode,
                CutoverDateUtc = excluded.CutoverDateUtc,
                OpeningBalancesAccepted = excluded.OpeningBalancesAccepted,
                OpeningBalanceBasis = excluded.OpeningBalanceBasis,
                UpdatedAtUtc = excluded.UpdatedAtUtc;
            """,
            ("$org", state.OrganisationId),
            ("$mode", state.ConnectionMode),
            ("$cutover", state.CutoverDateUtc is null ? DBNull.Value : FormatDate(state.CutoverDateUtc.Value)),
            ("$accepted", state.OpeningBalancesAccepted ? 1 : 0),
            ("$basis", (object?)state.OpeningBalanceBasis ?? DBNull.Value),
            ("$updated", FormatDate(state.UpdatedAtUtc)));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the member's role when an Active row exists and its text parses as a
    /// JalsavoUserRole; otherwise null, which callers treat as access denied.
    /// </summary>
    private static JalsavoUserRole? ReadMembershipRole(
        SqliteConnection connection,
        OrganisationId organisationId,
        UserId userId,
        SqliteTransaction? transaction = null)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            select Role
            from LocalOrganisationMembership
            where OrganisationId = $org
              and UserId = $user
              and Status = 'Active'
            limit 1;
            """,
            ("$org", organisationId.Value),
            ("$user", userId.Value));

        // Enum.TryParse also accepts numeric text, so a stored value such as "2" parses to
        // whichever role has that underlying number.
        return Enum.TryParse<JalsavoUserRole>(command.ExecuteScalar()?.ToString(), out var role)
            ? role
            : null;
    }

    /// <summary>
    /// Every public method calls this once and disposes the connection when it returns; nothing is
    /// pooled or kept at class level here.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        return EncryptedSqliteConnectionFactory.Open(_databasePath);
    }

    /// <summary>
    /// Writes one contact row from the domain object, storing a null email as SQL NULL and
    /// timestamps through FormatDate.
    /// </summary>
    private static void InsertContact(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Contact contact)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            insert into LocalContact (ContactId, OrganisationId, DisplayName, Email, Revision, CreatedAtUtc, UpdatedAtUtc)
            values ($id, $org, $name, $email, $revision, $created, $updated);
            """,
            ("$id", contact.Id.Value),
            ("$org", contact.OrganisationId.Value),
            ("$name", contact.DisplayName),
            ("$email", (object?)contact.Email ?? DBNull.Value),
            ("$revision", contact.Revision),
            ("$created", FormatDate(contact.CreatedAtUtc)),
            ("$updated", FormatDate(contact.UpdatedAtUtc)));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Rebuilds a contact through the domain's Rehydrate method, matching on both contact id and
    /// organisation so a contact cannot be read across organisations.
    /// </summary>
    private static Contact? ReadContact(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        OrganisationId organisationId,
        ContactId contactId)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            select ContactId, OrganisationId, DisplayName, Email, Revision, CreatedAtUtc, UpdatedAtUtc
            from LocalContact
            where ContactId = $id and OrganisationId = $org
            limit 1;
            """,
            ("$id", contactId.Value),
            ("$org", organisationId.Value));
        using var reader = command.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        return Contact.Rehydrate(
            ContactId.From(reader.GetGuid(0)),
            OrganisationId.From(reader.GetGuid(1)),
            reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetString(3),
            reader.GetInt32(4),
            ParseDate(reader.GetString(5)),
            ParseDate(reader.GetString(6)));
    }

    /// <summary>
    /// Writes the draft header and then its lines. Totals are stored as invariant decimal text, and
    /// the two dates as "yyyy-MM-dd" text or NULL.
    /// </summary>
    private static void InsertDraft(
        SqliteConnection connection,
        SqliteTransaction transaction,
        DraftAccountingDocument draft)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            insert into AccountingDraftDocument (
                DraftId, OrganisationId, DocumentType, ContactId, Status, Reference, DocumentNumber, CurrencyCode,
                TransactionDate, DueDate, NetTotal, TaxTotal, GrossTotal, Revision, CreatedAtUtc, UpdatedAtUtc)
            values (
                $id, $org, $type, $contact, $status, $reference, $number, $currency,
                $transactionDate, $dueDate, $net, $tax, $gross, $revision, $created, $updated);
            """,
            ("$id", draft.Id.Value),
            ("$org", draft.OrganisationId.Value),
            ("$type", draft.DocumentType.ToString()),
            ("$contact", draft.ContactId.HasValue ? draft.ContactId.Value.Value : DBNull.Value),
            ("$status", draft.Status),
            ("$reference", (object?)draft.Reference ?? DBNull.Value),
            ("$number", (object?)draft.DocumentNumber ?? DBNull.Value),
            ("$currency", draft.CurrencyCode),
            ("$transactionDate", draft.TransactionDate?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value),
            ("$dueDate", draft.DueDate?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value),
            ("$net", FormatDecimal(draft.NetTotal)),
            ("$tax", FormatDecimal(draft.TaxTotal)),
            ("$gross", FormatDecimal(draft.GrossTotal)),
            ("$revision", draft.Revision),
            ("$created", FormatDate(draft.CreatedAtUtc)),
            ("$updated", FormatDate(draft.UpdatedAtUtc)));

        command.ExecuteNonQuery();
        // For a new draft the delete inside finds nothing, so this just inserts the lines numbered
        // from 1.
        ReplaceDraftLines(connection, transaction, draft);
    }

    /// <summary>
    /// Persists the whole draft header under an optimistic-concurrency guard: the row is updated
    /// only if its stored revision still equals expectedRevision, and zero matched rows raise a
    /// conflict. Every draft-changing method in this class saves through here.
    /// </summary>
    private static void UpdateDraft(
        SqliteConnection connection,
        SqliteTransaction transaction,
        DraftAccountingDocument draft,
        int expectedRevision)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            update AccountingDraftDocument
            set ContactId = $contact,
                Status = $status,
                Reference = $reference,
                DocumentNumber = $number,
                CurrencyCode = $currency,
                TransactionDate = $transactionDate,
                DueDate = $dueDate,
                NetTotal = $net,
                TaxTotal = $tax,
                GrossTotal = $gross,
                Revision = $revision,
                UpdatedAtUtc = $updated
            where DraftId = $id
              and OrganisationId = $org
              and Revision = $expectedRevision;
            """,
            ("$contact", draft.ContactId.HasValue ? draft.ContactId.Value.Value : DBNull.Value),
            ("$status", draft.Status),
            ("$reference", (object?)draft.Reference ?? DBNull.Value),
            ("$number", (object?)draft.DocumentNumber ?? DBNull.Value),
            ("$currency", draft.CurrencyCode),
            ("$transactionDate", draft.TransactionDate?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value),
            ("$dueDate", draft.DueDate?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value),
            ("$net", FormatDecimal(draft.NetTotal)),
            ("$tax", FormatDecimal(draft.TaxTotal)),
            ("$gross", FormatDecimal(draft.GrossTotal)),
            ("$revision", draft.Revision),
            ("$updated", FormatDate(draft.UpdatedAtUtc)),
            ("$id", draft.Id.Value),
            ("$org", draft.OrganisationId.Value),
            ("$expectedRevision", expectedRevision));

        // The conflict reports the expected revision and the in-memory revision the caller was
        // trying to save.
        if (command.ExecuteNonQuery() == 0)
        {
            throw new Application.Common.ConcurrencyConflictException(expectedRevision, draft.Revision);
        }
    }

    /// <summary>
    /// Replaces all of a draft's lines: deletes them, then inserts the current ones with new row
    /// ids and line numbers 1..n.
    /// </summary>
    private static void ReplaceDraftLines(
        SqliteConnection connection,
        SqliteTransaction transaction,
        DraftAccountingDocument draft)
    {
        // Removing first means lines absent from the new set disappear, and reordering is captured
        // by fresh line numbers.
        using var delete = CreateCommand(
            connection,
            transaction,
            "delete from AccountingDraftLine where DraftId = $id;",
            ("$id", draft.Id.Value));
        delete.ExecuteNonQuery();

        // The index is zero-based while LineNumber is one-based; ReadDraftLines orders by this
        // number to give back the same order.
        for (var index = 0; index < draft.Lines.Count; index++)
        {
            var line = draft.Lines[index];
            using var insert = CreateCommand(
                connection,
                transaction,
                """
                insert into AccountingDraftLine (
                    DraftLineId, DraftId, LineNumber, Description, AccountCode, Quantity, UnitAmount, TaxAmount)
                values ($id, $draft, $lineNumber, $description, $account, $quantity, $unit, $tax);
                """,
                ("$id", Guid.NewGuid()),
                ("$draft", draft.Id.Value),
                ("$lineNumber", index + 1),
                ("$description", line.Description),
                ("$account", line.AccountCode),
                ("$quantity", FormatDecimal(line.Quantity)),
                ("$unit", FormatDecimal(line.UnitAmount)),
                ("$tax", FormatDecimal(line.TaxAmount)));

            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Loads one draft header and its lines. The organisation id supplied by the caller, not the
    /// stored column, is handed to Rehydrate, since the WHERE clause already requires them to be
    /// equal.
    /// </summary>
    private static DraftAccountingDocument? ReadDraft(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        OrganisationId organisationId,
        DraftAccountingDocumentId draftId)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            select DraftId, OrganisationId, DocumentType, ContactId, Status, Reference, DocumentNumber, CurrencyCode,
                   TransactionDate, DueDate, Revision, CreatedAtUtc, UpdatedAtUtc
            from AccountingDraftDocument
            where DraftId = $id and OrganisationId = $org
            limit 1;
            """,
            ("$id", draftId.Value),
            ("$org", organisationId.Value));
        using var reader = command.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        var id = DraftAccountingDocumentId.From(reader.GetGuid(0));
        // Enum.Parse throws on an unknown type name, so a row with an unrecognised document type
        // fails the read rather than returning null.
        var documentType = Enum.Parse<AccountingDocumentType>(reader.GetString(2));
        var contactId = reader.IsDBNull(3) ? (ContactId?)null : ContactId.From(reader.GetGuid(3));
        var status = reader.GetString(4);
        var draftReference = reader.IsDBNull(5) ? null : reader.GetString(5);
        var documentNumber = reader.IsDBNull(6) ? null : reader.GetString(6);
        var currencyCode = reader.GetString(7);
        var transactionDate = reader.IsDBNull(8) ? (DateOnly?)null : DateOnly.Parse(reader.GetString(8));
        var dueDate = reader.IsDBNull(9) ? (DateOnly?)null : DateOnly.Parse(reader.GetString(9));
        var revision = reader.GetInt32(10);
        var createdAtUtc = ParseDate(reader.GetString(11));
        var updatedAtUtc = ParseDate(reader.GetString(12));
        // Header values are copied into locals and the reader is closed before the line query runs
        // on the same connection and transaction.
        reader.Close();

        return DraftAccountingDocument.Rehydrate(
            id,
            organisationId,
            documentType,
            contactId,
            draftReference,
            documentNumber,
            currencyCode,
            ReadDraftLines(connection, transaction, id),
            revision,
            createdAtUtc,
            updatedAtUtc,
            transactionDate,
            dueDate,
            status);
    }

    /// <summary>
    /// Returns a draft's lines in LineNumber order, parsing quantities and amounts from invariant
    /// decimal text; a draft with no lines yields an empty list.
    /// </summary>
    private static IReadOnlyList<DraftAccountingDocumentLine> ReadDraftLines(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        DraftAccountingDocumentId draftId)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            select Description, AccountCode, Quantity, UnitAmount, TaxAmount
            from AccountingDraftLine
            where DraftId = $id
            order by LineNumber;
            """,
            ("$id", draftId.Value));
        using var reader = command.ExecuteReader();

        var lines = new List<DraftAccountingDocumentLine>();
        while (reader.Read())
        {
            lines.Add(new DraftAccountingDocumentLine(
                reader.GetString(0),
                reader.GetString(1),
                ParseDecimal(reader.GetString(2)),
                ParseDecimal(reader.GetString(3)),
                ParseDecimal(reader.GetString(4))));
        }

        return lines;
    }

    /// <summary>
    /// Finds the ledger entry written by an earlier call with the same key. A null key returns null
    /// at once, so requests without keys are never deduplicated.
    /// </summary>
    private static PostedLedgerEntry? ReadIdempotentLedgerEntry(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        OrganisationId organisationId,
        string? idempotencyKey)
    {
        if (idempotencyKey is null)
        {
            return null;
        }

        // Matches any batch in the organisation with this key, whatever its operation, and takes
        // the lowest journal number if the batch holds several entries.
        using var command = CreateCommand(
            connection,
            transaction,
            """
            select e.LedgerEntryId
            from PostingBatch b
            join PostedLedgerEntry e on e.PostingBatchId = b.PostingBatchId
            where b.OrganisationId = $org
              and b.IdempotencyKey = $key
            order by e.JournalNumber
            limit 1;
            """,
            ("$org", organisationId.Value),
            ("$key", idempotencyKey));

        var value = command.ExecuteScalar();
        return value is null || value == DBNull.Value
            ? null
            : ReadPostedLedgerEntry(
                connection,
                transaction,
                organisationId,
                PostedLedgerEntryId.From(Guid.Parse(value.ToString()!)));
    }

    /// <summary>
    /// Finds an earlier payment with the same key through the key stored on the Payment row itself,
    /// not through the posting batch.
    /// </summary>
    private static Application.Accounting.PaymentRecord? ReadIdempotentPayment(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        OrganisationId organisationId,
        string? idempotencyKey)
    {
        if (idempotencyKey is null)
        {
            return null;
        }

        using var command = CreateCommand(
            connection,
            transaction,
            """
            select PaymentId
            from Payment
            where OrganisationId = $org
              and IdempotencyKey = $key
            limit 1;
            """,
            ("$org", organisationId.Value),
            ("$key", idempotencyKey));

        var value = command.ExecuteScalar();
        return value is null || value == DBNull.Value
            ? null
            : ReadPayment(connection, transaction, organisationId, Guid.Parse(value.ToString()!));
    }

    /// <summary>
    /// Finds an earlier credit note, write-off or void with the same key by joining the correction
    /// event to its ledger entry and that entry's batch.
    /// </summary>
    private static Application.Accounting.CorrectionRecord? ReadIdempotentCorrection(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        OrganisationId organisationId,
        string? idempotencyKey)
    {
        if (idempotencyKey is null)
        {
            return null;
        }

        // Only keys whose batch produced a correction event match here, so a key used for a plain
        // posting does not return a correction.
        using var command = CreateCommand(
            connection,
            transaction,
            """
            select c.CorrectionEventId
            from CorrectionEvent c
            join PostedLedgerEntry e on e.LedgerEntryId = c.LedgerEntryId
            join PostingBatch b on b.PostingBatchId = e.PostingBatchId
            where c.OrganisationId = $org
              and b.IdempotencyKey = $key
            limit 1;
            """,
            ("$org", organisationId.Value),
            ("$key", idempotencyKey));

        var value = command.ExecuteScalar();
        return value is null || value == DBNull.Value
            ? null
            : ReadCorrection(connection, transaction, organisationId, Guid.Parse(value.ToString()!));
    }

    /// <summary>
    /// Writes the batch row that groups an operation's ledger entries and carries its idempotency
    /// key; the draft id is NULL for reversals and opening balances.
    /// </summary>
    private static void InsertPostingBatch(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid postingBatchId,
        OrganisationId organisationId,
        DraftAccountingDocumentId? sourceDraftId,
        string operation,
        string? idempotencyKey,
        DateTime createdAtUtc)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            insert into PostingBatch (PostingBatchId, OrganisationId, SourceDraftId, Operation, IdempotencyKey, CreatedAtUtc)
            values ($id, $org, $draft, $operation, $key, $created);
            """,
            ("$id", postingBatchId),
            ("$org", organisationId.Value),
            ("$draft", sourceDraftId.HasValue ? sourceDraftId.Value.Value : DBNull.Value),
            ("$operation", operation),
            ("$key", (object?)idempotencyKey ?? DBNull.Value),
            ("$created", FormatDate(createdAtUtc)));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the next number in a named per-organisation sequence and stores the one after it.
    /// With no row, it returns 1 and stores 2; the next call returns 2 and stores 3. Because the
    /// read and the write share the caller's transaction, a rollback puts the counter back.
    /// </summary>
    private static int AllocateNumber(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OrganisationId organisationId,
        string sequenceName,
        DateTime updatedAtUtc)
    {
        using var read = CreateCommand(
            connection,
            transaction,
            """
            select NextValue
            from NumberSequence
            where OrganisationId = $org and SequenceName = $sequence
            limit 1;
            """,
            ("$org", organisationId.Value),
            ("$sequence", sequenceName));
        var currentValue = read.ExecuteScalar();
        // An absent row or NULL value starts the sequence at 1.
        var number = currentValue is null || currentValue == DBNull.Value
            ? 1
            : Convert.ToInt32(currentValue, System.Globalization.CultureInfo.InvariantCulture);

        // Insert-or-update keyed by organisation and sequence name writes number + 1, so the same
        // statement both creates and advances the counter.
        using var write = CreateCommand(
            connection,
            transaction,
            """
            insert into NumberSequence (OrganisationId, SequenceName, NextValue, UpdatedAtUtc)
            values ($org, $sequence, $nextValue, $updated)
            on conflict(OrganisationId, SequenceName) do update set
                NextValue = excluded.NextValue,
                UpdatedAtUtc = excluded.UpdatedAtUtc;
            """,
            ("$org", organisationId.Value),
            ("$sequence", sequenceName),
            ("$nextValue", number + 1),
            ("$updated", FormatDate(updatedAtUtc)));
        write.ExecuteNonQuery();

        return number;
    }

    /// <summary>
    /// Draws from the sequence named after the document type and formats the result; for example
    /// the fifth sales invoice number is "INV-000005".
    /// </summary>
    private static string AllocateDocumentNumber(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OrganisationId organisationId,
        AccountingDocumentType documentType,
        DateTime updatedAtUtc)
    {
        return FormatDocumentNumber(documentType, AllocateNumber(connection, transaction, organisationId, GetDocumentSequenceName(documentType), updatedAtUtc));
    }

    /// <summary>
    /// Sequence names equal the enum names for all three listed types, and any other type falls
    /// back to its own name, so each document type has its own counter.
    /// </summary>
    private static string GetDocumentSequenceName(AccountingDocumentType documentType)
    {
        return documentType switch
        {
            AccountingDocumentType.SalesInvoice => "SalesInvoice",
            AccountingDocumentType.PurchaseBill => "PurchaseBill",
            AccountingDocumentType.ManualJournal => "ManualJournal",
            _ => documentType.ToString()
        };
    }

    /// <summary>
    /// Pads to at least six digits: 42 becomes "INV-000042", while 1234567 keeps all seven digits.
    /// Unlisted types use their upper-cased enum name as the prefix.
    /// </summary>
    private static string FormatDocumentNumber(AccountingDocumentType documentType, int number)
    {
        return documentType switch
        {
            AccountingDocumentType.SalesInvoice => $"INV-{number:000000}",
            AccountingDocumentType.PurchaseBill => $"BILL-{number:000000}",
            AccountingDocumentType.ManualJournal => $"MJ-{number:000000}",
            _ => $"{documentType.ToString().ToUpperInvariant()}-{number:000000}"
        };
    }

    /// <summary>
    /// Turns user action text into a canonical action name. Blank text throws; "approve",
    /// "approved" and "authorised" in any case become "Authorise"; "mark-sent" becomes "MarkSent";
    /// any other text is trimmed and gets only its first character upper-cased, so "submit" becomes
    /// "Submit" and "markSent" becomes "MarkSent".
    /// </summary>
    private static string NormalizeLifecycleAction(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Lifecycle action is required.", nameof(value));
        }

        var normalized = value.Trim();
        // The default branch changes only the first letter, so "ARCHIVE" stays "ARCHIVE" and later
        // fails the caller's switch; a one-character value such as "a" becomes "A".
        return normalized switch
        {
            var item when string.Equals(item, "approve", StringComparison.OrdinalIgnoreCase)
                || string.Equals(item, "approved", StringComparison.OrdinalIgnoreCase)
                || string.Equals(item, "authorised", StringComparison.OrdinalIgnoreCase) => "Authorise",
            var item when item.Equals("mark-sent", StringComparison.OrdinalIgnoreCase) => "MarkSent",
            _ => normalized[..1].ToUpperInvariant() + normalized[1..]
        };
    }

    /// <summary>
    /// Writes the posted-document row with status "Posted", the draft's totals and a JSON snapshot
    /// of the draft record. When the draft has no document number, the journal number as invariant
    /// text is stored in its place.
    /// </summary>
    private static void InsertPostedDocument(
        SqliteConnection connection,
        SqliteTransaction transaction,
        DraftAccountingDocument draft,
        Guid postingBatchId,
        int journalNumber,
        DateTime postedAtUtc)
    {
        // Serialises the application-layer record built from the draft, so the snapshot's shape
        // follows that record type rather than the table columns.
        var snapshotJson = System.Text.Json.JsonSerializer.Serialize(
            Application.Accounting.DraftAccountingDocumentRecord.FromDomain(draft));
        using var command = CreateCommand(
            connection,
            transaction,
            """
            insert into PostedDocument (
                PostedDocumentId, OrganisationId, SourceDraftId, PostingBatchId, DocumentType, DocumentNumber,
                Status, Reference, CurrencyCode, NetTotal, TaxTotal, GrossTotal, SnapshotJson, PostedAtUtc)
            values (
                $id, $org, $draft, $batch, $type, $number,
                $status, $reference, $currency, $net, $tax, $gross, $snapshot, $posted);
            """,
            ("$id", Guid.NewGuid()),
            ("$org", draft.OrganisationId.Value),
            ("$draft", draft.Id.Value),
            ("$batch", postingBatchId),
            ("$type", draft.DocumentType.ToString()),
            ("$number", draft.DocumentNumber ?? journalNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("$status", "Posted"),
            ("$reference", (object?)draft.Reference ?? DBNull.Value),
            ("$currency", draft.CurrencyCode),
            ("$net", FormatDecimal(draft.NetTotal)),
            ("$tax", FormatDecimal(draft.TaxTotal)),
            ("$gross", FormatDecimal(draft.GrossTotal)),
            ("$snapshot", snapshotJson),
            ("$posted", FormatDate(postedAtUtc)));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes a ledger entry header tied to its batch and then its lines; source draft and reversed
    /// entry are stored as NULL when absent.
    /// </summary>
    private static void InsertPostedLedgerEntry(
        SqliteConnection connection,
        SqliteTransaction transaction,
        PostedLedgerEntry entry,
        Guid postingBatchId)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            insert into PostedLedgerEntry (
                LedgerEntryId, OrganisationId, PostingBatchId, SourceDraftId, ReversesLedgerEntryId,
                JournalNumber, PostedAtUtc, SourceType, Reference)
            values ($id, $org, $batch, $draft, $reverses, $journal, $posted, $type, $reference);
            """,
            ("$id", entry.Id.Value),
            ("$org", entry.OrganisationId.Value),
            ("$batch", postingBatchId),
            ("$draft", entry.SourceDraftId.HasValue ? entry.SourceDraftId.Value.Value : DBNull.Value),
            ("$reverses", entry.ReversesLedgerEntryId.HasValue ? entry.ReversesLedgerEntryId.Value.Value : DBNull.Value),
            ("$journal", entry.JournalNumber),
            ("$posted", FormatDate(entry.PostedAtUtc)),
            ("$type", entry.SourceType),
            ("$reference", (object?)entry.Reference ?? DBNull.Value));

        command.ExecuteNonQuery();
        // Lines are written after the header within the same transaction, so an entry is never
        // committed without them.
        InsertPostedLedgerLines(connection, transaction, entry);
    }

    /// <summary>
    /// Writes each ledger line with a new row id and a one-based line number matching the entry's
    /// list order; amounts are stored as invariant decimal text.
    /// </summary>
    private static void InsertPostedLedgerLines(
        SqliteConnection connection,
        SqliteTransaction transaction,
        PostedLedgerEntry entry)
    {
        for (var index = 0; index < entry.Lines.Count; index++)
        {
            var line = entry.Lines[index];
            using var command = CreateCommand(
                connection,
                transaction,
                """
                insert into PostedLedgerLine (
                    LedgerLineId, LedgerEntryId, LineNumber, AccountCode, AccountName, Description, Amount)
                values ($id, $entry, $lineNumber, $account, $accountName, $description, $amount);
                """,
                ("$id", Guid.NewGuid()),
                ("$entry", entry.Id.Value),
                ("$lineNumber", index + 1),
                ("$account", line.AccountCode),
                ("$accountName", line.AccountName),
                ("$description", line.Description),
                ("$amount", FormatDecimal(line.Amount)));

            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes the payment header, including the idempotency key that ReadIdempotentPayment later
    /// matches on; a null reference or key is stored as SQL NULL.
    /// </summary>
    private static void InsertPayment(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid paymentId,
        OrganisationId organisationId,
        PostedLedgerEntryId ledgerEntryId,
        string paymentType,
        DateTime paymentDateUtc,
        string bankAccountCode,
        string? reference,
        decimal amount,
        string? idempotencyKey,
        DateTime createdAtUtc)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            insert into Payment (
                PaymentId, OrganisationId, LedgerEntryId, PaymentType, PaymentDateUtc,
                BankAccountCode, Reference, Amount, IdempotencyKey, CreatedAtUtc)
            values (
                $id, $org, $entry, $type, $date,
                $bank, $reference, $amount, $key, $created);
            """,
            ("$id", paymentId),
            ("$org", organisationId.Value),
            ("$entry", ledgerEntryId.Value),
            ("$type", paymentType),
            ("$date", FormatDate(paymentDateUtc)),
            ("$bank", bankAccountCode),
            ("$reference", (object?)reference ?? DBNull.Value),
            ("$amount", FormatDecimal(amount)),
            ("$key", (object?)idempotencyKey ?? DBNull.Value),
            ("$created", FormatDate(createdAtUtc)));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes one allocation row linking a payment to one document with the amount applied to it.
    /// </summary>
    private static void InsertPaymentAllocation(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid allocationId,
        Guid paymentId,
        DraftAccountingDocumentId sourceDraftId,
        decimal amount,
        DateTime allocatedAtUtc)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            insert into PaymentAllocation (
                PaymentAllocationId, PaymentId, SourceDraftId, Amount, AllocatedAtUtc)
            values ($id, $payment, $draft, $amount, $allocated);
            """,
            ("$id", allocationId),
            ("$payment", paymentId),
            ("$draft", sourceDraftId.Value),
            ("$amount", FormatDecimal(amount)),
            ("$allocated", FormatDate(allocatedAtUtc)));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Appends an allocation event for one document, with an empty JSON object as its payload.
    /// </summary>
    private static void InsertAllocationEvent(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OrganisationId organisationId,
        Guid paymentId,
        DraftAccountingDocumentId sourceDraftId,
        string eventType,
        UserId actorUserId,
        decimal amount,
        DateTime occurredAtUtc)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            insert into AllocationEvent (
                AllocationEventId, OrganisationId, PaymentId, SourceDraftId, EventType,
                ActorUserId, Amount, OccurredAtUtc, PayloadJson)
            values ($id, $org, $payment, $draft, $event, $actor, $amount, $occurred, $payload);
            """,
            ("$id", Guid.NewGuid()),
            ("$org", organisationId.Value),
            ("$payment", paymentId),
            ("$draft", sourceDraftId.Value),
            ("$event", eventType),
            ("$actor", actorUserId.Value),
            ("$amount", FormatDecimal(amount)),
            ("$occurred", FormatDate(occurredAtUtc)),
            ("$payload", "{}"));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Loads a payment, its allocations and the current settlement state of each allocated
    /// document. The settlements reflect the present state of those documents, not their state when
    /// the payment was made.
    /// </summary>
    private static Application.Accounting.PaymentRecord? ReadPayment(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        OrganisationId organisationId,
        Guid paymentId)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            select PaymentId, OrganisationId, LedgerEntryId, PaymentType, PaymentDateUtc,
                   BankAccountCode, Reference, Amount, CreatedAtUtc
            from Payment
            where PaymentId = $id and OrganisationId = $org
            limit 1;
            """,
            ("$id", paymentId),
            ("$org", organisationId.Value));
        using var reader = command.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        var id = reader.GetGuid(0);
        var ledgerEntryId = reader.GetGuid(2);
        var paymentType = reader.GetString(3);
        var paymentDateUtc = ParseDate(reader.GetString(4));
        var bankAccountCode = reader.GetString(5);
        var paymentReference = reader.IsDBNull(6) ? null : reader.GetString(6);
        var amount = ParseDecimal(reader.GetString(7));
        var createdAtUtc = ParseDate(reader.GetString(8));
        reader.Close();

        // Allocations are read after the payment reader is closed, and in allocation-time order.
        var allocations = ReadPaymentAllocations(connection, transaction, paymentId);
        // Documents without a settlement row are skipped, and a document allocated more than once
        // appears only once, keeping the first record.
        var settlements = allocations
            .Select(allocation => ReadSettlementState(
                connection,
                transaction,
                organisationId,
                DraftAccountingDocumentId.From(allocation.SourceDraftId)))
            .Where(settlement => settlement is not null)
            .Cast<Application.Accounting.SettlementStateRecord>()
            .GroupBy(settlement => settlement.SourceDraftId)
            .Select(group => group.First())
            .ToArray();

        return new Application.Accounting.PaymentRecord(
            id,
            organisationId.Value,
            ledgerEntryId,
            paymentType,
            paymentDateUtc,
            bankAccountCode,
            paymentReference,
            amount,
            createdAtUtc,
            allocations,
            settlements);
    }

    /// <summary>
    /// Returns a payment's allocations ordered by time, with the allocation id breaking ties
    /// between rows with the same timestamp.
    /// </summary>
    private static IReadOnlyList<Application.Accounting.PaymentAllocationRecord> ReadPaymentAllocations(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        Guid paymentId)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            select PaymentAllocationId, PaymentId, SourceDraftId, Amount, AllocatedAtUtc
            from PaymentAllocation
            where PaymentId = $payment
            order by AllocatedAtUtc, PaymentAllocationId;
            """,
            ("$payment", paymentId));
        using var reader = command.ExecuteReader();

        var allocations = new List<Application.Accounting.PaymentAllocationRecord>();
        while (reader.Read())
        {
            allocations.Add(new Application.Accounting.PaymentAllocationRecord(
                reader.GetGuid(0),
                reader.GetGuid(1),
                reader.GetGuid(2),
                ParseDecimal(reader.GetString(3)),
                ParseDate(reader.GetString(4))));
        }

        return allocations;
    }

    /// <summary>
    /// Loads one ledger entry with its lines, scoped to the organisation; returns null when no row
    /// matches.
    /// </summary>
    private static PostedLedgerEntry? ReadPostedLedgerEntry(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        OrganisationId organisationId,
        PostedLedgerEntryId ledgerEntryId)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            select LedgerEntryId, OrganisationId, SourceDraftId, ReversesLedgerEntryId,
                   JournalNumber, PostedAtUtc, SourceType, Reference
            from PostedLedgerEntry
            where LedgerEntryId = $id and OrganisationId = $org
            limit 1;
            """,
            ("$id", ledgerEntryId.Value),
            ("$org", organisationId.Value));
        using var reader = command.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        var id = PostedLedgerEntryId.From(reader.GetGuid(0));
        var sourceDraftId = reader.IsDBNull(2) ? (DraftAccountingDocumentId?)null : DraftAccountingDocumentId.From(reader.GetGuid(2));
        var reverses = reader.IsDBNull(3) ? (PostedLedgerEntryId?)null : PostedLedgerEntryId.From(reader.GetGuid(3));
        var journalNumber = reader.GetInt32(4);
        var postedAtUtc = ParseDate(reader.GetString(5));
        var sourceType = reader.GetString(6);
        var postingReference = reader.IsDBNull(7) ? null : reader.GetString(7);
        // Header values are copied out and the reader closed before the line query runs.
        reader.Close();

        return PostedLedgerEntry.Rehydrate(
            id,
            organisationId,
            sourceDraftId,
            reverses,
            journalNumber,
            postedAtUtc,
            sourceType,
            postingReference,
            ReadPostedLedgerLines(connection, transaction, id));
    }

    /// <summary>
    /// Finds the earliest non-reversal ledger entry for a document with the given source type, used
    /// by voiding to locate the document's own posting entry.
    /// </summary>
    private static PostedLedgerEntry? ReadPostedLedgerEntryBySourceDraft(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        string sourceType)
    {
        // Filtering on ReversesLedgerEntryId being NULL keeps reversal entries, which may copy the
        // source draft id, out of the match.
        using var command = CreateCommand(
            connection,
            transaction,
            """
            select LedgerEntryId
            from PostedLedgerEntry
            where OrganisationId = $org
              and SourceDraftId = $draft
              and SourceType = $type
              and ReversesLedgerEntryId is null
            order by JournalNumber
            limit 1;
            """,
            ("$org", organisationId.Value),
            ("$draft", sourceDraftId.Value),
            ("$type", sourceType));
        var value = command.ExecuteScalar();

        return value is null || value == DBNull.Value
            ? null
            : ReadPostedLedgerEntry(
                connection,
                transaction,
                organisationId,
                PostedLedgerEntryId.From(Guid.Parse(value.ToString()!)));
    }

    /// <summary>
    /// Returns a ledger entry's lines in LineNumber order; account code, account name and
    /// description are read as non-null text.
    /// </summary>
    private static IReadOnlyList<PostedLedgerEntryLine> ReadPostedLedgerLines(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        PostedLedgerEntryId ledgerEntryId)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            select AccountCode, AccountName, Description, Amount
            from PostedLedgerLine
            where LedgerEntryId = $id
            order by LineNumber;
            """,
            ("$id", ledgerEntryId.Value));
        using var reader = command.ExecuteReader();

        var lines = new List<PostedLedgerEntryLine>();
        while (reader.Read())
        {
            lines.Add(new PostedLedgerEntryLine(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                ParseDecimal(reader.GetString(3))));
        }

        return lines;
    }

    /// <summary>
    /// Reports whether any ledger entry in the organisation points back at the given entry as its
    /// reversal.
    /// </summary>
    private static bool HasReversal(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        OrganisationId organisationId,
        PostedLedgerEntryId ledgerEntryId)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            select count(*)
            from PostedLedgerEntry
            where OrganisationId = $org
              and ReversesLedgerEntryId = $id;
            """,
            ("$org", organisationId.Value),
            ("$id", ledgerEntryId.Value));

        return Convert.ToInt32(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) > 0;
    }

    private static decimal ReadPaidAmount(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            select PaidAmount
            from SettlementStateProjection
            where OrganisationId = $org and SourceDraftId = $draft
            limit 1;
            """,
            ("$org", organisationId.Value),
            ("$draft", sourceDraftId.Value));
        var value = command.ExecuteScalar();

        return value is null || value == DBNull.Value
            ? 0m
            : ParseDecimal(value.ToString() ?? "0");
    }

    /// <summary>
    /// Maps the settlement projection row for a document, with amounts parsed from invariant
    /// decimal text; returns null when no payment or correction has touched the document.
    /// </summary>
    private static Application.Accounting.SettlementStateRecord? ReadSettlementState(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            select SourceDraftId, DocumentType, GrossTotal, PaidAmount, CreditedAmount,
                   WrittenOffAmount, DueAmount, SettlementStatus, UpdatedAtUtc
            from SettlementStateProjection
            where OrganisationId = $org and SourceDraftId = $draft
            limit 1;
            """,
            ("$org", organisationId.Value),
            ("$draft", sourceDraftId.Value));
        using var reader = command.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        return new Application.Accounting.SettlementStateRecord(
            reader.GetGuid(0),
            reader.GetString(1),
            ParseDecimal(reader.GetString(2)),
            ParseDecimal(reader.GetString(3)),
            ParseDecimal(reader.GetString(4)),
            ParseDecimal(reader.GetString(5)),
            ParseDecimal(reader.GetString(6)),
            reader.GetString(7),
            ParseDate(reader.GetString(8)));
    }

    /// <summary>
    /// Builds an in-memory settlement for a document with no projection row: nothing paid, credited
    /// or written off, the full gross total due, status "Unpaid", and the draft's last update time.
    /// It is not written until a caller upserts it.
    /// </summary>
    private static Application.Accounting.SettlementStateRecord CreateUnpaidSettlement(DraftAccountingDocument draft)
    {
        return new Application.Accounting.SettlementStateRecord(
            draft.Id.Value,
            draft.DocumentType.ToString(),
            draft.GrossTotal,
            0m,
            0m,
            0m,
            draft.GrossTotal,
            "Unpaid",
            draft.UpdatedAtUtc);
    }

    /// <summary>
    /// Inserts or updates a document's settlement row keyed by draft id.
    /// </summary>
    private static void UpsertSettlementState(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OrganisationId organisationId,
        Application.Accounting.SettlementStateRecord settlement)
    {
        // On conflict only the moving figures, status and time are replaced; the first insert's
        // organisation, document type and gross total stay as they were.
        using var command = CreateCommand(
            connection,
            transaction,
            """
            insert into SettlementStateProjection (
                SourceDraftId, OrganisationId, DocumentType, GrossTotal, PaidAmount,
                CreditedAmount, WrittenOffAmount, DueAmount, SettlementStatus, UpdatedAtUtc)
            values (
                $draft, $org, $type, $gross, $paid,
                $credited, $writtenOff, $due, $status, $updated)
            on conflict(SourceDraftId) do update set
                PaidAmount = excluded.PaidAmount,
                CreditedAmount = excluded.CreditedAmount,
                WrittenOffAmount = excluded.WrittenOffAmount,
                DueAmount = excluded.DueAmount,
                SettlementStatus = excluded.SettlementStatus,
                UpdatedAtUtc = excluded.UpdatedAtUtc;
            """,
            ("$draft", settlement.SourceDraftId),
            ("$org", organisationId.Value),
            ("$type", settlement.DocumentType),
            ("$gross", FormatDecimal(settlement.GrossTotal)),
            ("$paid", FormatDecimal(settlement.PaidAmount)),
            ("$credited", FormatDecimal(settlement.CreditedAmount)),
            ("$writtenOff", FormatDecimal(settlement.WrittenOffAmount)),
            ("$due", FormatDecimal(settlement.DueAmount)),
            ("$status", settlement.SettlementStatus),
            ("$updated", FormatDate(settlement.UpdatedAtUtc)));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Loads a document for a void or adjustment, checking the revision and requiring a
    /// posted-family status; any other status throws before the caller writes anything.
    /// </summary>
    private static DraftAccountingDocument ReadCorrectionDraft(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        int expectedRevision)
    {
        var draft = ReadDraft(connection, transaction, organisationId, sourceDraftId)
            ?? throw new Application.Common.EntityNotFoundException("Posted accounting document");

        if (draft.Revision != expectedRevision)
        {
            throw new Application.Common.ConcurrencyConflictException(expectedRevision, draft.Revision);
        }

        // Correctable statuses cover posted, sent and every settlement outcome except Voided, so a
        // voided document cannot be corrected again.
        var canCorrect = draft.Status switch
        {
            "Posted" or "Sent" or "Paid" or "PartPaid" or "Credited" or "PartSettled" or "WrittenOff" => true,
            _ => false
        };

        if (!canCorrect)
        {
            throw new InvalidOperationException("Corrections can only be applied to posted accounting documents.");
        }

        return draft;
    }

    /// <summary>
    /// Writes a correction event linked to the document and to the ledger entry it produced, with
    /// an empty JSON payload.
    /// </summary>
    private static void InsertCorrectionEvent(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid correctionId,
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        PostedLedgerEntryId ledgerEntryId,
        string correctionType,
        decimal amount,
        string? reference,
        UserId actorUserId,
        DateTime createdAtUtc)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            insert into CorrectionEvent (
                CorrectionEventId, OrganisationId, SourceDraftId, LedgerEntryId, CorrectionType,
                Amount, Reference, ActorUserId, CreatedAtUtc, PayloadJson)
            values ($id, $org, $draft, $entry, $type, $amount, $reference, $actor, $created, $payload);
            """,
            ("$id", correctionId),
            ("$org", organisationId.Value),
            ("$draft", sourceDraftId.Value),
            ("$entry", ledgerEntryId.Value),
            ("$type", correctionType),
            ("$amount", FormatDecimal(amount)),
            ("$reference", (object?)reference ?? DBNull.Value),
            ("$actor", actorUserId.Value),
            ("$created", FormatDate(createdAtUtc)),
            ("$payload", "{}"));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Loads one correction and attaches the document's current settlement state, so every
    /// correction for a document reports the same, latest figures.
    /// </summary>
    private static Application.Accounting.CorrectionRecord? ReadCorrection(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        OrganisationId organisationId,
        Guid correctionId)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            select CorrectionEventId, OrganisationId, SourceDraftId, LedgerEntryId, CorrectionType,
                   Amount, Reference, CreatedAtUtc
            from CorrectionEvent
            where CorrectionEventId = $id and OrganisationId = $org
            limit 1;
            """,
            ("$id", correctionId),
            ("$org", organisationId.Value));
        using var reader = command.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        var id = reader.GetGuid(0);
        var sourceDraftId = DraftAccountingDocumentId.From(reader.GetGuid(2));
        var ledgerEntryId = reader.GetGuid(3);
        var correctionType = reader.GetString(4);
        var amount = ParseDecimal(reader.GetString(5));
        var reference = reader.IsDBNull(6) ? null : reader.GetString(6);
        var createdAtUtc = ParseDate(reader.GetString(7));
        reader.Close();

        // When no settlement row exists, a placeholder with zero amounts, "Unknown" type and
        // status, and the current time is returned in its place.
        return new Application.Accounting.CorrectionRecord(
            id,
            organisationId.Value,
            sourceDraftId.Value,
            ledgerEntryId,
            correctionType,
            amount,
            reference,
            createdAtUtc,
            ReadSettlementState(connection, transaction, organisationId, sourceDraftId)
                ?? new Application.Accounting.SettlementStateRecord(
                    sourceDraftId.Value,
                    "Unknown",
                    0m,
                    0m,
                    0m,
                    0m,
                    0m,
                    "Unknown",
                    DateTime.UtcNow));
    }

    /// <summary>
    /// Sets the status on the document's posted-document rows; when no such row exists, the update
    /// changes nothing and raises no error.
    /// </summary>
    private static void UpdatePostedDocumentStatus(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        string status)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            update PostedDocument
            set Status = $status
            where OrganisationId = $org and SourceDraftId = $draft;
            """,
            ("$status", status),
            ("$org", organisationId.Value),
            ("$draft", sourceDraftId.Value));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Appends a lifecycle event with from- and to-status; fromStatus may be null for events not
    /// tied to a draft status, such as reversals and cutover.
    /// </summary>
    private static void InsertLifecycleEvent(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OrganisationId organisationId,
        Guid documentId,
        string documentType,
        string eventType,
        UserId actorUserId,
        string? fromStatus,
        string toStatus,
        DateTime occurredAtUtc)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            insert into DocumentLifecycleEvent (
                LifecycleEventId, OrganisationId, DocumentId, DocumentType, EventType,
                ActorUserId, FromStatus, ToStatus, OccurredAtUtc, PayloadJson)
            values ($id, $org, $document, $type, $event, $actor, $from, $to, $occurred, $payload);
            """,
            ("$id", Guid.NewGuid()),
            ("$org", organisationId.Value),
            ("$document", documentId),
            ("$type", documentType),
            ("$event", eventType),
            ("$actor", actorUserId.Value),
            ("$from", (object?)fromStatus ?? DBNull.Value),
            ("$to", toStatus),
            ("$occurred", FormatDate(occurredAtUtc)),
            ("$payload", "{}"));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Appends a validation result row linked to a posting batch, with an optional source document.
    /// </summary>
    private static void InsertPostingValidationResult(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OrganisationId organisationId,
        DraftAccountingDocumentId? sourceDraftId,
        Guid postingBatchId,
        string resultType,
        string message,
        DateTime createdAtUtc)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            insert into PostingValidationResult (
                ValidationResultId, OrganisationId, SourceDraftId, PostingBatchId, ResultType, Message, CreatedAtUtc)
            values ($id, $org, $draft, $batch, $type, $message, $created);
            """,
            ("$id", Guid.NewGuid()),
            ("$org", organisationId.Value),
            ("$draft", sourceDraftId.HasValue ? sourceDraftId.Value.Value : DBNull.Value),
            ("$batch", postingBatchId),
            ("$type", resultType),
            ("$message", message),
            ("$created", FormatDate(createdAtUtc)));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Appends one audit row; every write method here calls it last, just before committing.
    /// </summary>
    private static void InsertAuditEvent(
        SqliteConnection connection,
        SqliteTransaction transaction,
        AuditEvent auditEvent)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            insert into PostingAuditEvent (
                AuditEventId, OrganisationId, ActorUserId, Action, EntityType, EntityId, EntityRevision, OccurredAtUtc)
            values ($id, $org, $actor, $action, $entityType, $entityId, $revision, $occurred);
            """,
            ("$id", auditEvent.Id),
            ("$org", auditEvent.OrganisationId.Value),
            ("$actor", auditEvent.ActorUserId.Value),
            ("$action", auditEvent.Action),
            ("$entityType", auditEvent.EntityType),
            ("$entityId", auditEvent.EntityId),
            ("$revision", auditEvent.EntityRevision),
            ("$occurred", FormatDate(auditEvent.OccurredAtUtc)));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds a command bound to the given transaction, or to none when null, and adds each name
    /// and value pair as a parameter. The caller owns and disposes the returned command; nulls must
    /// be passed as DBNull.Value, which is how every caller here supplies them.
    /// </summary>
    private static SqliteCommand CreateCommand(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string commandText,
        params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        // Reads run with a null transaction, while every write passes the open one so its
        // statements join that transaction.
        command.Transaction = transaction;
        command.CommandText = commandText;

        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        return command;
    }

    /// <summary>
    /// Trims a key, and maps null, empty or whitespace to null; for example " k1 " becomes "k1".
    /// </summary>
    private static string? NormalizeIdempotencyKey(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// The G29 format drops trailing zeros, so 12.50m is stored as "12.5" and 3.0000m as "3",
    /// always with a period as the separator.
    /// </summary>
    private static string FormatDecimal(decimal value)
    {
        return value.ToString("G29", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses decimal text with the invariant culture, matching FormatDecimal's period separator
    /// regardless of machine settings.
    /// </summary>
    private static decimal ParseDecimal(string value)
    {
        return decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rounds to four decimal places with midpoints away from zero, so 10.00005 becomes 10.0001 and
    /// -10.00005 becomes -10.0001.
    /// </summary>
    private static decimal RoundMoney(decimal value)
    {
        return decimal.Round(value, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Converts to UTC before writing the round-trip form; a value whose kind is Unspecified is
    /// treated as local time by ToUniversalTime and shifted accordingly.
    /// </summary>
    private static string FormatDate(DateTime value)
    {
        return value.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// RoundtripKind keeps the UTC kind signalled by the trailing "Z" that FormatDate writes, so
    /// values read back compare correctly with DateTime.UtcNow.
    /// </summary>
    private static DateTime ParseDate(string value)
    {
        return DateTime.Parse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind);
    }

    /// <summary>
    /// Lower-cases the trimmed name and replaces every character that is not a letter or digit with
    /// a hyphen, one for one, so runs of spaces become runs of hyphens.
    /// </summary>
    private static string BuildSlug(string name)
    {
        var slug = new string(name.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray());

        // A name that is blank after trimming yields the default slug; a name of only symbols such
        // as "!!" yields "--" instead, because hyphens are not whitespace.
        return string.IsNullOrWhiteSpace(slug)
            ? "jalsavo-company"
            : slug;
    }
}
