/*
 * Stores and reads local overlays, payroll audit events, activity events and accounting drafts in
 * the company's SQLite file. Every public method opens its own connection, runs migrations on it
 * and then executes one command, so nothing is shared between calls except the database itself.
 * The overlay save methods upsert a current row keyed by OverlayId and, in the same command, add a
 * history row keyed by (OverlayId, Revision). Timestamps are written as round-trip "O" text and
 * parsed back with RoundtripKind. The loaders filter by organisation and return lists ordered by a
 * timestamp or a revision number.
 */
using System.Globalization;
using System.Text.Json;
using Jalsavo.Application.Accounting;
using Jalsavo.Application.Sync;
using Jalsavo.Application.Temporal;
using Jalsavo.Application.Timeline;
using Jalsavo.Domain.Accounting;
using Jalsavo.Domain.Contacts;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace Jalsavo.Persistence.Sqlite;

public sealed partial class LocalCompanyFileDatabase :
    ITemporalSnapshotStore,
    IAcceptedProviderEvidenceLookup,
    IDocumentTimelineEvidenceStore,
    IProviderPublishingStore,
    IProviderPublishingCandidateSource
{
    /// <summary>
    /// Upserts the current item overlay and records its revision. On conflict only Revision, Status
    /// and PayloadJson change, so OrganisationId, SourceItemId, OverlayType, CreatedAtUtc and
    /// CreatedBy keep the values from the first insert. The revision insert does nothing when that
    /// (OverlayId, Revision) pair already exists. For example, saving revision 1 with payload A and
    /// then revision 1 with payload B leaves B in LocalItemOverlay while the history row still
    /// holds A. A new history row appears only when the Revision number changes.
    /// </summary>
    public void SaveItemOverlay(LocalItemOverlayRecord overlay)
    {
        using var connection = OpenConnection();
        // Migrations run on every call before any statement, so each method works against the
        // migrated schema no matter which method touches the file first.
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        // Both statements sit in one command text and run in order on this connection. They share
        // the same parameter set, so $id, $revision, $payload, $created and $actor feed both
        // tables.
        command.CommandText =
            """
            insert into LocalItemOverlay (
                OverlayId, OrganisationId, SourceItemId, OverlayType, CreatedAtUtc,
                CreatedBy, Revision, Status, PayloadJson)
            values ($id, $org, $source, $type, $created, $actor, $revision, $status, $payload)
            on conflict(OverlayId) do update set
                Revision = excluded.Revision,
                Status = excluded.Status,
                PayloadJson = excluded.PayloadJson;

            insert into LocalItemOverlayRevision (
                OverlayRevisionId, OverlayId, Revision, PayloadJson, CreatedAtUtc, CreatedBy)
            values ($revisionId, $id, $revision, $payload, $created, $actor)
            on conflict(OverlayId, Revision) do nothing;
            """;
        command.Parameters.AddWithValue("$id", overlay.OverlayId);
        command.Parameters.AddWithValue("$org", overlay.OrganisationId);
        command.Parameters.AddWithValue("$source", overlay.SourceItemId);
        command.Parameters.AddWithValue("$type", overlay.OverlayType);
        // The "O" format keeps fractional seconds and the DateTime Kind in the stored text. The
        // loaders sort on this text column, and that text order matches time order only when every
        // value is written in this same format and Kind.
        command.Parameters.AddWithValue("$created", overlay.CreatedAt.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$actor", overlay.CreatedBy);
        command.Parameters.AddWithValue("$revision", overlay.Revision);
        command.Parameters.AddWithValue("$status", overlay.Status);
        command.Parameters.AddWithValue("$payload", overlay.PayloadJson);
        // A new id is generated on every call, but it is stored only if the revision row is
        // actually inserted. When the (OverlayId, Revision) pair already exists, the id is
        // discarded.
        command.Parameters.AddWithValue("$revisionId", Guid.NewGuid());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns every item overlay for the organisation, oldest CreatedAtUtc first, or an empty list
    /// when none exist. Reader indices 0–8 follow the select list and the record's constructor
    /// order, so reordering either one breaks the mapping.
    /// </summary>
    public IReadOnlyList<LocalItemOverlayRecord> LoadItemOverlays(Guid organisationId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            select OverlayId, OrganisationId, SourceItemId, OverlayType, CreatedAtUtc, CreatedBy, Revision, Status, PayloadJson
            from LocalItemOverlay
            where OrganisationId = $org
            order by CreatedAtUtc;
            """;
        command.Parameters.AddWithValue("$org", organisationId);

        using var reader = command.ExecuteReader();
        var output = new List<LocalItemOverlayRecord>();
        while (reader.Read())
        {
            output.Add(new LocalItemOverlayRecord(
                reader.GetGuid(0),
                reader.GetGuid(1),
                reader.GetString(2),
                reader.GetString(3),
                DateTime.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.GetGuid(5),
                reader.GetInt32(6),
                reader.GetString(7),
                reader.GetString(8)));
        }

        return output;
    }

    /// <summary>
    /// Follows the same upsert-plus-history pattern as SaveItemOverlay, but uses the payroll
    /// employee tables and keys the source on SourceEmployeeId. Only Revision, Status and
    /// PayloadJson are overwritten on conflict. A repeated revision number leaves the existing
    /// history row untouched.
    /// </summary>
    public void SavePayrollEmployeeOverlay(LocalPayrollEmployeeOverlayRecord overlay)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            insert into LocalPayrollEmployeeOverlay (
                OverlayId, OrganisationId, SourceEmployeeId, OverlayType, CreatedAtUtc,
                CreatedBy, Revision, Status, PayloadJson)
            values ($id, $org, $source, $type, $created, $actor, $revision, $status, $payload)
            on conflict(OverlayId) do update set
                Revision = excluded.Revision,
                Status = excluded.Status,
                PayloadJson = excluded.PayloadJson;

            insert into LocalPayrollEmployeeOverlayRevision (
                OverlayRevisionId, OverlayId, Revision, PayloadJson, CreatedAtUtc, CreatedBy)
            values ($revisionId, $id, $revision, $payload, $created, $actor)
            on conflict(OverlayId, Revision) do nothing;
            """;
        command.Parameters.AddWithValue("$id", overlay.OverlayId);
        command.Parameters.AddWithValue("$org", overlay.OrganisationId);
        // The $source name is reused from the item overlay method, but here it binds
        // SourceEmployeeId.
        command.Parameters.AddWithValue("$source", overlay.SourceEmployeeId);
        command.Parameters.AddWithValue("$type", overlay.OverlayType);
        command.Parameters.AddWithValue("$created", overlay.CreatedAt.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$actor", overlay.CreatedBy);
        command.Parameters.AddWithValue("$revision", overlay.Revision);
        command.Parameters.AddWithValue("$status", overlay.Status);
        command.Parameters.AddWithValue("$payload", overlay.PayloadJson);
        command.Parameters.AddWithValue("$revisionId", Guid.NewGuid());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the organisation's payroll employee overlays, oldest CreatedAtUtc first. The column
    /// positions match LocalPayrollEmployeeOverlayRecord's constructor in the same way as
    /// LoadItemOverlays.
    /// </summary>
    public IReadOnlyList<LocalPayrollEmployeeOverlayRecord> LoadPayrollEmployeeOverlays(Guid organisationId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            select OverlayId, OrganisationId, SourceEmployeeId, OverlayType, CreatedAtUtc, CreatedBy, Revision, Status, PayloadJson
            from LocalPayrollEmployeeOverlay
            where OrganisationId = $org
            order by CreatedAtUtc;
            """;
        command.Parameters.AddWithValue("$org", organisationId);

        using var reader = command.ExecuteReader();
        var output = new List<LocalPayrollEmployeeOverlayRecord>();
        while (reader.Read())
        {
            output.Add(new LocalPayrollEmployeeOverlayRecord(
                reader.GetGuid(0),
                reader.GetGuid(1),
                reader.GetString(2),
                reader.GetString(3),
                DateTime.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.GetGuid(5),
                reader.GetInt32(6),
                reader.GetString(7),
                reader.GetString(8)));
        }

        return output;
    }

    /// <summary>
    /// Upserts an operational overlay and appends its revision. On conflict every column except
    /// OverlayId, OrganisationId, EntityType, SourceEntityId, OverlayType, CreatedAtUtc and
    /// CreatedBy is replaced, so identity and creation data stay fixed while the local id, state
    /// columns, source-version data and payload follow the latest save. The history row takes its
    /// ChangedAtUtc and ChangedBy from the overlay's Updated values and its ValidationSummary from
    /// ValidationState. Like the other overlays, that row is written only once per revision number.
    /// </summary>
    public void SaveOperationalOverlay(LocalOperationalOverlayRecord overlay)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            insert into LocalOperationalOverlay (
                OverlayId, OrganisationId, EntityType, SourceEntityId, LocalEntityId, OverlayType,
                CreatedAtUtc, CreatedBy, UpdatedAtUtc, UpdatedBy, Revision, Status, ValidationState,
                ConflictState, RemoteSyncState, SourceSnapshotId, SourceSystem, SourceEntityType,
                SourceEntityVersion, PayloadJson)
            values ($id, $org, $entityType, $source, $local, $type, $created, $createdBy,
                $updated, $updatedBy, $revision, $status, $validation, $conflict, $remote,
                $snapshot, $sourceSystem, $sourceEntityType, $sourceEntityVersion, $payload)
            on conflict(OverlayId) do update set
                LocalEntityId = excluded.LocalEntityId,
                UpdatedAtUtc = excluded.UpdatedAtUtc,
                UpdatedBy = excluded.UpdatedBy,
                Revision = excluded.Revision,
                Status = excluded.Status,
                ValidationState = excluded.ValidationState,
                ConflictState = excluded.ConflictState,
                RemoteSyncState = excluded.RemoteSyncState,
                SourceSnapshotId = excluded.SourceSnapshotId,
                SourceSystem = excluded.SourceSystem,
                SourceEntityType = excluded.SourceEntityType,
                SourceEntityVersion = excluded.SourceEntityVersion,
                PayloadJson = excluded.PayloadJson;

            insert into LocalOperationalOverlayRevision (
                OverlayRevisionId, OverlayId, Revision, PayloadJson, ChangedAtUtc, ChangedBy,
                ChangeReason, ValidationSummary, SourceSnapshotId)
            values ($revisionId, $id, $revision, $payload, $updated, $updatedBy,
                $changeReason, $validation, $snapshot)
            on conflict(OverlayId, Revision) do nothing;
            """;
        command.Parameters.AddWithValue("$id", overlay.OverlayId);
        command.Parameters.AddWithValue("$org", overlay.OrganisationId);
        command.Parameters.AddWithValue("$entityType", overlay.EntityType);
        command.Parameters.AddWithValue("$source", overlay.SourceEntityId);
        command.Parameters.AddWithValue("$local", overlay.LocalEntityId);
        command.Parameters.AddWithValue("$type", overlay.OverlayType);
        // CreatedAt is only kept on the first insert, because the upsert never overwrites
        // CreatedAtUtc. UpdatedAt on the next parameter is written on every save and also stamps
        // the revision row.
        command.Parameters.AddWithValue("$created", overlay.CreatedAt.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$createdBy", overlay.CreatedBy);
        command.Parameters.AddWithValue("$updated", overlay.UpdatedAt.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$updatedBy", overlay.UpdatedBy);
        command.Parameters.AddWithValue("$revision", overlay.Revision);
        command.Parameters.AddWithValue("$status", overlay.Status);
        command.Parameters.AddWithValue("$validation", overlay.ValidationState);
        command.Parameters.AddWithValue("$conflict", overlay.ConflictState);
        command.Parameters.AddWithValue("$remote", overlay.RemoteSyncState);
        // $snapshot is bound once but written twice: to the current row's SourceSnapshotId and to
        // the revision row's SourceSnapshotId.
        command.Parameters.AddWithValue("$snapshot", overlay.SourceSnapshotId);
        command.Parameters.AddWithValue("$sourceSystem", overlay.SourceSystem);
        command.Parameters.AddWithValue("$sourceEntityType", overlay.SourceEntityType);
        command.Parameters.AddWithValue("$sourceEntityVersion", overlay.SourceEntityVersion);
        command.Parameters.AddWithValue("$payload", overlay.PayloadJson);
        // ChangeReason has no column in LocalOperationalOverlay. It is stored only in the revision
        // row, so LoadOperationalOverlayRevisions is the only place in this code that reads it
        // back.
        command.Parameters.AddWithValue("$changeReason", overlay.ChangeReason);
        command.Parameters.AddWithValue("$revisionId", Guid.NewGuid());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns all of the organisation's operational overlays, ordered by UpdatedAtUtc ascending,
    /// so the most recently saved overlay comes last. Rows are mapped by ReadOperationalOverlay,
    /// which depends on this exact select order.
    /// </summary>
    public IReadOnlyList<LocalOperationalOverlayRecord> LoadOperationalOverlays(Guid organisationId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            select OverlayId, OrganisationId, EntityType, SourceEntityId, LocalEntityId, OverlayType,
                   CreatedAtUtc, CreatedBy, UpdatedAtUtc, UpdatedBy, Revision, Status, ValidationState,
                   ConflictState, RemoteSyncState, SourceSnapshotId, SourceSystem, SourceEntityType,
                   SourceEntityVersion, PayloadJson
            from LocalOperationalOverlay
            where OrganisationId = $org
            order by UpdatedAtUtc;
            """;
        command.Parameters.AddWithValue("$org", organisationId);

        using var reader = command.ExecuteReader();
        var output = new List<LocalOperationalOverlayRecord>();
        while (reader.Read())
            output.Add(ReadOperationalOverlay(reader));

        return output;
    }

    /// <summary>
    /// Narrows the list to one entity type and source id. Because the upsert key is OverlayId,
    /// several overlays can share the same source entity, so this can return more than one row. The
    /// last row has the latest UpdatedAtUtc.
    /// </summary>
    public IReadOnlyList<LocalOperationalOverlayRecord> LoadOperationalOverlays(Guid organisationId, string entityType, string sourceEntityId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        // This select list must stay identical to the one in the organisation-wide overload,
        // because both feed ReadOperationalOverlay by position.
        command.CommandText =
            """
            select OverlayId, OrganisationId, EntityType, SourceEntityId, LocalEntityId, OverlayType,
                   CreatedAtUtc, CreatedBy, UpdatedAtUtc, UpdatedBy, Revision, Status, ValidationState,
                   ConflictState, RemoteSyncState, SourceSnapshotId, SourceSystem, SourceEntityType,
                   SourceEntityVersion, PayloadJson
            from LocalOperationalOverlay
            where OrganisationId = $org and EntityType = $entityType and SourceEntityId = $source
            order by UpdatedAtUtc;
            """;
        command.Parameters.AddWithValue("$org", organisationId);
        command.Parameters.AddWithValue("$entityType", entityType);
        command.Parameters.AddWithValue("$source", sourceEntityId);

        using var reader = command.ExecuteReader();
        var output = new List<LocalOperationalOverlayRecord>();
        while (reader.Read())
            output.Add(ReadOperationalOverlay(reader));

        return output;
    }

    /// <summary>
    /// Returns one operational overlay's history, ordered by the integer Revision column, so the
    /// order is numeric rather than textual. Only the first save of each revision number appears,
    /// since later saves with the same number are ignored by the insert.
    /// </summary>
    public IReadOnlyList<LocalOperationalOverlayRevisionRecord> LoadOperationalOverlayRevisions(Guid overlayId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            select OverlayRevisionId, OverlayId, Revision, PayloadJson, ChangedAtUtc, ChangedBy,
                   ChangeReason, ValidationSummary, SourceSnapshotId
            from LocalOperationalOverlayRevision
            where OverlayId = $overlay
            order by Revision;
            """;
        command.Parameters.AddWithValue("$overlay", overlayId);

        using var reader = command.ExecuteReader();
        var output = new List<LocalOperationalOverlayRevisionRecord>();
        while (reader.Read())
        {
            output.Add(new LocalOperationalOverlayRevisionRecord(
                reader.GetGuid(0),
                reader.GetGuid(1),
                reader.GetInt32(2),
                reader.GetString(3),
                DateTime.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.GetGuid(5),
                reader.GetString(6),
                reader.GetString(7),
                reader.GetString(8)));
        }

        return output;
    }

    /// <summary>
    /// Maps one operational overlay row by fixed position: 0–1 are Guids, 6 and 8 are timestamp
    /// text, 7 and 9 are actor Guids, 10 is the revision number, and the rest are strings. Both
    /// LoadOperationalOverlays overloads must select their twenty columns in exactly this order.
    /// </summary>
    private static LocalOperationalOverlayRecord ReadOperationalOverlay(SqliteDataReader reader)
    {
        return new LocalOperationalOverlayRecord(
            reader.GetGuid(0),
            reader.GetGuid(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetString(4),
            reader.GetString(5),
            DateTime.Parse(reader.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            reader.GetGuid(7),
            DateTime.Parse(reader.GetString(8), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            reader.GetGuid(9),
            reader.GetInt32(10),
            reader.GetString(11),
            reader.GetString(12),
            reader.GetString(13),
            reader.GetString(14),
            reader.GetString(15),
            reader.GetString(16),
            reader.GetString(17),
            reader.GetString(18),
            reader.GetString(19));
    }

    /// <summary>
    /// Plain insert with no conflict clause, so this code only appends audit events and never
    /// updates them. A repeated AuditEventId meets whatever constraint the table defines.
    /// </summary>
    public void SavePayrollAuditEvent(LocalPayrollAuditEventRecord auditEvent)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            insert into LocalPayrollAuditEvent (
                AuditEventId, OrganisationId, SourceEmployeeId, EventType, FieldName,
                PayloadJson, OccurredAtUtc, ActorUserId)
            values ($id, $org, $source, $type, $field, $payload, $occurred, $actor);
            """;
        command.Parameters.AddWithValue("$id", auditEvent.AuditEventId);
        command.Parameters.AddWithValue("$org", auditEvent.OrganisationId);
        command.Parameters.AddWithValue("$source", auditEvent.SourceEmployeeId);
        command.Parameters.AddWithValue("$type", auditEvent.EventType);
        command.Parameters.AddWithValue("$field", auditEvent.FieldName);
        command.Parameters.AddWithValue("$payload", auditEvent.PayloadJson);
        // OccurredAt uses the same "O" text as the other timestamps so the descending sort in
        // LoadPayrollAuditEvents follows time order.
        command.Parameters.AddWithValue("$occurred", auditEvent.OccurredAt.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$actor", auditEvent.ActorUserId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the organisation's payroll audit events newest first, across all employees. Any
    /// filtering by SourceEmployeeId is left to the caller.
    /// </summary>
    public IReadOnlyList<LocalPayrollAuditEventRecord> LoadPayrollAuditEvents(Guid organisationId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            select AuditEventId, OrganisationId, SourceEmployeeId, EventType, FieldName, PayloadJson, OccurredAtUtc, ActorUserId
            from LocalPayrollAuditEvent
            where OrganisationId = $org
            order by OccurredAtUtc desc;
            """;
        command.Parameters.AddWithValue("$org", organisationId);

        using var reader = command.ExecuteReader();
        var output = new List<LocalPayrollAuditEventRecord>();
        while (reader.Read())
        {
            output.Add(new LocalPayrollAuditEventRecord(
                reader.GetGuid(0),
                reader.GetGuid(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                DateTime.Parse(reader.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.GetGuid(7)));
        }

        return output;
    }

    /// <summary>
    /// Appends one activity event tied to an invoice id. There is no upsert here, so every call
    /// adds a new row.
    /// </summary>
    public void SaveActivityEvent(LocalActivityEventRecord activity)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            insert into LocalActivityEvent (
                ActivityEventId, OrganisationId, SourceInvoiceId, Category, Description, Layer, OccurredAtUtc)
            values ($id, $org, $source, $category, $description, $layer, $occurred);
            """;
        command.Parameters.AddWithValue("$id", activity.ActivityEventId);
        command.Parameters.AddWithValue("$org", activity.OrganisationId);
        command.Parameters.AddWithValue("$source", activity.SourceInvoiceId);
        command.Parameters.AddWithValue("$category", activity.Category);
        command.Parameters.AddWithValue("$description", activity.Description);
        command.Parameters.AddWithValue("$layer", activity.Layer);
        // The value comes from OccurredAtUtc and is stored as "O" text for the same sort and
        // round-trip parsing used by the other tables.
        command.Parameters.AddWithValue("$occurred", activity.OccurredAtUtc.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns one invoice's activity events for the organisation, newest first. An empty list
    /// means none were recorded for that pair.
    /// </summary>
    public IReadOnlyList<LocalActivityEventRecord> LoadActivityEvents(Guid organisationId, string sourceInvoiceId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            select ActivityEventId, OrganisationId, SourceInvoiceId, Category, Description, Layer, OccurredAtUtc
            from LocalActivityEvent
            where OrganisationId = $org and SourceInvoiceId = $source
            order by OccurredAtUtc desc;
            """;
        command.Parameters.AddWithValue("$org", organisationId);
        command.Parameters.AddWithValue("$source", sourceInvoiceId);

        using var reader = command.ExecuteReader();
        var output = new List<LocalActivityEventRecord>();
        while (reader.Read())
        {
            output.Add(new LocalActivityEventRecord(
                reader.GetGuid(0),
                reader.GetGuid(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                DateTime.Parse(reader.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)));
        }

        return output;
    }

    /// <summary>
    /// Upserts a draft keyed by DraftId. The whole record is stored as JSON, and its summary fields
    /// are copied into their own columns. sourceInvoiceId comes from the caller rather than from
    /// the draft, and a later save can move a draft to another invoice id. On conflict every column
    /// except DraftId, OrganisationId and CreatedAtUtc is replaced. No revision history is kept for
    /// drafts.
    /// </summary>
    public void SaveDraft(DraftAccountingDocumentRecord draft, string sourceInvoiceId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        // The serialized record is what LoadDrafts later deserializes. The separate total and
        // status columns are written alongside it but are not read back in this code.
        var payloadJson = JsonSerializer.Serialize(draft);

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            insert into LocalDraftOverlay (
                DraftId, OrganisationId, SourceInvoiceId, DocumentType, Status, Reference, CurrencyCode,
                NetTotal, TaxTotal, GrossTotal, Revision, PayloadJson, CreatedAtUtc, UpdatedAtUtc)
            values (
                $id, $org, $source, $type, $status, $reference, $currency,
                $net, $tax, $gross, $revision, $payload, $created, $updated)
            on conflict(DraftId) do update set
                SourceInvoiceId = excluded.SourceInvoiceId,
                DocumentType = excluded.DocumentType,
                Status = excluded.Status,
                Reference = excluded.Reference,
                CurrencyCode = excluded.CurrencyCode,
                NetTotal = excluded.NetTotal,
                TaxTotal = excluded.TaxTotal,
                GrossTotal = excluded.GrossTotal,
                Revision = excluded.Revision,
                PayloadJson = excluded.PayloadJson,
                UpdatedAtUtc = excluded.UpdatedAtUtc;
            """;
        command.Parameters.AddWithValue("$id", draft.DraftId);
        command.Parameters.AddWithValue("$org", draft.OrganisationId);
        command.Parameters.AddWithValue("$source", sourceInvoiceId);
        command.Parameters.AddWithValue("$type", draft.DocumentType);
        command.Parameters.AddWithValue("$status", draft.Status);
        // A null Reference is passed as DBNull.Value, which binds SQL NULL. A plain null would
        // leave the parameter without a value.
        command.Parameters.AddWithValue("$reference", (object?)draft.Reference ?? DBNull.Value);
        command.Parameters.AddWithValue("$currency", draft.CurrencyCode);
        command.Parameters.AddWithValue("$net", draft.NetTotal);
        command.Parameters.AddWithValue("$tax", draft.TaxTotal);
        command.Parameters.AddWithValue("$gross", draft.GrossTotal);
        command.Parameters.AddWithValue("$revision", draft.Revision);
        command.Parameters.AddWithValue("$payload", payloadJson);
        command.Parameters.AddWithValue("$created", draft.CreatedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$updated", draft.UpdatedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the organisation's drafts, most recently updated first, each paired with its stored
    /// source invoice id. Only SourceInvoiceId and PayloadJson are read, so the draft is rebuilt
    /// entirely from the JSON, and the summary columns have no effect on the result.
    /// </summary>
    public IReadOnlyList<PersistedDraftAccountingDocumentRecord> LoadDrafts(Guid organisationId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            select SourceInvoiceId, PayloadJson
            from LocalDraftOverlay
            where OrganisationId = $org
            order by UpdatedAtUtc desc;
            """;
        command.Parameters.AddWithValue("$org", organisationId);

        using var reader = command.ExecuteReader();
        var output = new List<PersistedDraftAccountingDocumentRecord>();

        while (reader.Read())
        {
            var sourceInvoiceId = reader.GetString(0);
            // Deserialize returns null when the stored JSON is the literal null. That case throws
            // instead of adding a null draft, and one bad row stops the whole load.
            var draft = JsonSerializer.Deserialize<DraftAccountingDocumentRecord>(reader.GetString(1))
                ?? throw new InvalidOperationException("Could not deserialize persisted draft overlay.");

            output.Add(new PersistedDraftAccountingDocumentRecord(sourceInvoiceId, draft));
        }

        return output;
    }
}
