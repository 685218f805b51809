/*
 * SQLite storage for publishing local records to an external accounting provider, plus the lookups
 * that feed document timelines and accepted-evidence checks. Most methods open their own
 * connection, run migrations and then issue parameterised SQL, so calls share no connection or
 * transaction. Outbound operations are enqueued idempotently by organisation and key, and each
 * later status change is checked with ProviderOutboundOperationStatuses.CanTransition. Numbered
 * attempts are recorded against an operation, and it ends Confirmed through
 * AcceptProviderConfirmation, which writes the confirmation, the operation status and the remote
 * mapping together. Candidate loaders read local contacts and posted sales invoices to publish,
 * and the evidence and line-reference resolvers read imported snapshots to match local data to
 * remote ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.Json;
using Jalsavo.Application.Sync;
using Jalsavo.Application.Timeline;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Jalsavo.Persistence.Sqlite;

public sealed partial class LocalCompanyFileDatabase : Jalsavo.Application.Temporal.ITemporalSnapshotStore,
    Jalsavo.Application.Sync.IAcceptedProviderEvidenceLookup,
    Jalsavo.Application.Timeline.IDocumentTimelineEvidenceStore,
    Jalsavo.Application.Sync.IProviderPublishingStore,
    Jalsavo.Application.Sync.IProviderPublishingCandidateSource
{
    /// <summary>
    /// Collects every id form under which timeline evidence for the requested document may have
    /// been stored. The set ignores case, so GUID forms that differ only in letter case collapse
    /// into one entry. For a sales invoice given by its draft GUID, the posted document made from
    /// that draft is also looked up and its forms are added, so evidence keyed by either id is
    /// found. The order of the returned array follows the HashSet and carries no meaning.
    /// </summary>
    private IReadOnlyList<string> ResolveProviderLocalEntityIds(DocumentTimelineQueryRequest request)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddGuidForms(ids, request.LocalEntityId);
        // Only sales invoices whose local id parses as a GUID get the extra lookup; any other
        // entity type, or a non-GUID id, returns just the forms of the id itself.
        if (string.Equals(request.EntityType, "SalesInvoice", StringComparison.OrdinalIgnoreCase) &&
            Guid.TryParse(request.LocalEntityId, out var draftId))
        {
            // RunMigrations runs on the fresh connection before the query, as in every method here
            // that opens one, so the tables exist even in a new company file.
            using var connection = OpenConnection(); RunMigrations(connection);
            using var command = connection.CreateCommand();
            command.CommandText = """
            select PostedDocumentId
            from PostedDocument
            where OrganisationId = $org and SourceDraftId = $draft;
            """;
            command.Parameters.AddWithValue("$org", request.Company.OrganisationId);
            command.Parameters.AddWithValue("$draft", draftId);
            // ExecuteScalar gives null when no posted document names this draft as its source, for
            // example when the draft was never posted, and then nothing more is added.
            var invoiceId = command.ExecuteScalar()?.ToString();
            if (!string.IsNullOrWhiteSpace(invoiceId)) AddGuidForms(ids, invoiceId);
        }
        return ids.ToArray();
    }

    /// <summary>
    /// Yields the identities a timeline request can be matched by, in this order: the local id, the
    /// source identity's entity id, then each alias. Blank local ids and blank aliases are skipped,
    /// and a null alias list counts as empty. Duplicates are not removed, so a value appearing in
    /// two places is yielded twice. The source entity id is yielded without a blank check.
    /// </summary>
    private static IEnumerable<string> IdentityCandidates(DocumentTimelineQueryRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.LocalEntityId)) yield return request.LocalEntityId;
        if (request.SourceIdentity is not null) yield return request.SourceIdentity.EntityId;
        foreach (var alias in request.ActivityIdentityAliases ?? [])
            if (!string.IsNullOrWhiteSpace(alias)) yield return alias;
    }

    /// <summary>
    /// Adds the value as given plus, when it parses as a GUID, its hyphenated "D" form and its
    /// 32-digit "N" form. For example a braced "{0f8fad5b-d9cb-469f-a165-70867728950e}" adds three
    /// entries: the braced text, "0f8fad5b-d9cb-469f-a165-70867728950e" and
    /// "0f8fad5bd9cb469fa16570867728950e". With the case-insensitive set used above, uppercase
    /// input does not duplicate the lowercase "D" form.
    /// </summary>
    private static void AddGuidForms(ISet<string> ids, string value)
    {
        ids.Add(value);
        if (Guid.TryParse(value, out var guid))
        {
            ids.Add(guid.ToString("D"));
            ids.Add(guid.ToString("N"));
        }
    }

    /// <summary>
    /// Builds the local timeline facts for one document from four tables read one after another on
    /// the same connection. Lifecycle events are keyed by DocumentId; ledger entries, allocations
    /// and corrections are keyed by SourceDraftId, and the same GUID is used for both. Each block
    /// is sorted by its own time and id, but the combined list is not re-sorted, so facts arrive
    /// grouped by source in that order.
    /// </summary>
    private IReadOnlyList<DocumentTimelineLocalEventFact> LoadAccountingTimelineFacts(Guid organisationId, Guid localEntityId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        var facts = new List<DocumentTimelineLocalEventFact>();

        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
            select LifecycleEventId, EventType, ActorUserId, FromStatus, ToStatus, OccurredAtUtc
            from DocumentLifecycleEvent
            where OrganisationId = $org and DocumentId = $document
            order by OccurredAtUtc, LifecycleEventId;
            """;
            command.Parameters.AddWithValue("$org", organisationId);
            command.Parameters.AddWithValue("$document", localEntityId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Column 3 is FromStatus. A null one marks the first lifecycle entry and selects
                // the "entered" wording instead of "changed from ... to".
                var type = reader.IsDBNull(3) ? null : reader.GetString(3);
                var to = reader.GetString(4);
                // A transition into Posted is filed under the posting category, and every other
                // transition, including ones after posting, under the local overlay category. The
                // actor is the user GUID in hyphenated form.
                facts.Add(new DocumentTimelineLocalEventFact(
                    reader.GetGuid(0), reader.GetString(1),
                    type is null ? $"Document lifecycle entered {to}." : $"Document lifecycle changed from {type} to {to}.",
                    string.Equals(to, "Posted", StringComparison.OrdinalIgnoreCase) ? "Posting / ledger" : "Local overlay",
                    ParseTimelineUtc(reader.GetString(5)), reader.GetGuid(2).ToString("D")));
            }
        }

        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
            select LedgerEntryId, JournalNumber, PostedAtUtc, SourceType, Reference
            from PostedLedgerEntry
            where OrganisationId = $org and SourceDraftId = $draft
            order by PostedAtUtc, LedgerEntryId;
            """;
            command.Parameters.AddWithValue("$org", organisationId);
            command.Parameters.AddWithValue("$draft", localEntityId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var reference = reader.IsDBNull(4) ? null : reader.GetString(4);
                // Ledger entries carry no actor, so the fact is built without one. A row with
                // journal 12, source type "SalesInvoice" and reference "INV-7" reads "Journal 12
                // recorded SalesInvoice (INV-7)."; without a reference the text ends with a full
                // stop straight after the source type.
                facts.Add(new DocumentTimelineLocalEventFact(
                    reader.GetGuid(0), "Ledger entry posted",
                    $"Journal {reader.GetInt32(1)} recorded {reader.GetString(3)}" +
                    (reference is null ? "." : $" ({reference})."),
                    "Posting / ledger", ParseTimelineUtc(reader.GetString(2))));
            }
        }

        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
            select AllocationEventId, EventType, ActorUserId, Amount, OccurredAtUtc
            from AllocationEvent
            where OrganisationId = $org and SourceDraftId = $draft
            order by OccurredAtUtc, AllocationEventId;
            """;
            command.Parameters.AddWithValue("$org", organisationId);
            command.Parameters.AddWithValue("$draft", localEntityId);
            using var reader = command.ExecuteReader();
            // The amount is stored as text and copied unchanged, so an "Applied" row with amount
            // "150.00" reads "Applied allocation of 150.00 recorded.".
            while (reader.Read()) facts.Add(new DocumentTimelineLocalEventFact(
                reader.GetGuid(0), "Payment recorded",
                $"{reader.GetString(1)} allocation of {reader.GetString(3)} recorded.",
                "Payment / ledger", ParseTimelineUtc(reader.GetString(4)), reader.GetGuid(2).ToString("D")));
        }

        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
            select CorrectionEventId, CorrectionType, Amount, Reference, ActorUserId, CreatedAtUtc
            from CorrectionEvent
            where OrganisationId = $org and SourceDraftId = $draft
            order by CreatedAtUtc, CorrectionEventId;
            """;
            command.Parameters.AddWithValue("$org", organisationId);
            command.Parameters.AddWithValue("$draft", localEntityId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var reference = reader.IsDBNull(3) ? null : reader.GetString(3);
                var type = reader.GetString(1);
                // Known correction types get a fixed title, and any other type string is echoed,
                // so "Refund" becomes "Refund recorded".
                var title = type switch
                {
                    "CreditNote" => "Credit note recorded",
                    "WriteOff" => "Write-off recorded",
                    "Void" => "Void reversal recorded",
                    _ => $"{type} recorded"
                };
                // Corrections are timed by CreatedAtUtc rather than an occurrence column. A null
                // reference ends the text at "recorded."; otherwise the reference is appended
                // after "recorded as".
                facts.Add(new DocumentTimelineLocalEventFact(
                    reader.GetGuid(0), title,
                    "Correction amount " + reader.GetString(2) +
                    (reference is null ? " recorded." : $" recorded as {reference}."),
                    "Correction / ledger", ParseTimelineUtc(reader.GetString(5)),
                    reader.GetGuid(4).ToString("D")));
            }
        }
        return facts;
    }

    /// <summary>
    /// Keeps the kind carried by the text: a trailing "Z" yields a UTC value, text with no zone
    /// stays Unspecified, and text with an offset is converted to local time. Text that is not a
    /// date throws FormatException.
    /// </summary>
    private static DateTime ParseTimelineUtc(string value) =>
        DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Pulls the source's last-updated time out of raw provider XML. The first element in document
    /// order, the root included, whose local name is UpdatedDateUTC in any letter case supplies the
    /// text. That text is taken as UTC when it has no zone and converted to UTC when it has one. A
    /// missing element, unparsable text or malformed XML gives null rather than an exception.
    /// </summary>
    private static DateTime? ReadSourceOccurrenceTime(string rawXml)
    {
        try
        {
            var field = System.Xml.Linq
                .XElement.Parse(rawXml).DescendantsAndSelf()
                .FirstOrDefault(element => element.Name.LocalName.Equals("UpdatedDateUTC", StringComparison.OrdinalIgnoreCase) ||
                                           element.Name.LocalName.Equals("UpdatedDateUtc", StringComparison.OrdinalIgnoreCase))
                ?.Value;
            return DateTime.TryParse(
                field,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                out var value) ? value : null;
        }
        catch (System.Xml.XmlException) { return null; }
    }

    /// <summary>
    /// Adds an outbound operation unless one with the same organisation and idempotency key already
    /// exists. A repeat with the same payload hash returns the stored record, whose status and
    /// timestamps may differ from the argument's. A repeat with a different hash throws, so one key
    /// never stands for two payloads. The lookup and the insert share one transaction, and after an
    /// insert the argument itself is returned.
    /// </summary>
    public ProviderOutboundOperationRecord EnqueueProviderOperation(ProviderOutboundOperationRecord operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var transaction = connection.BeginTransaction();
        // The lookup command and its reader are disposed at the end of this block, before the
        // insert runs on the same connection.
        using (var lookup = connection.CreateCommand())
        {
            lookup.Transaction = transaction;
            lookup.CommandText = """
            select OperationId, OrganisationId, BindingId, EntityType, LocalEntityId, LocalRevision,
                   RecordAuthority, OperationKind, DependencyGroup, IdempotencyKey, PayloadHash,
                   PayloadJson, Status, CreatedAtUtc, UpdatedAtUtc, LastError
            from ProviderOutboundOperation
            where OrganisationId = $org and IdempotencyKey = $key
            limit 1;
            """;
            lookup.Parameters.AddWithValue("$org", operation.OrganisationId);
            lookup.Parameters.AddWithValue("$key", operation.IdempotencyKey);
            using var reader = lookup.ExecuteReader();
            if (reader.Read())
            {
                var existing = ReadOperation(reader);
                // Hashes compare ordinally, so hashes that differ only in letter case count as
                // different payloads.
                if (!string.Equals(existing.PayloadHash, operation.PayloadHash, StringComparison.Ordinal))
                    throw new InvalidOperationException("The provider operation idempotency key was reused with a different payload.");
                // The transaction has only read at this point; committing closes it before the
                // early return.
                transaction.Commit();
                return existing;
            }
        }
        using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            insert.CommandText = """
            insert into ProviderOutboundOperation (
                OperationId, OrganisationId, BindingId, EntityType, LocalEntityId, LocalRevision,
                RecordAuthority, OperationKind, DependencyGroup, IdempotencyKey, PayloadHash,
                PayloadJson, Status, CreatedAtUtc, UpdatedAtUtc, LastError)
            values (
                $id, $org, $binding, $entityType, $localEntityId, $localRevision,
                $authority, $operationKind, $dependencyGroup, $idempotencyKey, $payloadHash,
                $payloadJson, $status, $created, $updated, $lastError);
            """;
            // The parameter names bound here must match the placeholders in this insert.
            AddOperationParameters(insert, operation);
            insert.ExecuteNonQuery();
        }
        transaction.Commit();
        return operation;
    }

    /// <summary>
    /// Looks the operation up by id alone, across all organisations, and returns null when no row
    /// matches.
    /// </summary>
    public ProviderOutboundOperationRecord GetProviderOperation(Guid operationId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
        select OperationId, OrganisationId, BindingId, EntityType, LocalEntityId, LocalRevision,
               RecordAuthority, OperationKind, DependencyGroup, IdempotencyKey, PayloadHash,
               PayloadJson, Status, CreatedAtUtc, UpdatedAtUtc, LastError
        from ProviderOutboundOperation
        where OperationId = $id
        limit 1;
        """;
        command.Parameters.AddWithValue("$id", operationId);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadOperation(reader) : null;
    }

    /// <summary>
    /// Lists an organisation's operations oldest first; OperationId breaks ties in CreatedAtUtc so
    /// the order is the same between calls.
    /// </summary>
    public IReadOnlyList<ProviderOutboundOperationRecord> ListProviderOperations(Guid organisationId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
        select OperationId, OrganisationId, BindingId, EntityType, LocalEntityId, LocalRevision,
               RecordAuthority, OperationKind, DependencyGroup, IdempotencyKey, PayloadHash,
               PayloadJson, Status, CreatedAtUtc, UpdatedAtUtc, LastError
        from ProviderOutboundOperation
        where OrganisationId = $org
        order by CreatedAtUtc, OperationId;
        """;
        command.Parameters.AddWithValue("$org", organisationId);
        using var reader = command.ExecuteReader();
        var operations = new List<ProviderOutboundOperationRecord>();
        while (reader.Read()) operations.Add(ReadOperation(reader));
        return operations;
    }

    /// <summary>
    /// Moves an operation to a new status after checking the move against the stored status with
    /// ProviderOutboundOperationStatuses.CanTransition. An unknown id or a disallowed move throws
    /// and writes nothing. LastError is overwritten each time, so passing null clears an earlier
    /// error, and updatedAtUtc is stored through FormatUtc.
    /// </summary>
    public void UpdateProviderOperationStatus(
        Guid operationId,
        string status,
        string lastError,
        DateTime updatedAtUtc)
    {
        // A null, empty or blank status throws before any database work.
        ArgumentException.ThrowIfNullOrWhiteSpace(status);
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var current = connection.CreateCommand();
        current.CommandText = """
        select Status
        from ProviderOutboundOperation
        where OperationId = $id
        limit 1;
        """;
        current.Parameters.AddWithValue("$id", operationId);
        // ExecuteScalar gives null when no row has this id, which becomes the not-found exception.
        var currentStatus = current.ExecuteScalar()?.ToString() ??
            throw new InvalidOperationException($"Provider operation {operationId:D} was not found.");
        if (!ProviderOutboundOperationStatuses.CanTransition(currentStatus, status))
            throw new InvalidOperationException(
                $"Provider operation cannot transition from {currentStatus} to {status}.");
        using var command = connection.CreateCommand();
        command.CommandText = """
        update ProviderOutboundOperation
        set Status = $status, LastError = $error, UpdatedAtUtc = $updated
        where OperationId = $id;
        """;
        command.Parameters.AddWithValue("$id", operationId);
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue("$error", (object)lastError ?? DBNull.Value);
        command.Parameters.AddWithValue("$updated", FormatUtc(updatedAtUtc));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Records one send attempt. AttemptId is the conflict key and a conflict is ignored, so saving
    /// the same attempt again, for example with a completion time added later, leaves the first
    /// stored row unchanged. Each optional field is written as NULL when absent, and both times go
    /// through FormatUtc.
    /// </summary>
    public void SaveProviderOutboundAttempt(ProviderOutboundAttemptRecord attempt)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
        insert into ProviderOutboundAttempt (
            AttemptId, OperationId, AttemptNumber, Status, StartedAtUtc, CompletedAtUtc,
            HttpStatusCode, ProviderRequestId, ErrorCode, ErrorMessage, ResponsePayloadHash)
        values (
            $id, $operation, $number, $status, $started, $completed,
            $http, $request, $errorCode, $errorMessage, $responseHash)
        on conflict(AttemptId) do nothing;
        """;
        command.Parameters.AddWithValue("$id", attempt.AttemptId);
        command.Parameters.AddWithValue("$operation", attempt.OperationId);
        command.Parameters.AddWithValue("$number", attempt.AttemptNumber);
        command.Parameters.AddWithValue("$status", attempt.Status);
        command.Parameters.AddWithValue("$started", FormatUtc(attempt.StartedAtUtc));
        command.Parameters.AddWithValue(
            "$completed",
            attempt.CompletedAtUtc.HasValue ? FormatUtc(attempt.CompletedAtUtc.Value) : DBNull.Value);
        command.Parameters.AddWithValue("$http", (object)attempt.HttpStatusCode ?? DBNull.Value);
        command.Parameters.AddWithValue("$request", (object)attempt.ProviderRequestId ?? DBNull.Value);
        command.Parameters.AddWithValue("$errorCode", (object)attempt.ErrorCode ?? DBNull.Value);
        command.Parameters.AddWithValue("$errorMessage", (object)attempt.ErrorMessage ?? DBNull.Value);
        command.Parameters.AddWithValue("$responseHash", (object)attempt.ResponsePayloadHash ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns an operation's attempts in AttemptNumber order. Nullable columns map back to null,
    /// so an attempt that never completed has no CompletedAtUtc or HTTP status.
    /// </summary>
    public IReadOnlyList<ProviderOutboundAttemptRecord> LoadProviderOutboundAttempts(Guid operationId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "select AttemptId, OperationId, AttemptNumber, Status, StartedAtUtc, CompletedAtUtc, " +
            "HttpStatusCode, ProviderRequestId, ErrorCode, ErrorMessage, ResponsePayloadHash " +
            "from ProviderOutboundAttempt where OperationId = $operation order by AttemptNumber;";
        command.Parameters.AddWithValue("$operation", operationId);
        using var reader = command.ExecuteReader();
        var attempts = new List<ProviderOutboundAttemptRecord>();
        while (reader.Read()) attempts.Add(new ProviderOutboundAttemptRecord(
            reader.GetGuid(0),
            reader.GetGuid(1),
            reader.GetInt32(2),
            reader.GetString(3),
            ParseUtc(reader.GetString(4)),
            reader.IsDBNull(5) ? null : ParseUtc(reader.GetString(5)),
            reader.IsDBNull(6) ? null : reader.GetInt32(6),
            reader.IsDBNull(7) ? null : reader.GetString(7),
            reader.IsDBNull(8) ? null : reader.GetString(8),
            reader.IsDBNull(9) ? null : reader.GetString(9),
            reader.IsDBNull(10) ? null : reader.GetString(10)));
        return attempts;
    }

    /// <summary>
    /// Creates or updates the link between a local entity and its remote counterpart. At most one
    /// mapping exists per organisation, binding, entity type and local id. On a repeat only the
    /// remote system, remote ids, revision, state and UpdatedAtUtc change; the stored MappingId,
    /// RecordAuthority and CreatedAtUtc stay as first saved.
    /// </summary>
    public void SaveProviderRemoteMapping(ProviderRemoteMappingRecord mapping)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
        insert into ProviderRemoteMapping (
            MappingId, OrganisationId, BindingId, EntityType, LocalEntityId, RecordAuthority,
            RemoteSystem, RemoteOrganisationId, RemoteEntityId, RemoteRevision, State,
            CreatedAtUtc, UpdatedAtUtc)
        values (
            $id, $org, $binding, $entityType, $localEntityId, $authority,
            $remoteSystem, $remoteOrg, $remoteEntity, $remoteRevision, $state,
            $created, $updated)
        on conflict(OrganisationId, BindingId, EntityType, LocalEntityId) do update set
            RemoteSystem = excluded.RemoteSystem,
            RemoteOrganisationId = excluded.RemoteOrganisationId,
            RemoteEntityId = excluded.RemoteEntityId,
            RemoteRevision = excluded.RemoteRevision,
            State = excluded.State,
            UpdatedAtUtc = excluded.UpdatedAtUtc;
        """;
        command.Parameters.AddWithValue("$id", mapping.MappingId);
        command.Parameters.AddWithValue("$org", mapping.OrganisationId);
        command.Parameters.AddWithValue("$binding", mapping.BindingId);
        command.Parameters.AddWithValue("$entityType", mapping.EntityType);
        command.Parameters.AddWithValue("$localEntityId", mapping.LocalEntityId);
        // Authority and state are stored by name and read back with Enum.Parse in
        // GetProviderRemoteMapping, so a renamed enum member makes older rows throw there.
        command.Parameters.AddWithValue("$authority", mapping.RecordAuthority.ToString());
        command.Parameters.AddWithValue("$remoteSystem", mapping.RemoteSystem);
        command.Parameters.AddWithValue("$remoteOrg", mapping.RemoteOrganisationId);
        command.Parameters.AddWithValue("$remoteEntity", mapping.RemoteEntityId);
        command.Parameters.AddWithValue("$remoteRevision", (object)mapping.RemoteRevision ?? DBNull.Value);
        command.Parameters.AddWithValue("$state", mapping.State.ToString());
        command.Parameters.AddWithValue("$created", FormatUtc(mapping.CreatedAtUtc));
        command.Parameters.AddWithValue("$updated", FormatUtc(mapping.UpdatedAtUtc));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Looks the mapping up by the same four-part key the upsert uses and returns null when none
    /// exists.
    /// </summary>
    public ProviderRemoteMappingRecord GetProviderRemoteMapping(
        Guid organisationId,
        Guid bindingId,
        string entityType,
        string localEntityId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
        select MappingId, OrganisationId, BindingId, EntityType, LocalEntityId, RecordAuthority,
               RemoteSystem, RemoteOrganisationId, RemoteEntityId, RemoteRevision, State,
               CreatedAtUtc, UpdatedAtUtc
        from ProviderRemoteMapping
        where OrganisationId = $org and BindingId = $binding
          and EntityType = $entityType and LocalEntityId = $localEntityId
        limit 1;
        """;
        command.Parameters.AddWithValue("$org", organisationId);
        command.Parameters.AddWithValue("$binding", bindingId);
        command.Parameters.AddWithValue("$entityType", entityType);
        command.Parameters.AddWithValue("$localEntityId", localEntityId);
        using var reader = command.ExecuteReader();
        return reader.Read() ? new ProviderRemoteMappingRecord(
            reader.GetGuid(0),
            reader.GetGuid(1),
            reader.GetGuid(2),
            reader.GetString(3),
            reader.GetString(4),
            Enum.Parse<ProviderRecordAuthority>(reader.GetString(5)),
            reader.GetString(6),
            reader.GetString(7),
            reader.GetString(8),
            reader.IsDBNull(9) ? null : reader.GetString(9),
            Enum.Parse<RemoteMappingState>(reader.GetString(10)),
            ParseUtc(reader.GetString(11)),
            ParseUtc(reader.GetString(12))) : null;
    }

    /// <summary>
    /// One confirmation per operation: saving again replaces the stored one.
    /// </summary>
    public void SaveProviderConfirmation(ProviderConfirmationRecord confirmation)
    {
        // The upsert runs as a single statement with no explicit transaction;
        // AcceptProviderConfirmation runs the same upsert inside its transaction.
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        UpsertProviderConfirmation(command, confirmation);
    }

    /// <summary>
    /// Returns the confirmation of an operation or null. A NULL frontier comes back as an empty
    /// string, and the import id as a nullable GUID.
    /// </summary>
    public ProviderConfirmationRecord? GetProviderConfirmation(Guid operationId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
        select ConfirmationId, OperationId, EvidenceImportId, EvidenceFrontier, Status, DetailJson,
               CreatedAtUtc, UpdatedAtUtc
        from ProviderConfirmation
        where OperationId = $operation
        limit 1;
        """;
        command.Parameters.AddWithValue("$operation", operationId);
        using var reader = command.ExecuteReader();
        return reader.Read() ? new ProviderConfirmationRecord(
            reader.GetGuid(0),
            reader.GetGuid(1),
            ReadNullableGuid(reader, 2),
            reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
            reader.GetString(4),
            reader.GetString(5),
            ParseUtc(reader.GetString(6)),
            ParseUtc(reader.GetString(7))) : null;
    }

    /// <summary>
    /// Saves the confirmation, moves the operation to Confirmed and marks its remote mapping
    /// confirmed at the accepted revision, all in one transaction.
    /// </summary>
    public void AcceptProviderConfirmation(ProviderConfirmationAcceptance acceptance)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        // Every command below joins this transaction, so an exception before Commit leaves the
        // confirmation, the status and the mapping all unwritten once the transaction is disposed.
        using var transaction = connection.BeginTransaction();
        using (var current = connection.CreateCommand())
        {
            current.Transaction = transaction;
            current.CommandText = "select Status from ProviderOutboundOperation where OperationId = $id;";
            current.Parameters.AddWithValue("$id", acceptance.OperationId);
            var currentStatus = current.ExecuteScalar()?.ToString() ??
                throw new InvalidOperationException($"Provider operation {acceptance.OperationId:D} was not found.");
            // The check runs first, so nothing is saved unless the stored status may move to
            // Confirmed; an unknown operation id also throws here.
            if (!ProviderOutboundOperationStatuses.CanTransition(currentStatus, ProviderOutboundOperationStatuses.Confirmed))
                throw new InvalidOperationException(
                    $"Provider operation cannot transition from {currentStatus} to {ProviderOutboundOperationStatuses.Confirmed}.");
        }

        using (var confirmation = connection.CreateCommand())
        {
            confirmation.Transaction = transaction;
            UpsertProviderConfirmation(confirmation, acceptance.Confirmation);
        }

        using (var update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            // Both updates run in one command. LastError is cleared on confirmation. If no mapping
            // matches the four-part key, the second update changes zero rows without error and the
            // operation is still confirmed.
            update.CommandText = """
            update ProviderOutboundOperation
            set Status = $status, LastError = null, UpdatedAtUtc = $updated
            where OperationId = $id;

            update ProviderRemoteMapping
            set State = $state, RemoteRevision = $revision, UpdatedAtUtc = $updated
            where OrganisationId = $org and BindingId = $binding
              and EntityType = $entityType and LocalEntityId = $localEntityId;
            """;
            update.Parameters.AddWithValue("$id", acceptance.OperationId);
            update.Parameters.AddWithValue("$status", ProviderOutboundOperationStatuses.Confirmed);
            update.Parameters.AddWithValue("$updated", FormatUtc(acceptance.AcceptedAtUtc));
            update.Parameters.AddWithValue("$state", RemoteMappingState.Confirmed.ToString());
            update.Parameters.AddWithValue("$revision", acceptance.RemoteRevision);
            update.Parameters.AddWithValue("$org", acceptance.OrganisationId);
            update.Parameters.AddWithValue("$binding", acceptance.BindingId);
            update.Parameters.AddWithValue("$entityType", acceptance.EntityType);
            update.Parameters.AddWithValue("$localEntityId", acceptance.LocalEntityId);
            update.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Creates a sync task or, on a repeated TaskId, updates its status, summary, detail and
    /// UpdatedAtUtc. Organisation, operation, type and CreatedAtUtc stay as first saved, and a
    /// missing OperationId is stored as NULL.
    /// </summary>
    public void SaveProviderSyncTask(ProviderSyncTaskRecord task)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
        insert into ProviderSyncTask (
            TaskId, OrganisationId, OperationId, TaskType, Status, Summary, DetailJson, CreatedAtUtc, UpdatedAtUtc)
        values ($id, $org, $operation, $type, $status, $summary, $detail, $created, $updated)
        on conflict(TaskId) do update set
            Status = excluded.Status,
            Summary = excluded.Summary,
            DetailJson = excluded.DetailJson,
            UpdatedAtUtc = excluded.UpdatedAtUtc;
        """;
        command.Parameters.AddWithValue("$id", task.TaskId);
        command.Parameters.AddWithValue("$org", task.OrganisationId);
        command.Parameters.AddWithValue("$operation", (object?)task.OperationId ?? DBNull.Value);
        command.Parameters.AddWithValue("$type", task.TaskType);
        command.Parameters.AddWithValue("$status", task.Status);
        command.Parameters.AddWithValue("$summary", task.Summary);
        command.Parameters.AddWithValue("$detail", task.DetailJson);
        command.Parameters.AddWithValue("$created", FormatUtc(task.CreatedAtUtc));
        command.Parameters.AddWithValue("$updated", FormatUtc(task.UpdatedAtUtc));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Lists an organisation's tasks oldest first, with TaskId breaking ties; a NULL OperationId
    /// comes back as null.
    /// </summary>
    public IReadOnlyList<ProviderSyncTaskRecord> LoadProviderSyncTasks(Guid organisationId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
        select TaskId, OrganisationId, OperationId, TaskType, Status, Summary, DetailJson, CreatedAtUtc, UpdatedAtUtc
        from ProviderSyncTask
        where OrganisationId = $org
        order by CreatedAtUtc, TaskId;
        """;
        command.Parameters.AddWithValue("$org", organisationId);
        using var reader = command.ExecuteReader();
        var tasks = new List<ProviderSyncTaskRecord>();
        while (reader.Read()) tasks.Add(new ProviderSyncTaskRecord(
            reader.GetGuid(0),
            reader.GetGuid(1),
            ReadNullableGuid(reader, 2),
            reader.GetString(3),
            reader.GetString(4),
            reader.GetString(5),
            reader.GetString(6),
            ParseUtc(reader.GetString(7)),
            ParseUtc(reader.GetString(8))));
        return tasks;
    }

    /// <summary>
    /// Accepted evidence is an entity snapshot landed for the remote organisation by a completed
    /// GardeVo evidence sync run or an accounting-verified QBO window; the latest capture wins and
    /// the run's or window's end cursor is the frontier.
    /// </summary>
    public AcceptedProviderEvidenceRecord? FindAcceptedProviderEvidence(
        string provider,
        string remoteOrganisationId,
        string entityType,
        string remoteEntityId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        // Published records come back under the source's own entity names: a sales invoice as an
        // Invoice, and in QBO a contact as a Customer.
        command.CommandText = """
        select es.SourceUpdatedAtUtc, ds.DatapackImportId, run.CandidateEndCursor, run.CompletedAtUtc, es.CapturedAtUtc
        from EntitySnapshot es
        join DatapackSnapshot ds on ds.DatapackSnapshotId = es.DatapackSnapshotId
        join DatapackImport di on di.DatapackImportId = ds.DatapackImportId
        join GardeVoEvidenceSyncRun run on run.DatapackImportId = ds.DatapackImportId and run.Status = $completed
        where lower(es.EntityType) in (lower($entityType), case lower($entityType) when 'salesinvoice' then 'invoice' end)
          and lower(es.EntityId) in (lower($remoteId), lower('xero:' || $remoteId))
          and $remoteOrg in (json_extract(di.OrganisationJson, '$.xeroTenantId'), json_extract(di.OrganisationJson, '$.orgId'))
        union all
        select es.SourceUpdatedAtUtc, l.DatapackImportId, l.CandidateEndCursor, l.LandedAtUtc, es.CapturedAtUtc
        from EntitySnapshot es
        join QboEvidenceRun r on r.RunId = es.QboEvidenceRunId and r.RealmId = $remoteOrg
        join QboEvidenceWindowRun w on w.RunId = r.RunId
        join QboEvidenceWindowLanding l on l.DatapackImportId = w.DatapackImportId and l.Status = 'AccountingVerified'
        where lower(es.EntityType) = case lower($entityType) when 'contact' then 'customer' when 'salesinvoice' then 'invoice' else lower($entityType) end
          and es.EntityId = $remoteId
        order by 5 desc, 4 desc
        limit 1;
        """;
        // The first branch matches the entity type as given, or for SalesInvoice also Invoice. It
        // matches the entity id bare or with the "xero:" prefix, all ignoring case, and the remote
        // organisation against either organisation key in the import's JSON. The second branch
        // maps Contact to Customer and SalesInvoice to Invoice, requires the run's realm to equal
        // the remote organisation, and compares the entity id with plain "=". The completed status
        // is passed as the enum member's name.
        command.Parameters.AddWithValue("$completed", GardeVoEvidenceSyncRunStatus.Completed.ToString());
        command.Parameters.AddWithValue("$entityType", entityType);
        command.Parameters.AddWithValue("$remoteId", remoteEntityId);
        command.Parameters.AddWithValue("$remoteOrg", remoteOrganisationId);
        // Rows from both branches are ordered by capture time, newest first, then by completion or
        // landing time, and only the top row is read. The columns are text, so this is the order
        // of the stored strings. If the same invoice was captured twice, the later capture's
        // import and cursor become the evidence.
        using var reader = command.ExecuteReader();
        // Provider, organisation, type and id are echoed from the arguments. A missing
        // SourceUpdatedAtUtc stays null and a missing cursor becomes an empty frontier. A missing
        // completion time is replaced by the current UTC time at the moment of the call.
        return reader.Read() ? new AcceptedProviderEvidenceRecord(
            provider,
            remoteOrganisationId,
            entityType,
            remoteEntityId,
            reader.IsDBNull(0) ? null : reader.GetString(0),
            reader.GetGuid(1),
            reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
            reader.IsDBNull(3) ? DateTime.UtcNow : ParseUtc(reader.GetString(3))) : null;
    }

    /// <summary>
    /// Returns every local contact of the organisation, in creation order, as a publishing
    /// candidate with its revision and a possibly null email; no publish state is checked here.
    /// </summary>
    public IReadOnlyList<ProviderPublishingContactCandidate> LoadLocalContactPublishingCandidates(Guid organisationId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
        select ContactId, Revision, DisplayName, Email
        from LocalContact
        where OrganisationId = $org
        order by CreatedAtUtc, ContactId;
        """;
        command.Parameters.AddWithValue("$org", organisationId);
        using var reader = command.ExecuteReader();
        var contacts = new List<ProviderPublishingContactCandidate>();
        while (reader.Read()) contacts.Add(new ProviderPublishingContactCandidate(
            reader.GetString(0),
            reader.GetInt32(1),
            reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetString(3)));
        return contacts;
    }

    /// <summary>
    /// Posted sales invoices with their draft lines; the local invoice id is the posted document id.
    /// </summary>
    public IReadOnlyList<ProviderPublishingInvoiceCandidate> LoadPostedSalesInvoicePublishingCandidates(Guid organisationId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        // Lines are gathered first and grouped by draft id, ignoring case, so the second query can
        // attach them by each invoice's SourceDraftId text. Ordering by DraftId and LineNumber
        // keeps each list in line order.
        var lines = new Dictionary<string, List<ProviderPublishingInvoiceLineCandidate>>(StringComparer.OrdinalIgnoreCase);
        using (var lineCommand = connection.CreateCommand())
        {
            lineCommand.CommandText = """
            select l.DraftId, l.Description, l.AccountCode, l.Quantity, l.UnitAmount, l.TaxAmount
            from AccountingDraftLine l
            join PostedDocument p on p.SourceDraftId = l.DraftId
            where p.OrganisationId = $org and p.DocumentType = $type
            order by l.DraftId, l.LineNumber;
            """;
            lineCommand.Parameters.AddWithValue("$org", organisationId);
            // DocumentType is compared with the enum member's name, SalesInvoice, as text.
            lineCommand.Parameters.AddWithValue("$type", nameof(Jalsavo.Domain.Accounting.AccountingDocumentType.SalesInvoice));
            using var reader = lineCommand.ExecuteReader();
            while (reader.Read())
            {
                // The first line seen for a draft creates its list, and later lines for that draft
                // append to it.
                if (!lines.TryGetValue(reader.GetString(0), out var draftLines)) lines[reader.GetString(0)] = draftLines = [];
                // Quantities and amounts are stored as text and parsed with the invariant culture,
                // so "12.50" reads as 12.5 on any machine locale; text that is not a number throws
                // FormatException.
                draftLines.Add(new ProviderPublishingInvoiceLineCandidate(
                    reader.GetString(1),
                    reader.GetString(2),
                    decimal.Parse(reader.GetString(3), CultureInfo.InvariantCulture),
                    decimal.Parse(reader.GetString(4), CultureInfo.InvariantCulture),
                    decimal.Parse(reader.GetString(5), CultureInfo.InvariantCulture)));
            }
        }

        using var command = connection.CreateCommand();
        // The inner join returns only posted sales invoices whose source draft row still exists,
        // since the draft supplies revision, contact and dates. A missing document number or
        // contact becomes an empty string.
        command.CommandText = """
        select p.PostedDocumentId, p.SourceDraftId, d.Revision, coalesce(p.DocumentNumber, ''), coalesce(d.ContactId, ''),
               d.TransactionDate, d.DueDate, p.CurrencyCode, p.GrossTotal
        from PostedDocument p
        join AccountingDraftDocument d on d.DraftId = p.SourceDraftId
        where p.OrganisationId = $org and p.DocumentType = $type
        order by p.PostedAtUtc, p.PostedDocumentId;
        """;
        command.Parameters.AddWithValue("$org", organisationId);
        command.Parameters.AddWithValue("$type", nameof(Jalsavo.Domain.Accounting.AccountingDocumentType.SalesInvoice));
        using var invoiceReader = command.ExecuteReader();
        var invoices = new List<ProviderPublishingInvoiceCandidate>();
        // The posted document id is the candidate's id, with the draft id parsed as a GUID and the
        // draft's revision alongside. Dates may be null, the gross total is parsed invariantly,
        // and an invoice with no lines gets an empty list rather than null.
        while (invoiceReader.Read()) invoices.Add(new ProviderPublishingInvoiceCandidate(
            invoiceReader.GetString(0),
            Guid.Parse(invoiceReader.GetString(1)),
            invoiceReader.GetInt32(2),
            invoiceReader.GetString(3),
            invoiceReader.GetString(4),
            invoiceReader.IsDBNull(5) ? null : DateOnly.Parse(invoiceReader.GetString(5), CultureInfo.InvariantCulture),
            invoiceReader.IsDBNull(6) ? null : DateOnly.Parse(invoiceReader.GetString(6), CultureInfo.InvariantCulture),
            invoiceReader.GetString(7),
            decimal.Parse(invoiceReader.GetString(8), CultureInfo.InvariantCulture),
            lines.GetValueOrDefault(invoiceReader.GetString(1)) ?? []));
        return invoices;
    }

    /// <summary>
    /// Resolves an account code to the remote account id in accepted evidence. Several accounts
    /// with the same code make the reference ambiguous, which returns null.
    /// </summary>
    public ProviderPublishingLineReferences? ResolveProviderLineReferences(string provider, string remoteOrganisationId, string accountCode)
    {
        // Provider names equal to QboSourceSystem, ignoring case, are resolved from accepted
        // accounting state; every other provider falls through to the snapshot lookup below.
        if (string.Equals(provider, QboSourceSystem, StringComparison.OrdinalIgnoreCase))
            return ResolveQboLineReferences(remoteOrganisationId, accountCode);
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        // Reads only account snapshots still current, with ValidToObservedUtc NULL, from imports
        // whose organisation JSON names the remote organisation under either key. DISTINCT drops
        // repeated pairs of id and payload.
        command.CommandText = """
        select distinct es.EntityId, es.PayloadJson
        from EntitySnapshot es
        join DatapackSnapshot ds on ds.DatapackSnapshotId = es.DatapackSnapshotId
        join DatapackImport di on di.DatapackImportId = ds.DatapackImportId
        where es.EntityType = 'Account' and es.ValidToObservedUtc is null
          and $remoteOrg in (json_extract(di.OrganisationJson, '$.xeroTenantId'), json_extract(di.OrganisationJson, '$.orgId'));
        """;
        command.Parameters.AddWithValue("$remoteOrg", remoteOrganisationId);
        using var reader = command.ExecuteReader();
        var matches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            // Each payload holds the account's raw XML under RawXml, and rows without it are
            // skipped. The Code element is compared with the account code ignoring case.
            using var payload = JsonDocument.Parse(reader.GetString(1));
            var rawXml = ReadJsonString(payload.RootElement, "RawXml");
            if (rawXml is null) continue;
            var account = System.Xml.Linq.XElement.Parse(rawXml);
            if (string.Equals(ReadElementText(account, "Code"), accountCode, StringComparison.OrdinalIgnoreCase))
                matches.Add(ReadElementText(account, "AccountID") ?? reader.GetString(0));
        }

        // Only exactly one distinct account resolves. With none, or with several such as two
        // accounts both coded "200", the result is null, and this path never resolves an item.
        return matches.Count == 1 ? new ProviderPublishingLineReferences(matches.Single(), null) : null;
    }

    /// <summary>
    /// In QBO the account code is the account number; the item is the one whose income account is
    /// that account. Either being ambiguous leaves it unresolved.
    /// </summary>
    private ProviderPublishingLineReferences? ResolveQboLineReferences(string realmId, string accountCode)
    {
        // Only current objects from the accepted state are considered. Field walks a property path
        // through an object's raw JSON and returns null as soon as a step is not an object or
        // lacks the property. The leaf is rendered with ToString, so a string gives its text and a
        // number its digits, and each call parses the JSON again.
        var current = LoadAcceptedQboAccountingState().Where(item => item.IsCurrent).ToArray();
        string? Field(Jalsavo.Import.Qbo.QboAccountingStateObject item, params string[] path)
        {
            using var document = JsonDocument.Parse(item.RawJson);
            var element = document.RootElement;
            foreach (var name in path)
                if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element)) return null;
            return element.ToString();
        }

        // Account numbers compare with the code by exact, case-sensitive string equality; fewer or
        // more than one distinct account leaves the line unresolved.
        var accounts = current.Where(item => item.EntityType == "Account" && Field(item, "AcctNum") == accountCode).Select(item => item.EntityId).Distinct().ToArray();
        if (accounts.Length != 1) return null;
        // If account "79" has AcctNum "4000" and exactly one item points its IncomeAccountRef at
        // "79", both ids come back. With two such items only the account id is returned and the
        // item is null.
        var items = current.Where(item => item.EntityType == "Item" && Field(item, "IncomeAccountRef", "value") == accounts[0]).Select(item => item.EntityId).Distinct().ToArray();
        return new ProviderPublishingLineReferences(accounts[0], items.Length == 1 ? items[0] : null);
    }

    /// <summary>
    /// Binds and runs the confirmation upsert on a command the caller owns, so a caller inside a
    /// transaction must set the command's Transaction first. On a repeated OperationId the stored
    /// ConfirmationId and CreatedAtUtc are kept, and a null DetailJson is stored as "{}".
    /// </summary>
    private static void UpsertProviderConfirmation(SqliteCommand command, ProviderConfirmationRecord confirmation)
    {
        command.CommandText = """
        insert into ProviderConfirmation (
            ConfirmationId, OperationId, EvidenceImportId, EvidenceFrontier, Status, DetailJson, CreatedAtUtc, UpdatedAtUtc)
        values ($id, $operation, $import, $frontier, $status, $detail, $created, $updated)
        on conflict(OperationId) do update set
            EvidenceImportId = excluded.EvidenceImportId,
            EvidenceFrontier = excluded.EvidenceFrontier,
            Status = excluded.Status,
            DetailJson = excluded.DetailJson,
            UpdatedAtUtc = excluded.UpdatedAtUtc;
        """;
        command.Parameters.AddWithValue("$id", confirmation.ConfirmationId);
        command.Parameters.AddWithValue("$operation", confirmation.OperationId);
        command.Parameters.AddWithValue("$import", (object?)confirmation.EvidenceImportId ?? DBNull.Value);
        command.Parameters.AddWithValue("$frontier", confirmation.EvidenceFrontier);
        command.Parameters.AddWithValue("$status", confirmation.Status);
        command.Parameters.AddWithValue("$detail", confirmation.DetailJson ?? "{}");
        command.Parameters.AddWithValue("$created", FormatUtc(confirmation.CreatedAtUtc));
        command.Parameters.AddWithValue("$updated", FormatUtc(confirmation.UpdatedAtUtc));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps a row in the fixed column order of the three operation selects above, so those select
    /// lists must keep these indexes. Status stays a string, while authority and kind are parsed by
    /// name and throw on an unknown name. A NULL LastError becomes null.
    /// </summary>
    private static ProviderOutboundOperationRecord ReadOperation(SqliteDataReader reader) => new(
        reader.GetGuid(0),
        reader.GetGuid(1),
        reader.GetGuid(2),
        reader.GetString(3),
        reader.GetString(4),
        reader.GetInt32(5),
        Enum.Parse<ProviderRecordAuthority>(reader.GetString(6)),
        Enum.Parse<ProviderPublishingOperationKind>(reader.GetString(7)),
        reader.GetString(8),
        reader.GetString(9),
        reader.GetString(10),
        reader.GetString(11),
        reader.GetString(12),
        ParseUtc(reader.GetString(13)),
        ParseUtc(reader.GetString(14)),
        reader.IsDBNull(15) ? null : reader.GetString(15));

    /// <summary>
    /// Binds every column of the insert in EnqueueProviderOperation, storing times through
    /// FormatUtc and a null LastError as NULL.
    /// </summary>
    private static void AddOperationParameters(SqliteCommand command, ProviderOutboundOperationRecord operation)
    {
        command.Parameters.AddWithValue("$id", operation.OperationId);
        command.Parameters.AddWithValue("$org", operation.OrganisationId);
        command.Parameters.AddWithValue("$binding", operation.BindingId);
        command.Parameters.AddWithValue("$entityType", operation.EntityType);
        command.Parameters.AddWithValue("$localEntityId", operation.LocalEntityId);
        command.Parameters.AddWithValue("$localRevision", operation.LocalRevision);
        // Enums are stored as their names, like the remote mapping's authority and state.
        command.Parameters.AddWithValue("$authority", operation.RecordAuthority.ToString());
        command.Parameters.AddWithValue("$operationKind", operation.OperationKind.ToString());
        command.Parameters.AddWithValue("$dependencyGroup", operation.DependencyGroup);
        command.Parameters.AddWithValue("$idempotencyKey", operation.IdempotencyKey);
        command.Parameters.AddWithValue("$payloadHash", operation.PayloadHash);
        command.Parameters.AddWithValue("$payloadJson", operation.PayloadJson);
        command.Parameters.AddWithValue("$status", operation.Status);
        command.Parameters.AddWithValue("$created", FormatUtc(operation.CreatedAtUtc));
        command.Parameters.AddWithValue("$updated", FormatUtc(operation.UpdatedAtUtc));
        command.Parameters.AddWithValue("$lastError", (object?)operation.LastError ?? DBNull.Value);
    }

    /// <summary>
    /// ToUniversalTime treats an Unspecified value as local time and shifts it by the machine's
    /// offset before formatting. The "O" format writes seven fractional digits and a trailing Z,
    /// which ParseUtc and ParseTimelineUtc read back.
    /// </summary>
    private static string FormatUtc(DateTime value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text with no zone is taken as UTC and text with a zone is converted, so the result has Kind
    /// Utc; text that is not a date throws FormatException.
    /// </summary>
    private static DateTime ParseUtc(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
}
