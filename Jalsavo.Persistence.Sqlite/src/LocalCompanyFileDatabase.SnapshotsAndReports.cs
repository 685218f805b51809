/*
 * Reads and writes the SQLite company file's snapshot history, temporal entity snapshots,
 * rendered-document evidence, invoice and contact overlays, and stored source reports, and answers
 * which accepted evidence is newest. Each public method opens and disposes its own connection,
 * calls RunMigrations on it, runs one SQL command with named parameters and maps the rows to
 * records. No connection or transaction is held between calls. Writes format timestamps with the
 * "O" round-trip specifier, and reads parse them back with the invariant culture and
 * RoundtripKind. Several queries union datapack-backed rows with ImportBatch-backed rows so
 * callers get both sources in one ordered list.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Jalsavo.Import.GardeVo;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Persistence.Sqlite;

/// <summary>
/// One row of LoadSnapshotHistory. SourceKind is "Datapack" or "XML". SnapshotNumber is the backup
/// library id cast to text, or the import's source file name. XmlContentHash may be null.
/// SourceRecordCount counts the linked entity snapshots or source records.
/// </summary>
public sealed record CompanyFileSnapshotHistoryRecord(
    string SourceKind,
    string SnapshotNumber,
    DateTime CapturedAtUtc,
    string BackupType,
    string? XmlContentHash,
    int SourceRecordCount);

public sealed partial class LocalCompanyFileDatabase :
    Jalsavo.Application.Temporal.ITemporalSnapshotStore,
    Jalsavo.Application.Sync.IAcceptedProviderEvidenceLookup,
    Jalsavo.Application.Timeline.IDocumentTimelineEvidenceStore,
    Jalsavo.Application.Sync.IProviderPublishingStore,
    Jalsavo.Application.Sync.IProviderPublishingCandidateSource
{
    /// <summary>
    /// Merges datapack snapshots and XML import batches into one history list, oldest first, with a
    /// child-row count for each entry.
    /// </summary>
    public IReadOnlyList<CompanyFileSnapshotHistoryRecord> LoadSnapshotHistory()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        // A union takes its column names from the first select, so "order by CapturedAtUtc" also
        // orders the XML rows by their ImportedAtUtc. Timestamps are compared as text, so the
        // order is chronological only while every stored value uses the same round-trip format.
        // Each correlated count(*) gives 0 rather than null for an entry with no children.
        command.CommandText = """
select 'Datapack' as SourceKind,
       cast(BackupLibraryId as text) as SnapshotNumber,
       CapturedAtUtc,
       BackupType,
       XmlContentHash,
       (
           select count(*)
           from EntitySnapshot e
           where e.DatapackSnapshotId = d.DatapackSnapshotId
       ) as SourceRecordCount
from DatapackSnapshot d
union all
select 'XML',
       SourceFileName,
       ImportedAtUtc,
       'Imported XML snapshot',
       SourceChecksumSha256,
       (
           select count(*)
           from SourceRecord r
           where r.ImportBatchId = b.ImportBatchId
       )
from ImportBatch b
order by CapturedAtUtc;
""";

        using var reader = command.ExecuteReader();
        var records = new List<CompanyFileSnapshotHistoryRecord>();
        while (reader.Read())
        {
            // The column order must match the record's constructor. SQLite returns count(*) as a
            // 64-bit integer, so the value goes through Convert.ToInt32 instead of GetInt32. A
            // null count becomes 0, and a null hash stays null.
            records.Add(new CompanyFileSnapshotHistoryRecord(
                reader.GetString(0),
                reader.GetString(1),
                DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? 0 : Convert.ToInt32(reader.GetValue(5), CultureInfo.InvariantCulture)));
        }

        return records;
    }

    /// <summary>
    /// Rebuilds one backup set from the open-ended (ValidToObservedUtc is null) GardeVo/Xero
    /// snapshots, labelled with the newest datapack import. Returns null if there has been no
    /// import, or if an import exists but no current snapshot remains.
    /// </summary>
    public TemporalProjectionRecord? LoadCurrentTemporalProjection()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var manifestCommand = connection.CreateCommand();
        // Only the newest DatapackImport supplies the projection's label and manifest checksum.
        // With no import at all, the method returns null before it reads EntitySnapshot.
        manifestCommand.CommandText = """
select PackageName, ManifestChecksumSha256, ManifestJson
from DatapackImport
order by ImportedAtUtc desc
limit 1;
""";
        using var manifestReader = manifestCommand.ExecuteReader();
        if (!manifestReader.Read())
        {
            return null;
        }

        var packageName = manifestReader.GetString(0);
        var manifestChecksum = manifestReader.GetString(1);
        var manifestJson = manifestReader.GetString(2);
        // Releases the manifest reader before the second command runs on the same connection.
        manifestReader.Close();

        using var command = connection.CreateCommand();
        // Rows with a null ValidToObservedUtc are the current versions. Ordering by type, id and
        // capture time makes the row sequence fixed before grouping.
        command.CommandText = """
select PayloadJson, CapturedAtUtc, ImportBatchId, DatapackSnapshotId
from EntitySnapshot
where SourceSystem = 'GardeVo/Xero'
  and ValidToObservedUtc is null
order by EntityType, EntityId, CapturedAtUtc;
""";

        using var reader = command.ExecuteReader();
        var currentRows = new List<TemporalProjectionSourceRow>();
        while (reader.Read())
        {
            // Every current row must have no ImportBatchId and must have a DatapackSnapshotId. A
            // single row that breaks either rule aborts the whole projection with an exception; it
            // is not skipped.
            if (!reader.IsDBNull(2))
            {
                throw new InvalidOperationException("Datapack temporal projection cannot use ImportBatch-backed entity snapshots.");
            }

            if (reader.IsDBNull(3))
            {
                throw new InvalidOperationException("Datapack temporal projection requires every current entity snapshot to reference a DatapackSnapshot.");
            }

            var capturedAtUtc = DateTime.Parse(
                reader.GetString(1),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind);
            currentRows.Add(ReadTemporalProjectionRow(reader.GetString(0), capturedAtUtc));
        }

        // An import can exist with no current GardeVo/Xero rows. That case also returns null, the
        // same as having no import.
        if (currentRows.Count == 0)
        {
            return null;
        }

        // Rows that share a ProjectionKey collapse to one. The newest CapturedAtUtc wins, and on a
        // tie the ordinally greater RawXml wins, so the choice never depends on row order.
        // Example: two rows captured at the same instant with RawXml "<A>1" and "<A>2" keep
        // "<A>2".
        var representativeRows = currentRows
            .GroupBy(it => it.ProjectionKey, StringComparer.Ordinal)
            .Select(group => group
                .OrderByDescending(row => row.CapturedAtUtc)
                .ThenByDescending(row => row.RawXml, StringComparer.Ordinal)
                .First())
            .ToArray();

        var rawXml = BuildBackupSetXml(representativeRows);

        // The hash is taken over the rebuilt XML rather than stored payloads. The count is the
        // number of representative rows, not the number of current rows read: 5 current rows over
        // 3 projection keys report 3.
        return new TemporalProjectionRecord(
            $"{packageName} current temporal projection",
            ComputeSha256(rawXml),
            rawXml,
            representativeRows.Length,
            manifestChecksum);
    }

    /// <summary>
    /// Returns every stored version of one entity, oldest ValidFromObservedUtc first, including
    /// closed versions. All four keys must match by SQL equality.
    /// </summary>
    public IReadOnlyList<EntitySnapshotRecord> LoadEntitySnapshots(
        string companyId,
        string sourceSystem,
        string entityType,
        string entityId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText = """
select SnapshotId, CompanyId, EntityType, EntityId, SourceSystem, SourceRecordId,
       SourceUpdatedAtUtc, CapturedAtUtc, ValidFromObservedUtc, ValidToObservedUtc,
       PayloadHash, PayloadJson, ImportBatchId, DatapackSnapshotId, WebhookEventId, QboEvidenceRunId
from EntitySnapshot
where CompanyId = $company
  and SourceSystem = $sourceSystem
  and EntityType = $entityType
  and EntityId = $entityId
order by ValidFromObservedUtc;
""";
        command.Parameters.AddWithValue("$company", companyId);
        command.Parameters.AddWithValue("$sourceSystem", sourceSystem);
        command.Parameters.AddWithValue("$entityType", entityType);
        command.Parameters.AddWithValue("$entityId", entityId);

        using var reader = command.ExecuteReader();
        var snapshots = new List<EntitySnapshotRecord>();
        while (reader.Read())
        {
            // Columns 6 and 9 are the nullable source-update and valid-to times. Columns 12 to 15
            // are nullable links to the import batch, datapack snapshot, webhook event and
            // evidence run. The constructor order must follow the select list.
            snapshots.Add(new EntitySnapshotRecord(
                reader.GetGuid(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                ReadNullableDate(reader, 6),
                DateTime.Parse(reader.GetString(7), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                DateTime.Parse(reader.GetString(8), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                ReadNullableDate(reader, 9),
                reader.GetString(10),
                reader.GetString(11),
                ReadNullableGuid(reader, 12),
                ReadNullableGuid(reader, 13),
                ReadNullableGuid(reader, 14),
                ReadNullableGuid(reader, 15)));
        }

        return snapshots;
    }

    /// <summary>
    /// Returns one newest snapshot for each entity of a type, whether or not that version is still
    /// open-ended.
    /// </summary>
    public IReadOnlyList<EntitySnapshotRecord> LoadLatestEntitySnapshots(
        string companyId,
        string sourceSystem,
        string entityType)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText = """
select SnapshotId, CompanyId, EntityType, EntityId, SourceSystem, SourceRecordId,
       SourceUpdatedAtUtc, CapturedAtUtc, ValidFromObservedUtc, ValidToObservedUtc,
       PayloadHash, PayloadJson, ImportBatchId, DatapackSnapshotId, WebhookEventId, QboEvidenceRunId
from EntitySnapshot
where CompanyId = $company
  and SourceSystem = $sourceSystem
  and EntityType = $entityType
order by EntityId, CapturedAtUtc desc, ValidFromObservedUtc desc;
""";
        command.Parameters.AddWithValue("$company", companyId);
        command.Parameters.AddWithValue("$sourceSystem", sourceSystem);
        command.Parameters.AddWithValue("$entityType", entityType);

        using var reader = command.ExecuteReader();
        var snapshots = new List<EntitySnapshotRecord>();
        while (reader.Read())
        {
            snapshots.Add(new EntitySnapshotRecord(
                reader.GetGuid(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                ReadNullableDate(reader, 6),
                DateTime.Parse(reader.GetString(7), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                DateTime.Parse(reader.GetString(8), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                ReadNullableDate(reader, 9),
                reader.GetString(10),
                reader.GetString(11),
                ReadNullableGuid(reader, 12),
                ReadNullableGuid(reader, 13),
                ReadNullableGuid(reader, 14),
                ReadNullableGuid(reader, 15)));
        }

        // The SQL order does not choose the winner; this LINQ sort does. Grouping by EntityId
        // ignores case, so "inv-1" and "INV-1" merge into one group. The group keeps the row with
        // the latest CapturedAtUtc, then the latest ValidFromObservedUtc. Example: captures at
        // 10:00 and 11:00 keep the 11:00 row.
        return snapshots
            .GroupBy(record => record.EntityId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(record => record.CapturedAtUtc)
                .ThenByDescending(record => record.ValidFromObservedUtc)
                .First())
            .ToArray();
    }

    /// <summary>
    /// Explicit interface implementation over the public overload. It keeps the same oldest-first
    /// order and drops the four link-id columns that TemporalEntitySnapshot does not carry.
    /// </summary>
    IReadOnlyList<Jalsavo.Application.Temporal.TemporalEntitySnapshot> Jalsavo.Application.Temporal.ITemporalSnapshotStore.LoadEntitySnapshots(
        string companyId,
        string sourceSystem,
        string entityType,
        string entityId)
    {
        return LoadEntitySnapshots(companyId, sourceSystem, entityType, entityId)
            .Select(snapshot => new Jalsavo.Application.Temporal.TemporalEntitySnapshot(
                snapshot.SnapshotId,
                snapshot.CompanyId,
                snapshot.EntityType,
                snapshot.EntityId,
                snapshot.SourceSystem,
                snapshot.SourceRecordId,
                snapshot.SourceUpdatedAtUtc,
                snapshot.CapturedAtUtc,
                snapshot.ValidFromObservedUtc,
                snapshot.ValidToObservedUtc,
                snapshot.PayloadHash,
                snapshot.PayloadJson))
            .ToArray();
    }

    /// <summary>
    /// Picks the company whose most recent snapshot is the newest across all companies. It returns
    /// null when EntitySnapshot is empty, because ExecuteScalar then yields null and the "as
    /// string" cast passes null through.
    /// </summary>
    public string? GetLatestTemporalCompanyId()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText = """
select CompanyId
from EntitySnapshot
group by CompanyId
order by max(CapturedAtUtc) desc
limit 1;
""";

        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Evidence is insert-once by RenderId. A second save with the same RenderId leaves the first
    /// row untouched and reports no error.
    /// </summary>
    public void SaveRenderedDocumentEvidence(RenderedDocumentEvidenceRecord evidence)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText = """
insert into RenderedDocumentEvidence (
    RenderId, CompanyId, DocumentId, DocumentType, RenderedAtUtc, RenderPurpose,
    TemplateId, TemplateVersionId, RenderModelHash, OutputHash, OutputPath,
    SourceSnapshotIdsUsedJson, OverlayIdsUsedJson)
values (
    $id, $company, $document, $type, $rendered, $purpose,
    $template, $templateVersion, $modelHash, $outputHash, $path,
    $snapshots, $overlays)
on conflict(RenderId) do nothing;
""";
        command.Parameters.AddWithValue("$id", evidence.RenderId);
        command.Parameters.AddWithValue("$company", evidence.CompanyId);
        command.Parameters.AddWithValue("$document", evidence.DocumentId);
        command.Parameters.AddWithValue("$type", evidence.DocumentType);
        // The "O" round-trip format keeps the kind and full precision, so
        // LoadRenderedDocumentEvidence can parse the value back and order rows by text.
        command.Parameters.AddWithValue("$rendered", evidence.RenderedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$purpose", evidence.RenderPurpose);
        command.Parameters.AddWithValue("$template", evidence.TemplateId);
        command.Parameters.AddWithValue("$templateVersion", evidence.TemplateVersionId);
        command.Parameters.AddWithValue("$modelHash", evidence.RenderModelHash);
        command.Parameters.AddWithValue("$outputHash", evidence.OutputHash);
        // A null OutputPath is bound as DBNull.Value so the column stores SQL null.
        // LoadRenderedDocumentEvidence maps that null back with IsDBNull.
        command.Parameters.AddWithValue("$path", evidence.OutputPath ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$snapshots", evidence.SourceSnapshotIdsUsedJson);
        command.Parameters.AddWithValue("$overlays", evidence.OverlayIdsUsedJson);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns all renders of one document for one company, newest RenderedAtUtc first.
    /// </summary>
    public IReadOnlyList<RenderedDocumentEvidenceRecord> LoadRenderedDocumentEvidence(string companyId, string documentId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText = """
select RenderId, CompanyId, DocumentId, DocumentType, RenderedAtUtc, RenderPurpose,
       TemplateId, TemplateVersionId, RenderModelHash, OutputHash, OutputPath,
       SourceSnapshotIdsUsedJson, OverlayIdsUsedJson
from RenderedDocumentEvidence
where CompanyId = $company and DocumentId = $document
order by RenderedAtUtc desc;
""";
        command.Parameters.AddWithValue("$company", companyId);
        command.Parameters.AddWithValue("$document", documentId);

        using var reader = command.ExecuteReader();
        var records = new List<RenderedDocumentEvidenceRecord>();
        while (reader.Read())
        {
            records.Add(new RenderedDocumentEvidenceRecord(
                reader.GetGuid(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                DateTime.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.GetString(5),
                reader.GetString(6),
                reader.GetString(7),
                reader.GetString(8),
                reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                reader.GetString(11),
                reader.GetString(12)));
        }

        return records;
    }

    /// <summary>
    /// Upserts the overlay header and appends its revision in one command with two statements. The
    /// revision insert ignores an existing (OverlayId, Revision) pair. Saving revision 2 twice with
    /// different payloads leaves the header holding the second payload but the revision table
    /// holding the first.
    /// </summary>
    public void SaveInvoiceOverlay(Jalsavo.Application.Accounting.LocalInvoiceOverlayRecord overlay)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        // On conflict only Revision, Status and PayloadJson change. OrganisationId, source, type,
        // creation time and creator keep their first values.
        command.CommandText = """
insert into LocalInvoiceOverlay (
    OverlayId, OrganisationId, SourceInvoiceId, OverlayType, CreatedAtUtc,
    CreatedBy, Revision, Status, PayloadJson)
values ($id, $org, $source, $type, $created, $actor, $revision, $status, $payload)
on conflict(OverlayId) do update set
    Revision = excluded.Revision,
    Status = excluded.Status,
    PayloadJson = excluded.PayloadJson;

insert into LocalInvoiceOverlayRevision (
    OverlayRevisionId, OverlayId, Revision, PayloadJson, CreatedAtUtc, CreatedBy)
values ($revisionId, $id, $revision, $payload, $created, $actor)
on conflict(OverlayId, Revision) do nothing;
""";
        command.Parameters.AddWithValue("$id", overlay.OverlayId);
        command.Parameters.AddWithValue("$org", overlay.OrganisationId);
        command.Parameters.AddWithValue("$source", overlay.SourceInvoiceId);
        command.Parameters.AddWithValue("$type", overlay.OverlayType);
        command.Parameters.AddWithValue("$created", overlay.CreatedAt.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$actor", overlay.CreatedBy);
        command.Parameters.AddWithValue("$revision", overlay.Revision);
        command.Parameters.AddWithValue("$status", overlay.Status);
        command.Parameters.AddWithValue("$payload", overlay.PayloadJson);
        // A fresh id is generated on every call. It is stored only when the revision row is new.
        command.Parameters.AddWithValue("$revisionId", Guid.NewGuid());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the current header row of each overlay for one organisation, oldest creation first.
    /// Revision history is not read here.
    /// </summary>
    public IReadOnlyList<Jalsavo.Application.Accounting.LocalInvoiceOverlayRecord> LoadInvoiceOverlays(Guid organisationId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText = """
select OverlayId, OrganisationId, SourceInvoiceId, OverlayType, CreatedAtUtc, CreatedBy, Revision, Status, PayloadJson
from LocalInvoiceOverlay
where OrganisationId = $org
order by CreatedAtUtc;
""";
        command.Parameters.AddWithValue("$org", organisationId);

        using var reader = command.ExecuteReader();
        var records = new List<Jalsavo.Application.Accounting.LocalInvoiceOverlayRecord>();
        while (reader.Read())
        {
            // CreatedBy is read as a Guid, and Revision as a 32-bit integer.
            records.Add(new Jalsavo.Application.Accounting.LocalInvoiceOverlayRecord(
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

        return records;
    }

    /// <summary>
    /// Same header-upsert and revision-append pattern as SaveInvoiceOverlay, against the contact
    /// tables. On conflict only Revision, Status and PayloadJson change. A repeated (OverlayId,
    /// Revision) keeps its first revision payload.
    /// </summary>
    public void SaveContactOverlay(LocalContactOverlayRecord overlay)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText = """
insert into LocalContactOverlay (
    OverlayId, OrganisationId, SourceContactId, OverlayType, CreatedAtUtc,
    CreatedBy, Revision, Status, PayloadJson)
values ($id, $org, $source, $type, $created, $actor, $revision, $status, $payload)
on conflict(OverlayId) do update set
    Revision = excluded.Revision,
    Status = excluded.Status,
    PayloadJson = excluded.PayloadJson;

insert into LocalContactOverlayRevision (
    OverlayRevisionId, OverlayId, Revision, PayloadJson, CreatedAtUtc, CreatedBy)
values ($revisionId, $id, $revision, $payload, $created, $actor)
on conflict(OverlayId, Revision) do nothing;
""";
        command.Parameters.AddWithValue("$id", overlay.OverlayId);
        command.Parameters.AddWithValue("$org", overlay.OrganisationId);
        command.Parameters.AddWithValue("$source", overlay.SourceContactId);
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
    /// Returns the current header row of each contact overlay for one organisation, ordered by
    /// creation time.
    /// </summary>
    public IReadOnlyList<LocalContactOverlayRecord> LoadContactOverlays(Guid organisationId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        command.CommandText = """
select OverlayId, OrganisationId, SourceContactId, OverlayType, CreatedAtUtc, CreatedBy, Revision, Status, PayloadJson
from LocalContactOverlay
where OrganisationId = $org
order by CreatedAtUtc;
""";
        command.Parameters.AddWithValue("$org", organisationId);

        using var reader = command.ExecuteReader();
        var records = new List<LocalContactOverlayRecord>();
        while (reader.Read())
        {
            records.Add(new LocalContactOverlayRecord(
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

        return records;
    }

    /// <summary>
    /// Saved source reports from imported backups and landed datapacks, newest acceptance first.
    /// </summary>
    public IReadOnlyList<Jalsavo.Application.Reporting.StoredSourceReport> LoadStoredSourceReports()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        // The second branch takes only current Report snapshots whose payload JSON holds a RawXml
        // string. "order by 3" sorts by the timestamp's position because the two branches name
        // that column differently. Each row is parsed by StoredSourceReportReader.Read.
        command.CommandText = """
            select sr.SourceRecordId, sr.RawXml, ib.ImportedAtUtc
            from SourceRecord sr
            join ImportBatch ib on ib.ImportBatchId = sr.ImportBatchId
            where sr.RecordElementName = 'Report'
            union all
            select SnapshotId, json_extract(PayloadJson, '$.RawXml'), CapturedAtUtc
            from EntitySnapshot
            where EntityType = 'Report' and ValidToObservedUtc is null and json_extract(PayloadJson, '$.RawXml') is not null
            order by 3 desc;
            """;
        using var reader = command.ExecuteReader();
        var reports = new List<Jalsavo.Application.Reporting.StoredSourceReport>();
        while (reader.Read())
        {
            reports.Add(Jalsavo.Application.Reporting.StoredSourceReportReader.Read(
                reader.GetString(0),
                reader.GetString(1),
                DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)));
        }

        return reports;
    }

    /// <summary>
    /// Maps each source account id to its account code, as saved reports name accounts by id.
    /// </summary>
    public IReadOnlyDictionary<string, string> LoadSourceReportAccountCodes()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        // Reads every Account source record and every Account snapshot version, current or closed,
        // that carries RawXml. There is no ordering, so when two rows share an account id, which
        // code survives is not fixed.
        command.CommandText = """
            select RawXml from SourceRecord where RecordElementName = 'Account'
            union all
            select json_extract(PayloadJson, '$.RawXml') from EntitySnapshot
            where EntityType = 'Account' and json_extract(PayloadJson, '$.RawXml') is not null;
            """;
        using var reader = command.ExecuteReader();
        var codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            // XElement.Parse throws on malformed XML, which aborts the whole load. Accounts
            // missing either a XeroId or a Code element are skipped.
            var account = System.Xml.Linq.XElement.Parse(reader.GetString(0));
            if (ReadElementText(account, "XeroId") is { } accountId && ReadElementText(account, "Code") is { } code)
            {
                // Keys ignore case, and the indexer lets a later row overwrite an earlier code for
                // the same id.
                codes[accountId] = code;
            }
        }

        return codes;
    }

    /// <summary>
    /// The latest accepted source evidence: a completed evidence sync run, a landed datapack or an
    /// imported backup, whichever was accepted last.
    /// </summary>
    public Jalsavo.Application.Reporting.ReportEvidenceFrontier LoadReportEvidenceFrontier()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        // Only completed sync runs with a completion time take part. A run is labelled by its
        // CandidateEndCursor, or by its RunId when that is null. Across the three sources the
        // single newest timestamp wins. When nothing qualifies, a placeholder label with a null
        // time is returned.
        command.CommandText = """
            select coalesce(CandidateEndCursor, RunId), CompletedAtUtc from GardeVoEvidenceSyncRun
            where Status = 'Completed' and CompletedAtUtc is not null
            union all
            select PackageName, ImportedAtUtc from DatapackImport
            union all
            select SourceFileName, ImportedAtUtc from ImportBatch
            order by 2 desc
            limit 1;
            """;
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? new(reader.GetString(0), DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind))
            : new("No accepted source evidence", null);
    }

    /// <summary>
    /// The GardeVo attachment whose evidence sync run last advanced the accepted cursor, or null.
    /// </summary>
    public Guid? GetAcceptedEvidenceAttachmentId(Guid localOrganisationId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        // Follows the organisation's sync state to its LastSuccessfulRunId and returns that run's
        // attachment. The join yields no row when the organisation has no state, or when the
        // recorded run id matches no run.
        return ScalarGuid(
            connection,
            """
            select run.AttachmentId
            from GardeVoEvidenceSyncState state
            join GardeVoEvidenceSyncRun run on run.RunId = state.LastSuccessfulRunId
            where state.LocalOrganisationId = $organisation
            limit 1;
            """,
            ("$organisation", localOrganisationId));
    }
}
