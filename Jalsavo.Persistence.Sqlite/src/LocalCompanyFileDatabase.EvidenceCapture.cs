/*
 * Stores captured source evidence in the local SQLite company file. The evidence covers QBO stream
 * outcomes, datapack snapshots, landing attestations, versioned entity snapshots, stream outcomes,
 * field coverage, supplemental history, attachments and attachment blobs. Most public methods open
 * their own connection and run migrations before a single statement, so each save commits on its
 * own. QBO windows go through a fixed sequence. PersistVerifiedQboEvidenceWindow lands a window
 * with status Candidate, LoadQboAccountingStateForVerification supplies the state to check, and
 * FinalizeQboAccountingVerification records the result and advances the accepted sync cursor only
 * on a pass. The window must be landed before it is finalized, because finalizing throws when no
 * landing row exists.
 */
using Jalsavo.Import.GardeVo;
using Jalsavo.Application.Sync;
using Jalsavo.Application.Temporal;
using Jalsavo.Application.Timeline;
using Jalsavo.Domain;
using Microsoft.Data.Sqlite;
using System.Buffers.Binary;
using System.Formats.Tar;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Jalsavo.Import.Qbo;

namespace Jalsavo.Persistence.Sqlite;

public sealed partial class LocalCompanyFileDatabase : ITemporalSnapshotStore, IAcceptedProviderEvidenceLookup, IDocumentTimelineEvidenceStore, IProviderPublishingStore, IProviderPublishingCandidateSource
{
    /// <summary>
    /// Landed outcomes are treated as immutable per (RunId, StreamName). The conflict update fires
    /// only when every stored column already equals the new value, so an identical replay changes
    /// one row and any differing replay changes none. The `is` comparison makes two NULL
    /// ReasonCodes count as equal. On a replay the stored OutcomeId is kept, so the fresh OutcomeId
    /// passed in is discarded.
    /// </summary>
    public void SaveQboStreamOutcome(QboStreamOutcomeRecord outcome)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
insert into QboStreamOutcome (
    OutcomeId, RunId, StreamName, Status, IsSelected, IsSupported, IsEntitled,
    RecordsCaptured, ReasonCode, PayloadJson)
values ($id, $run, $stream, $status, $selected, $supported, $entitled,
    $records, $reason, $payload)
on conflict(RunId, StreamName) do update set
    Status = excluded.Status,
    IsSelected = excluded.IsSelected,
    IsSupported = excluded.IsSupported,
    IsEntitled = excluded.IsEntitled,
    RecordsCaptured = excluded.RecordsCaptured,
    ReasonCode = excluded.ReasonCode,
    PayloadJson = excluded.PayloadJson
where QboStreamOutcome.Status = excluded.Status
  and QboStreamOutcome.IsSelected = excluded.IsSelected
  and QboStreamOutcome.IsSupported = excluded.IsSupported
  and QboStreamOutcome.IsEntitled = excluded.IsEntitled
  and QboStreamOutcome.RecordsCaptured = excluded.RecordsCaptured
  and QboStreamOutcome.ReasonCode is excluded.ReasonCode
  and QboStreamOutcome.PayloadJson = excluded.PayloadJson;
""";
        command.Parameters.AddWithValue("$id", outcome.OutcomeId);
        command.Parameters.AddWithValue("$run", outcome.RunId);
        command.Parameters.AddWithValue("$stream", outcome.StreamName);
        command.Parameters.AddWithValue("$status", outcome.Status);
        command.Parameters.AddWithValue("$selected", outcome.IsSelected);
        command.Parameters.AddWithValue("$supported", outcome.IsSupported);
        command.Parameters.AddWithValue("$entitled", outcome.IsEntitled);
        command.Parameters.AddWithValue("$records", outcome.RecordsCaptured);
        command.Parameters.AddWithValue("$reason", (object?)outcome.ReasonCode ?? DBNull.Value);
        command.Parameters.AddWithValue("$payload", outcome.PayloadJson);
        // SQLite reports zero changed rows when the conflict update's WHERE clause filters the row
        // out. For example, a stored RecordsCaptured of 10 replayed as 12 yields 0, and this throw
        // aborts the caller.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException($"QBO stream outcome {outcome.RunId:D}/{outcome.StreamName} conflicts with previously landed immutable evidence.");
        }
    }

    /// <summary>
    /// Upserts one row per (DatapackImportId, BackupLibraryId), and a later save overwrites every
    /// descriptive column. On conflict the existing row keeps its original DatapackSnapshotId, so
    /// the id on the record passed in is not stored.
    /// </summary>
    public void SaveDatapackSnapshot(DatapackSnapshotRecord snapshot)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
insert into DatapackSnapshot (
    DatapackSnapshotId, DatapackImportId, BackupLibraryId, BackupStartedUtc, BackupCompletedUtc,
    CapturedAtUtc, BackupType, MetadataJson, XmlContentHash, XmlPackageHash)
values ($id, $import, $library, $started, $completed, $captured, $type, $metadata, $contentHash, $packageHash)
on conflict(DatapackImportId, BackupLibraryId) do update set
    BackupStartedUtc = excluded.BackupStartedUtc,
    BackupCompletedUtc = excluded.BackupCompletedUtc,
    CapturedAtUtc = excluded.CapturedAtUtc,
    BackupType = excluded.BackupType,
    MetadataJson = excluded.MetadataJson,
    XmlContentHash = excluded.XmlContentHash,
    XmlPackageHash = excluded.XmlPackageHash;
""";
        command.Parameters.AddWithValue("$id", snapshot.DatapackSnapshotId);
        command.Parameters.AddWithValue("$import", snapshot.DatapackImportId);
        command.Parameters.AddWithValue("$library", snapshot.BackupLibraryId);
        AddNullableDateParameter(command, "$started", snapshot.BackupStartedUtc);
        AddNullableDateParameter(command, "$completed", snapshot.BackupCompletedUtc);
        // The round-trip "O" format keeps full precision and the Kind suffix, and the readers
        // parse it back with RoundtripKind. Text ordering of these values matches time ordering
        // only while all of them share the same suffix style.
        command.Parameters.AddWithValue("$captured", snapshot.CapturedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$type", snapshot.BackupType);
        command.Parameters.AddWithValue("$metadata", snapshot.MetadataJson);
        command.Parameters.AddWithValue("$contentHash", (object?)snapshot.XmlContentHash ?? DBNull.Value);
        command.Parameters.AddWithValue("$packageHash", (object?)snapshot.XmlPackageHash ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Upserts by AttestationId. On conflict, DatapackImportId and SourceKind keep their first
    /// values and only the verification fields are replaced.
    /// </summary>
    public void SaveEvidenceLandingAttestation(EvidenceLandingAttestationRecord attestation)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
insert into EvidenceLandingAttestation (
    AttestationId, DatapackImportId, SourceKind, Status, VerifiedAtUtc,
    SnapshotCount, SourceRecordCount, FailureCode, DetailJson)
values (
    $id, $import, $sourceKind, $status, $verified,
    $snapshots, $records, $failureCode, $detail)
on conflict(AttestationId) do update set
    Status = excluded.Status,
    VerifiedAtUtc = excluded.VerifiedAtUtc,
    SnapshotCount = excluded.SnapshotCount,
    SourceRecordCount = excluded.SourceRecordCount,
    FailureCode = excluded.FailureCode,
    DetailJson = excluded.DetailJson;
""";
        command.Parameters.AddWithValue("$id", attestation.AttestationId);
        // A missing import id is bound as DBNull, so attestations not tied to a datapack import
        // are stored with a NULL link.
        command.Parameters.AddWithValue("$import", attestation.DatapackImportId.HasValue ? attestation.DatapackImportId.Value : DBNull.Value);
        command.Parameters.AddWithValue("$sourceKind", attestation.SourceKind);
        command.Parameters.AddWithValue("$status", attestation.Status);
        command.Parameters.AddWithValue("$verified", attestation.VerifiedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$snapshots", attestation.SnapshotCount);
        command.Parameters.AddWithValue("$records", attestation.SourceRecordCount);
        command.Parameters.AddWithValue("$failureCode", (object?)attestation.FailureCode ?? DBNull.Value);
        command.Parameters.AddWithValue("$detail", attestation.DetailJson);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the single attestation with the greatest VerifiedAtUtc text, or null when the table
    /// is empty. Because the sort works on the stored strings, it depends on the consistent "O"
    /// formatting used by SaveEvidenceLandingAttestation.
    /// </summary>
    public EvidenceLandingAttestationRecord? GetLatestEvidenceLandingAttestation()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
select AttestationId, DatapackImportId, SourceKind, Status, VerifiedAtUtc,
       SnapshotCount, SourceRecordCount, FailureCode, DetailJson
from EvidenceLandingAttestation
order by VerifiedAtUtc desc
limit 1;
""";
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        // Column 1 is nullable because SaveEvidenceLandingAttestation writes DBNull for a missing
        // import id. The Guid is parsed from its text form.
        var importId = reader.IsDBNull(1) ? (Guid?)null : Guid.Parse(reader.GetString(1));
        // Dates are parsed with RoundtripKind so a value written from a UTC DateTime comes back
        // with Kind Utc. A NULL FailureCode maps back to a null string.
        return new EvidenceLandingAttestationRecord(
            Guid.Parse(reader.GetString(0)),
            importId,
            reader.GetString(2),
            reader.GetString(3),
            DateTime.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            reader.GetInt32(5),
            reader.GetInt32(6),
            reader.IsDBNull(7) ? null : reader.GetString(7),
            reader.GetString(8));
    }

    /// <summary>
    /// Stores a new version of an entity only when its payload hash is new for that company, source
    /// system, type and id. An exact match on all five returns the existing row's SnapshotId, which
    /// may differ from snapshot.SnapshotId, and writes nothing. The lookup checks past versions as
    /// well as open ones, so returning to an earlier payload hash also returns that earlier row.
    /// </summary>
    public Guid UpsertEntitySnapshot(EntitySnapshotRecord snapshot)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        var existingSnapshotId = ScalarGuid(
            connection,
            """
select SnapshotId
from EntitySnapshot
where CompanyId = $company
  and SourceSystem = $sourceSystem
  and EntityType = $entityType
  and EntityId = $entityId
  and PayloadHash = $payloadHash
limit 1;
""",
            ("$company", snapshot.CompanyId),
            ("$sourceSystem", snapshot.SourceSystem),
            ("$entityType", snapshot.EntityType),
            ("$entityId", snapshot.EntityId),
            ("$payloadHash", snapshot.PayloadHash));
        if (existingSnapshotId.HasValue)
        {
            return existingSnapshotId.Value;
        }

        // The close-out and the insert share a transaction, so an insert failure rolls back the
        // closed ValidTo values when the transaction is disposed uncommitted.
        using var transaction = connection.BeginTransaction();
        using (var supersedeCommand = connection.CreateCommand())
        {
            supersedeCommand.Transaction = transaction;
            // Every still-open version with a different hash gets the new snapshot's ValidFrom as
            // its end. For example, with open row A (hash h1) and a new h2 snapshot observed at T,
            // A's ValidToObservedUtc becomes T and the h2 row is inserted after it.
            supersedeCommand.CommandText = """
update EntitySnapshot
set ValidToObservedUtc = $validTo
where CompanyId = $company
  and SourceSystem = $sourceSystem
  and EntityType = $entityType
  and EntityId = $entityId
  and ValidToObservedUtc is null
  and PayloadHash <> $payloadHash;
""";
            supersedeCommand.Parameters.AddWithValue("$validTo", snapshot.ValidFromObservedUtc.ToString("O", CultureInfo.InvariantCulture));
            supersedeCommand.Parameters.AddWithValue("$company", snapshot.CompanyId);
            supersedeCommand.Parameters.AddWithValue("$sourceSystem", snapshot.SourceSystem);
            supersedeCommand.Parameters.AddWithValue("$entityType", snapshot.EntityType);
            supersedeCommand.Parameters.AddWithValue("$entityId", snapshot.EntityId);
            supersedeCommand.Parameters.AddWithValue("$payloadHash", snapshot.PayloadHash);
            supersedeCommand.ExecuteNonQuery();
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
insert into EntitySnapshot (
    SnapshotId, CompanyId, EntityType, EntityId, SourceSystem, SourceRecordId,
    SourceUpdatedAtUtc, CapturedAtUtc, ValidFromObservedUtc, ValidToObservedUtc,
    PayloadHash, PayloadJson, ImportBatchId, DatapackSnapshotId, WebhookEventId, QboEvidenceRunId)
values (
    $id, $company, $entityType, $entityId, $sourceSystem, $sourceRecord,
    $sourceUpdated, $captured, $validFrom, $validTo,
    $payloadHash, $payload, $batch, $datapackSnapshot, $webhook, $qboRun);
""";
            command.Parameters.AddWithValue("$id", snapshot.SnapshotId);
            command.Parameters.AddWithValue("$company", snapshot.CompanyId);
            command.Parameters.AddWithValue("$entityType", snapshot.EntityType);
            command.Parameters.AddWithValue("$entityId", snapshot.EntityId);
            command.Parameters.AddWithValue("$sourceSystem", snapshot.SourceSystem);
            command.Parameters.AddWithValue("$sourceRecord", snapshot.SourceRecordId);
            AddNullableDateParameter(command, "$sourceUpdated", snapshot.SourceUpdatedAtUtc);
            command.Parameters.AddWithValue("$captured", snapshot.CapturedAtUtc.ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$validFrom", snapshot.ValidFromObservedUtc.ToString("O", CultureInfo.InvariantCulture));
            // The new row's own ValidTo is usually null, which makes it the open version that the
            // next differing snapshot will close.
            AddNullableDateParameter(command, "$validTo", snapshot.ValidToObservedUtc);
            command.Parameters.AddWithValue("$payloadHash", snapshot.PayloadHash);
            command.Parameters.AddWithValue("$payload", snapshot.PayloadJson);
            // Each optional provenance link (import batch, datapack snapshot, webhook event, QBO
            // run) is written as DBNull when absent. A QBO landing sets only the run link.
            command.Parameters.AddWithValue("$batch", snapshot.ImportBatchId.HasValue ? snapshot.ImportBatchId.Value : DBNull.Value);
            command.Parameters.AddWithValue("$datapackSnapshot", snapshot.DatapackSnapshotId.HasValue ? snapshot.DatapackSnapshotId.Value : DBNull.Value);
            command.Parameters.AddWithValue("$webhook", snapshot.WebhookEventId.HasValue ? snapshot.WebhookEventId.Value : DBNull.Value);
            command.Parameters.AddWithValue("$qboRun", snapshot.QboEvidenceRunId.HasValue ? snapshot.QboEvidenceRunId.Value : DBNull.Value);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
        // Only this path returns the caller's id. The duplicate path above returns the stored one.
        return snapshot.SnapshotId;
    }

    /// <summary>
    /// Insert-only. A row already keyed by (DatapackSnapshotId, ExternalOutcomeId) is silently kept
    /// and the new one dropped. Under SQLite's unique-index rules NULLs are distinct, so an outcome
    /// with no ExternalOutcomeId never matches that conflict target and inserts every time.
    /// </summary>
    public void SaveStreamOutcome(StreamOutcomeRecord outcome)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
insert into StreamOutcome (
    StreamOutcomeId, DatapackSnapshotId, ExternalOutcomeId, XeroOrganisationId, BackupLibraryId,
    StreamKey, EntityType, SourceObjectId, Status, ReasonCode, Reason, RecordCount,
    SourceUpdatedAtUtc, CapturedAtUtc, PayloadJson)
values (
    $id, $snapshot, $external, $org, $library,
    $stream, $entityType, $sourceObject, $status, $reasonCode, $reason, $recordCount,
    $sourceUpdated, $captured, $payload)
on conflict(DatapackSnapshotId, ExternalOutcomeId) do nothing;
""";
        command.Parameters.AddWithValue("$id", outcome.StreamOutcomeId);
        command.Parameters.AddWithValue("$snapshot", outcome.DatapackSnapshotId);
        command.Parameters.AddWithValue("$external", outcome.ExternalOutcomeId.HasValue ? outcome.ExternalOutcomeId.Value : DBNull.Value);
        command.Parameters.AddWithValue("$org", outcome.XeroOrganisationId.HasValue ? outcome.XeroOrganisationId.Value : DBNull.Value);
        command.Parameters.AddWithValue("$library", outcome.BackupLibraryId.HasValue ? outcome.BackupLibraryId.Value : DBNull.Value);
        command.Parameters.AddWithValue("$stream", outcome.StreamKey);
        command.Parameters.AddWithValue("$entityType", (object?)outcome.EntityType ?? DBNull.Value);
        command.Parameters.AddWithValue("$sourceObject", (object?)outcome.SourceObjectId ?? DBNull.Value);
        command.Parameters.AddWithValue("$status", outcome.Status);
        command.Parameters.AddWithValue("$reasonCode", (object?)outcome.ReasonCode ?? DBNull.Value);
        command.Parameters.AddWithValue("$reason", (object?)outcome.Reason ?? DBNull.Value);
        command.Parameters.AddWithValue("$recordCount", outcome.RecordCount.HasValue ? outcome.RecordCount.Value : DBNull.Value);
        AddNullableDateParameter(command, "$sourceUpdated", outcome.SourceUpdatedAtUtc);
        AddNullableDateParameter(command, "$captured", outcome.CapturedAtUtc);
        command.Parameters.AddWithValue("$payload", outcome.PayloadJson);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The first write wins per (DatapackSnapshotId, StreamKey, FieldPath). A later call with
    /// different persistence flags or reasons for the same field is dropped without error.
    /// </summary>
    public void SaveFieldCoverage(FieldCoverageRecord coverage)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
insert into FieldCoverage (
    FieldCoverageId, DatapackSnapshotId, StreamKey, EntityType, FieldPath,
    IsPersisted, StorageLocation, Reason, Impact, CapturedAtUtc, PayloadJson)
values ($id, $snapshot, $stream, $entityType, $field, $persisted, $storage, $reason, $impact, $captured, $payload)
on conflict(DatapackSnapshotId, StreamKey, FieldPath) do nothing;
""";
        command.Parameters.AddWithValue("$id", coverage.FieldCoverageId);
        command.Parameters.AddWithValue("$snapshot", coverage.DatapackSnapshotId);
        command.Parameters.AddWithValue("$stream", coverage.StreamKey);
        command.Parameters.AddWithValue("$entityType", (object?)coverage.EntityType ?? DBNull.Value);
        command.Parameters.AddWithValue("$field", coverage.FieldPath);
        // The flag is bound explicitly as 1 or 0 so it is stored as an integer.
        command.Parameters.AddWithValue("$persisted", coverage.IsPersisted ? 1 : 0);
        command.Parameters.AddWithValue("$storage", (object?)coverage.StorageLocation ?? DBNull.Value);
        command.Parameters.AddWithValue("$reason", (object?)coverage.Reason ?? DBNull.Value);
        command.Parameters.AddWithValue("$impact", (object?)coverage.Impact ?? DBNull.Value);
        AddNullableDateParameter(command, "$captured", coverage.CapturedAtUtc);
        command.Parameters.AddWithValue("$payload", coverage.PayloadJson);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Idempotent on SupplementalHistoryId alone. Resaving the same id with other content leaves
    /// the first row unchanged.
    /// </summary>
    public void SaveSupplementalHistory(SupplementalHistoryRecord history)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
insert into SupplementalHistory (
    SupplementalHistoryId, DatapackSnapshotId, StreamKey, EntityType, SourceObjectId,
    SourceHistoryId, Reference, Author, EventDateUtc, CapturedAtUtc, PayloadJson)
values ($id, $snapshot, $stream, $entityType, $sourceObject, $historyId, $reference, $author, $eventDate, $captured, $payload)
on conflict(SupplementalHistoryId) do nothing;
""";
        command.Parameters.AddWithValue("$id", history.SupplementalHistoryId);
        command.Parameters.AddWithValue("$snapshot", history.DatapackSnapshotId);
        command.Parameters.AddWithValue("$stream", history.StreamKey);
        command.Parameters.AddWithValue("$entityType", history.EntityType);
        command.Parameters.AddWithValue("$sourceObject", (object?)history.SourceObjectId ?? DBNull.Value);
        command.Parameters.AddWithValue("$historyId", (object?)history.SourceHistoryId ?? DBNull.Value);
        command.Parameters.AddWithValue("$reference", (object?)history.Reference ?? DBNull.Value);
        command.Parameters.AddWithValue("$author", (object?)history.Author ?? DBNull.Value);
        AddNullableDateParameter(command, "$eventDate", history.EventDateUtc);
        AddNullableDateParameter(command, "$captured", history.CapturedAtUtc);
        command.Parameters.AddWithValue("$payload", history.PayloadJson);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Idempotent on SupplementalAttachmentId. Attachment metadata such as BlobStoragePath and
    /// CaptureStatus cannot be updated through this method once landed.
    /// </summary>
    public void SaveSupplementalAttachment(SupplementalAttachmentRecord attachment)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
insert into SupplementalAttachment (
    SupplementalAttachmentId, DatapackSnapshotId, StreamKey, EntityType, SourceObjectId,
    SourceAttachmentId, FileName, MimeType, ContentLength, SourceUrl, BlobStoragePath,
    CaptureStatus, CapturedAtUtc, PayloadJson)
values (
    $id, $snapshot, $stream, $entityType, $sourceObject,
    $attachmentId, $fileName, $mimeType, $contentLength, $sourceUrl, $blobPath,
    $status, $captured, $payload)
on conflict(SupplementalAttachmentId) do nothing;
""";
        command.Parameters.AddWithValue("$id", attachment.SupplementalAttachmentId);
        command.Parameters.AddWithValue("$snapshot", attachment.DatapackSnapshotId);
        command.Parameters.AddWithValue("$stream", attachment.StreamKey);
        command.Parameters.AddWithValue("$entityType", attachment.EntityType);
        command.Parameters.AddWithValue("$sourceObject", (object?)attachment.SourceObjectId ?? DBNull.Value);
        command.Parameters.AddWithValue("$attachmentId", (object?)attachment.SourceAttachmentId ?? DBNull.Value);
        command.Parameters.AddWithValue("$fileName", (object?)attachment.FileName ?? DBNull.Value);
        command.Parameters.AddWithValue("$mimeType", (object?)attachment.MimeType ?? DBNull.Value);
        command.Parameters.AddWithValue("$contentLength", attachment.ContentLength.HasValue ? attachment.ContentLength.Value : DBNull.Value);
        command.Parameters.AddWithValue("$sourceUrl", (object?)attachment.SourceUrl ?? DBNull.Value);
        command.Parameters.AddWithValue("$blobPath", (object?)attachment.BlobStoragePath ?? DBNull.Value);
        command.Parameters.AddWithValue("$status", (object?)attachment.CaptureStatus ?? DBNull.Value);
        AddNullableDateParameter(command, "$captured", attachment.CapturedAtUtc);
        command.Parameters.AddWithValue("$payload", attachment.PayloadJson);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// SQLite returns count(*) as a 64-bit integer, so the result is converted to int. Like the
    /// other counters, this runs migrations first so it returns 0 rather than failing on a fresh
    /// file.
    /// </summary>
    public int CountEntitySnapshots()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "select count(*) from EntitySnapshot;";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public int CountEvidenceLandingAttestations()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "select count(*) from EvidenceLandingAttestation;";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public int CountStreamOutcomes()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "select count(*) from StreamOutcome;";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public int CountFieldCoverage()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "select count(*) from FieldCoverage;";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public int CountDatapackSnapshots()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "select count(*) from DatapackSnapshot;";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Lands a read window as a candidate: its runs, stream outcomes, objects as entity snapshots
    /// and attachment blobs. The accepted cursor moves only in FinalizeQboAccountingVerification.
    /// </summary>
    public QboEvidencePersistenceImportResult PersistVerifiedQboEvidenceWindow(
        QboEvidenceWindowReadResult window,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(window);
        // One timestamp serves as both the import's time and the landing row's LandedAtUtc.
        var now = DateTime.UtcNow;
        // The import's metadata JSON carries the GardeVo company id, the realm
        // (SourceOrganisationRef under the name RealmId) and the source dialect. The id returned
        // here keys the window runs, the landing row and the result.
        var importId = SaveDatapackImport(new DatapackImportRecord(
            Guid.NewGuid(),
            $"QBO evidence window {window.SourceOrganisationRef}",
            window.RootPath,
            window.ManifestJson,
            window.ManifestSha256,
            null,
            now,
            JsonSerializer.Serialize(new { window.GardeVoCompanyId, RealmId = window.SourceOrganisationRef, window.SourceDialect })));
        // The count taken before landing lets the result report only snapshots this window added.
        // For example, with 100 rows before and 5 objects of which 2 are already stored,
        // UpsertEntitySnapshot returns early for those 2, 103 rows remain and the result reports
        // 3.
        var snapshotsBefore = CountEntitySnapshots();
        // The ordinal records each run's position in the window (0, 1, 2, …).
        // GetAcceptedQboSourceIdentity uses it to pick the last run of a window.
        var ordinal = 0;
        foreach (var run in window.Runs)
        {
            // Cancellation is checked only between runs, and each save commits on its own
            // connection, so rows from runs already saved stay stored after cancellation.
            cancellationToken.ThrowIfCancellationRequested();
            SaveQboEvidenceRun(new QboEvidenceRunRecord(
                run.RunId, window.GardeVoCompanyId, window.SourceOrganisationRef, run.CompletedAtUtc.UtcDateTime,
                run.CaptureProfile, run.PackageSha256, run.ManifestSha256, run.ManifestJson));
            SaveQboEvidenceWindowRun(importId, run.RunId, ordinal++);
            foreach (var stream in run.Streams)
            {
                // Each outcome gets a fresh id, but on a replay of the same run and stream
                // SaveQboStreamOutcome keeps the stored row. A replay whose values differ throws
                // and stops the landing partway.
                SaveQboStreamOutcome(new QboStreamOutcomeRecord(
                    Guid.NewGuid(), run.RunId, stream.StreamName, stream.Status,
                    stream.IsSelected, stream.IsSupported, stream.IsEntitled, stream.RecordsCaptured, stream.ReasonCode,
                    JsonSerializer.Serialize(stream)));
            }

            foreach (var item in run.Objects)
            {
                // Without a source id, the capture id in "D" form becomes the entity id, so each
                // such capture is an entity of its own with no earlier version to close.
                var entityId = item.SourceId ?? item.CaptureId.ToString("D");
                // Snapshots are keyed to a synthetic company "qbo-realm:{realm}", so realm 123
                // gives "qbo-realm:123". The capture id becomes the SnapshotId, the capture time
                // is both CapturedAt and ValidFrom, ValidTo is left open, and only the QBO run
                // link is set.
                UpsertEntitySnapshot(new EntitySnapshotRecord(
                    item.CaptureId, $"qbo-realm:{window.SourceOrganisationRef}", item.EntityType, entityId, QboSourceSystem,
                    item.SourceId, null, item.CapturedAtUtc.UtcDateTime, item.CapturedAtUtc.UtcDateTime, null,
                    item.ContentSha256, item.RawJson, null, null, null, run.RunId));
            }

            foreach (var blob in run.AttachmentBlobs)
            {
                SaveQboAttachmentBlob(run.RunId, blob);
            }
        }

        // No migrations run here because CountEntitySnapshots has already run them on this file
        // earlier in the method.
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The landing row marks the window as a Candidate until finalization overwrites Status. A
        // landing already stored for this import id is kept as is.
        command.CommandText = """
insert into QboEvidenceWindowLanding (
    DatapackImportId, AttachmentId, ExportMode, SelectionBasis, WindowStartCursor, CandidateEndCursor, Status, LandedAtUtc)
values ($import, $attachment, $mode, $basis, $start, $end, $status, $landed)
on conflict(DatapackImportId) do nothing;
""";
        command.Parameters.AddWithValue("$import", importId);
        command.Parameters.AddWithValue("$attachment", window.AttachmentId);
        command.Parameters.AddWithValue("$mode", window.ExportMode);
        command.Parameters.AddWithValue("$basis", window.SelectionBasis);
        // An empty or missing start cursor is stored as NULL, which
        // FinalizeQboAccountingVerification reads back as an empty string.
        command.Parameters.AddWithValue("$start", string.IsNullOrEmpty(window.WindowStartCursor) ? DBNull.Value : window.WindowStartCursor);
        command.Parameters.AddWithValue("$end", window.WindowEndCursor);
        command.Parameters.AddWithValue("$status", "Candidate");
        command.Parameters.AddWithValue("$landed", now.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
        // The stream and blob totals count everything in the window, including items already
        // stored by an earlier landing. Only the snapshot figure is a net difference.
        return new QboEvidencePersistenceImportResult(
            importId,
            window.Runs.Count,
            CountEntitySnapshots() - snapshotsBefore,
            window.Runs.Sum(run => run.Streams.Count),
            window.Runs.Sum(run => run.AttachmentBlobs.Count),
            window.WindowEndCursor,
            "Candidate");
    }

    /// <summary>
    /// The QBO state a candidate is verified against: what accepted windows landed plus this one.
    /// A snapshot counts for every window whose run manifests list its content, since a capture
    /// already landed by another window is stored once.
    /// </summary>
    public IReadOnlyList<QboAccountingStateObject> LoadQboAccountingStateForVerification(Guid datapackImportId) =>
        LoadQboAccountingState(datapackImportId);

    /// <summary>
    /// With a null candidate, the `l.DatapackImportId = $candidate` test compares against NULL and
    /// is never true, so only accepted windows contribute.
    /// </summary>
    public IReadOnlyList<QboAccountingStateObject> LoadAcceptedQboAccountingState() => LoadQboAccountingState(null);

    /// <summary>
    /// Records the verification as an attestation and promotes the candidate when it passed, moving
    /// the accepted cursor of the evidence sync run that pulled it; a failed window holds the cursor.
    /// </summary>
    public QboEvidenceWindowFinalizationResult FinalizeQboAccountingVerification(
        Guid datapackImportId,
        QboAccountingVerificationResult verification,
        DateTime verifiedAtUtc)
    {
        // The attestation is saved before the landing row is checked and outside the transaction
        // below, so it stays stored even when the later throw reports an unlanded window. Its
        // snapshot and record counts are 0, and the checks are stored as DetailJson.
        ArgumentNullException.ThrowIfNull(verification);
        var status = verification.Passed ? "AccountingVerified" : "AccountingFailed";
        SaveEvidenceLandingAttestation(new EvidenceLandingAttestationRecord(
            Guid.NewGuid(), datapackImportId, QboAttestationKind, verification.Passed ? "Passed" : "Failed", verifiedAtUtc,
            0, 0, verification.FailureCode, JsonSerializer.Serialize(verification.Checks)));
        using var connection = OpenConnection();
        // The status change and the cursor advance commit together, so a window is never marked
        // AccountingVerified without the cursor moving, and the reverse also holds.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The update runs before the select in the same command. The reader's rows come from the
        // select because the update returns none.
        command.CommandText = """
update QboEvidenceWindowLanding set Status = $status where DatapackImportId = $import;
select AttachmentId, coalesce(WindowStartCursor, ''), CandidateEndCursor from QboEvidenceWindowLanding where DatapackImportId = $import;
""";
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue("$import", datapackImportId);
        string attachmentId, startCursor, endCursor;
        using (var reader = command.ExecuteReader())
        {
            // With no landing row, the update changed nothing, and the throw disposes the
            // transaction uncommitted.
            if (!reader.Read())
                throw new InvalidOperationException($"QBO evidence window {datapackImportId:D} has not been landed.");
            (attachmentId, startCursor, endCursor) = (reader.GetString(0), reader.GetString(1), reader.GetString(2));
        }

        if (verification.Passed)
        {
            using var advance = connection.CreateCommand();
            advance.Transaction = transaction;
            // Every sync run with this attachment still in Status 'Running' upserts its
            // organisation's state with the candidate end cursor and its own run id. If no run
            // matches, no row is written and the accepted cursor stays where it was.
            advance.CommandText = """
insert into GardeVoEvidenceSyncState (LocalOrganisationId, AcceptedCursor, LastSuccessfulRunId, UpdatedAtUtc)
select LocalOrganisationId, $cursor, RunId, $now from GardeVoEvidenceSyncRun
where AttachmentId = $attachment and Status = 'Running'
on conflict(LocalOrganisationId) do update set
    AcceptedCursor = excluded.AcceptedCursor,
    LastSuccessfulRunId = excluded.LastSuccessfulRunId,
    UpdatedAtUtc = excluded.UpdatedAtUtc;
""";
            advance.Parameters.AddWithValue("$cursor", endCursor);
            // ToUniversalTime treats an Unspecified-kind value as local time before converting, so
            // callers should pass UTC.
            advance.Parameters.AddWithValue("$now", verifiedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            advance.Parameters.AddWithValue("$attachment", attachmentId);
            advance.ExecuteNonQuery();
        }

        transaction.Commit();
        // The reported cursor is the end cursor on a pass. On a failure it is the unchanged start
        // cursor, which is an empty string for a window that had none.
        return new QboEvidenceWindowFinalizationResult(
            datapackImportId, status, verification.Passed ? endCursor : startCursor, verification.FailureCode);
    }

    /// <summary>
    /// Returns every QboAccounting attestation of a window whose landing is currently
    /// AccountingVerified, including an earlier Failed attestation recorded for that same window.
    /// Results come oldest first by VerifiedAtUtc text.
    /// </summary>
    public IReadOnlyList<Jalsavo.Application.SourceEvidence.CanonicalSourceVerificationAttestation> LoadAcceptedQboVerificationAttestations()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
select a.Status, a.VerifiedAtUtc, coalesce(a.FailureCode, ''), a.DetailJson
from EvidenceLandingAttestation a
join QboEvidenceWindowLanding l on l.DatapackImportId = a.DatapackImportId
where a.SourceKind = $kind and l.Status = 'AccountingVerified'
order by a.VerifiedAtUtc;
""";
        command.Parameters.AddWithValue("$kind", QboAttestationKind);
        using var reader = command.ExecuteReader();
        var attestations = new List<Jalsavo.Application.SourceEvidence.CanonicalSourceVerificationAttestation>();
        while (reader.Read())
        {
            // DetailJson holds the checks serialized at finalization. Deserializing "null" yields
            // an empty check list rather than an error.
            var checks = JsonSerializer.Deserialize<QboAccountingCheckResult[]>(reader.GetString(3)) ?? [];
            attestations.Add(new(
                QboSourceSystem,
                reader.GetString(0),
                DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.GetString(2),
                checks.Select(check => new Jalsavo.Application.SourceEvidence.CanonicalSourceVerificationCheck(check.Name, check.Status, check.Detail)).ToArray()));
        }

        return attestations;
    }

    /// <summary>
    /// The GardeVo company and QBO realm of the latest accepted window, or null before any.
    /// </summary>
    public QboAcceptedSourceIdentity? GetAcceptedQboSourceIdentity()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
select r.GardeVoCompanyId, r.RealmId
from QboEvidenceWindowLanding l
join QboEvidenceWindowRun w on w.DatapackImportId = l.DatapackImportId
join QboEvidenceRun r on r.RunId = w.RunId
where l.Status = 'AccountingVerified'
order by l.LandedAtUtc desc, w.RunOrdinal desc
limit 1;
""";
        using var reader = command.ExecuteReader();
        // An empty result, meaning no window has been accepted yet, returns null.
        return reader.Read() ? new QboAcceptedSourceIdentity(reader.GetInt32(0), reader.GetString(1)) : null;
    }

    /// <summary>
    /// This value is the SourceSystem for every QBO entity snapshot and the filter for accounting
    /// state. It also names the source on the canonical attestations.
    /// </summary>
    private const string QboSourceSystem = "QBO";
    /// <summary>
    /// SourceKind for QBO accounting attestations, written at finalization and matched when loading
    /// accepted ones.
    /// </summary>
    private const string QboAttestationKind = "QboAccounting";

    /// <summary>
    /// Selects QBO snapshots whose entity type and content hash match an object listed in the
    /// manifest of any run of an accepted window or of the candidate. Hashes are compared
    /// case-insensitively. EXISTS yields each snapshot once however many windows list it. Rows are
    /// ordered by type, id and capture time, so an entity's versions are adjacent with the oldest
    /// first, and the last column is true only for the open version.
    /// </summary>
    private IReadOnlyList<QboAccountingStateObject> LoadQboAccountingState(Guid? candidateImportId)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
select es.SnapshotId, es.EntityType, es.EntityId, es.PayloadJson, es.CapturedAtUtc, es.SourceUpdatedAtUtc,
       es.PayloadHash, es.ValidToObservedUtc is null
from EntitySnapshot es
where es.SourceSystem = $system
  and exists (
    select 1
    from QboEvidenceWindowLanding l
    join QboEvidenceWindowRun w on w.DatapackImportId = l.DatapackImportId
    join QboEvidenceRun r on r.RunId = w.RunId
    join json_each(r.ManifestJson, '$.objects') o
    where (l.Status = 'AccountingVerified' or l.DatapackImportId = $candidate)
      and json_extract(o.value, '$.entityType') = es.EntityType
      and lower(json_extract(o.value, '$.contentSha256')) = lower(es.PayloadHash))
order by es.EntityType, es.EntityId, es.CapturedAtUtc;
""";
        command.Parameters.AddWithValue("$system", QboSourceSystem);
        // A null candidate binds DBNull, which limits the state to accepted windows as
        // LoadAcceptedQboAccountingState needs.
        command.Parameters.AddWithValue("$candidate", candidateImportId.HasValue ? candidateImportId.Value : DBNull.Value);
        using var reader = command.ExecuteReader();
        var state = new List<QboAccountingStateObject>();
        while (reader.Read())
        {
            state.Add(new QboAccountingStateObject(
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                DateTime.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                ReadNullableDate(reader, 5),
                reader.GetString(6),
                reader.GetBoolean(7)));
        }

        return state;
    }

    /// <summary>
    /// This method runs no migrations of its own, and PersistVerifiedQboEvidenceWindow reaches it
    /// only after CountEntitySnapshots has run them. ON CONFLICT without a target ignores a clash
    /// on any unique constraint, so relanding the same blob keeps the first stored content.
    /// </summary>
    private void SaveQboAttachmentBlob(Guid runId, QboEvidenceAttachmentBlob blob)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
insert into QboAttachmentBlob (BlobCaptureId, RunId, SourceId, PackagePath, ContentSha256, SizeBytes, Content)
values ($id, $run, $source, $path, $sha, $size, $content)
on conflict do nothing;
""";
        command.Parameters.AddWithValue("$id", blob.BlobCaptureId);
        command.Parameters.AddWithValue("$run", runId);
        command.Parameters.AddWithValue("$source", blob.SourceId);
        command.Parameters.AddWithValue("$path", blob.PackagePath);
        command.Parameters.AddWithValue("$sha", blob.ContentSha256);
        command.Parameters.AddWithValue("$size", blob.Size);
        command.Parameters.AddWithValue("$content", blob.Content);
        command.ExecuteNonQuery();
    }
}
