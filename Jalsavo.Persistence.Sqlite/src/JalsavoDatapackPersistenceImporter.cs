/*
 * Reads a datapack, or takes one already read, and persists it into a local company database. It
 * first saves an import row and an evidence-landing attestation, and throws if verification
 * failed. For each snapshot it then saves a snapshot row followed by its entity snapshots, stream
 * outcomes, field coverage, supplemental history and attachments. Apart from the import row, the
 * ids of the rows written here are SHA-256-derived Guids built from key strings. The result
 * reports how much three of the database totals grew.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using Jalsavo.Import.GardeVo;

namespace Jalsavo.Persistence.Sqlite;

/// <summary>
/// The only fields are the two dependencies fixed in the constructor, and each import keeps its
/// working state in locals.
/// </summary>
public sealed class JalsavoDatapackPersistenceImporter
{
    /// <summary>
    /// Stored on every entity snapshot written here.
    /// </summary>
    private const string SourceSystem = "GardeVo/Xero";

    private readonly JalsavoDatapackReader _reader;
    private readonly EvidenceLandingVerificationService _verification;

    public JalsavoDatapackPersistenceImporter(
        JalsavoDatapackReader? reader = null,
        EvidenceLandingVerificationService? verification = null)
    {
        // The optional dependencies let a caller supply its own reader or verification service.
        // Otherwise default instances are created.
        _reader = reader ?? new JalsavoDatapackReader();
        _verification = verification ?? new EvidenceLandingVerificationService();
    }

    /// <summary>
    /// Checks the database before reading, so a null database fails without touching the datapack
    /// path. It then hands the read datapack to Import, which runs synchronously, and passes the
    /// same token to both steps.
    /// </summary>
    public async Task<JalsavoDatapackPersistenceImportResult> ImportAsync(
        LocalCompanyFileDatabase database,
        string datapackPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(database);

        JalsavoDatapackReadResult datapack = await _reader.ReadAsync(datapackPath, cancellationToken);
        return Import(database, datapack, cancellationToken);
    }

    /// <summary>
    /// Lets a caller persist a datapack it has already read. Datapack ids and rows are derived from
    /// the datapack's manifest checksum, backup library ids and record contents.
    /// </summary>
    public JalsavoDatapackPersistenceImportResult Import(
        LocalCompanyFileDatabase database,
        JalsavoDatapackReadResult datapack,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(datapack);

        // The record gets a fresh random Guid, but everything after this uses the id
        // SaveDatapackImport returns. This row is saved before verification, so a failing datapack
        // still leaves its import row and attestation behind.
        Guid datapackImportId = database.SaveDatapackImport(new DatapackImportRecord(
            Guid.NewGuid(),
            datapack.PackageName,
            datapack.RootPath,
            datapack.ManifestJson,
            datapack.ManifestChecksumSha256,
            datapack.GeneratedAtUtc,
            DateTime.UtcNow,
            datapack.OrganisationJson));

        // The attestation id is derived from the import id, so each import id maps to exactly one
        // attestation id, with Status set to the string "Passed" or "Failed".
        EvidenceLandingVerificationResult verification = _verification.VerifyDatapack(datapack);
        database.SaveEvidenceLandingAttestation(new EvidenceLandingAttestationRecord(
            DeterministicGuid($"{datapackImportId}:evidence-landing"),
            datapackImportId,
            "JalsavoDatapack",
            Status: verification.Passed
                ? "Passed"
                : "Failed",
            VerifiedAtUtc: DateTime.UtcNow,
            SnapshotCount: verification.SnapshotCount,
            SourceRecordCount: verification.SourceRecordCount,
            FailureCode: verification.FailureCode,
            DetailJson: verification.DetailJson));

        // Stops before any snapshot data is written.
        if (!verification.Passed)
        {
            throw new InvalidOperationException(
                $"Evidence landing verification failed: {verification.FailureCode}.");
        }

        // Parses OrganisationJson at this point. Malformed or null organisation JSON throws here,
        // after the attestation is saved but before any snapshot row is written.
        string companyId = ResolveCompanyId(datapack);
        // Totals are read before the loop and compared after it, so the result reports rows the
        // database actually gained, not rows offered for saving.
        int entityCountBefore = database.CountEntitySnapshots();
        int outcomeCountBefore = database.CountStreamOutcomes();
        int coverageCountBefore = database.CountFieldCoverage();

        foreach (JalsavoDatapackSnapshotReadResult snapshot in datapack.Snapshots)
        {
            // Checked only between snapshots, so snapshots saved before cancellation stay in the
            // database.
            cancellationToken.ThrowIfCancellationRequested();
            // Keyed on the manifest checksum and BackupLibraryId rather than the import id. For
            // example, checksum "abc" with library id 7 hashes "abc:7", so importing the same
            // datapack again yields the same snapshot id and the same child ids.
            Guid datapackSnapshotId = DeterministicGuid($"{datapack.ManifestChecksumSha256}:{snapshot.BackupLibraryId}");

            database.SaveDatapackSnapshot(new DatapackSnapshotRecord(
                datapackSnapshotId,
                datapackImportId,
                snapshot.BackupLibraryId,
                snapshot.BackupStartedUtc,
                snapshot.BackupCompletedUtc,
                snapshot.CapturedAtUtc,
                snapshot.BackupType,
                snapshot.MetadataJson,
                snapshot.XmlContentHash,
                snapshot.XmlPackageHash));

            // Each child record carries datapackSnapshotId, so the snapshot row is written before
            // any of them.
            SaveEntitySnapshots(database, companyId, datapackSnapshotId, snapshot);
            SaveStreamOutcomes(database, datapackSnapshotId, snapshot.StreamOutcomesJson);
            SaveFieldCoverage(database, datapackSnapshotId, snapshot.FieldCoverageJson);
            SaveSupplementalHistory(database, datapackSnapshotId, snapshot.SupplementalHistoryJson);
            SaveSupplementalAttachments(database, datapackSnapshotId, snapshot.SupplementalAttachmentsJson);
        }

        // SnapshotCount is the number of snapshots in the datapack, not new rows. The other three
        // values are growth in database totals, and supplemental history and attachments are not
        // counted.
        return new JalsavoDatapackPersistenceImportResult(
            datapackImportId,
            datapack.Snapshots.Count,
            database.CountEntitySnapshots() - entityCountBefore,
            database.CountStreamOutcomes() - outcomeCountBefore,
            database.CountFieldCoverage() - coverageCountBefore);
    }

    /// <summary>
    /// Writes one entity snapshot per source record. The id combines the company id, section,
    /// source key and the SHA-256 of the raw XML, so re-importing unchanged XML produces the same
    /// id for UpsertEntitySnapshot, while any change to the XML produces a new id.
    /// </summary>
    private static void SaveEntitySnapshots(
        LocalCompanyFileDatabase database,
        string companyId,
        Guid datapackSnapshotId,
        JalsavoDatapackSnapshotReadResult snapshot)
    {
        foreach (SourceSnapshotRecord source in snapshot.BackupSetImport.SourceSnapshots)
        {
            DateTime? sourceUpdatedAt = ReadSourceUpdatedAt(source.RawXml);
            // Only the captured time falls back. ValidFromObservedUtc below always uses the snapshot time.
            DateTime capturedAt = sourceUpdatedAt ?? snapshot.CapturedAtUtc;
            // Keeps the identifiers next to the raw XML. The anonymous type's property names
            // become the JSON property names.
            string rawEntityJson = JsonSerializer.Serialize(new
            {
                source.SectionName,
                source.RecordElementName,
                source.SourceKey,
                source.GardeVoId,
                source.XeroId,
                source.RawXml,
            });
            // The same fingerprint serves as PayloadHash and as part of the id, so the two cannot
            // disagree for one record.
            string versionFingerprint = ComputeSha256(source.RawXml);

            database.UpsertEntitySnapshot(new EntitySnapshotRecord(
                DeterministicGuid($"{companyId}:{source.SectionName}:{source.SourceKey}:{versionFingerprint}"),
                companyId,
                source.RecordElementName,
                source.SourceKey,
                SourceSystem,
                source.SourceKey,
                SourceUpdatedAtUtc: sourceUpdatedAt,
                CapturedAtUtc: capturedAt,
                ValidFromObservedUtc: snapshot.CapturedAtUtc,
                ValidToObservedUtc: null,
                PayloadHash: versionFingerprint,
                PayloadJson: rawEntityJson,
                ImportBatchId: null,
                DatapackSnapshotId: datapackSnapshotId,
                WebhookEventId: null));
        }
    }

    /// <summary>
    /// The id uses the element's "id" when it reads as an Int32, for example 42 gives
    /// "&lt;snapshotId&gt;:stream-outcome:42". Otherwise it falls back to the element's raw JSON
    /// text. A missing streamKey or status is stored as "unknown".
    /// </summary>
    private static void SaveStreamOutcomes(LocalCompanyFileDatabase database, Guid datapackSnapshotId, string json)
    {
        foreach (JsonElement element in EnumerateArray(json))
        {
            database.SaveStreamOutcome(new StreamOutcomeRecord(
                DeterministicGuid($"{datapackSnapshotId}:stream-outcome:{ReadInt(element, "id")?.ToString(CultureInfo.InvariantCulture) ?? element.GetRawText()}"),
                datapackSnapshotId,
                ReadInt(element, "id"),
                ReadInt(element, "xeroOrganisationId"),
                ReadInt(element, "backupLibraryId"),
                ReadString(element, "streamKey") ?? "unknown",
                ReadString(element, "entityType"),
                ReadString(element, "sourceObjectId"),
                ReadString(element, "status") ?? "unknown",
                ReadString(element, "reasonCode"),
                ReadString(element, "reason"),
                ReadInt(element, "recordCount"),
                ReadDate(element, "sourceUpdatedDateUtc"),
                ReadDate(element, "capturedDateUtc"),
                element.GetRawText()));
        }
    }

    /// <summary>
    /// The id key interpolates the raw ReadString results, so a missing streamKey or fieldPath
    /// contributes an empty segment even though the stored value becomes "unknown". Two entries
    /// with the same streamKey and fieldPath under one snapshot get the same id.
    /// </summary>
    private static void SaveFieldCoverage(LocalCompanyFileDatabase database, Guid datapackSnapshotId, string json)
    {
        foreach (JsonElement element in EnumerateArray(json))
        {
            database.SaveFieldCoverage(new FieldCoverageRecord(
                DeterministicGuid($"{datapackSnapshotId}:field-coverage:{ReadString(element, "streamKey")}:{ReadString(element, "fieldPath")}"),
                datapackSnapshotId,
                ReadString(element, "streamKey") ?? "unknown",
                ReadString(element, "entityType"),
                ReadString(element, "fieldPath") ?? "unknown",
                ReadBool(element, "isPersisted"),
                ReadString(element, "storageLocation"),
                ReadString(element, "reason"),
                ReadString(element, "impact"),
                ReadDate(element, "capturedDateUtc"),
                element.GetRawText()));
        }
    }

    /// <summary>
    /// The id hashes the element's full raw JSON text. Identical entries share an id, while a
    /// difference in whitespace or property order gives a different id.
    /// </summary>
    private static void SaveSupplementalHistory(LocalCompanyFileDatabase database, Guid datapackSnapshotId, string json)
    {
        foreach (JsonElement element in EnumerateArray(json))
        {
            database.SaveSupplementalHistory(new SupplementalHistoryRecord(
                DeterministicGuid($"{datapackSnapshotId}:supplemental-history:{element.GetRawText()}"),
                datapackSnapshotId,
                ReadString(element, "streamKey") ?? "unknown",
                ReadString(element, "entityType") ?? "unknown",
                ReadString(element, "sourceObjectId"),
                ReadString(element, "sourceHistoryId"),
                ReadString(element, "reference"),
                ReadString(element, "author"),
                ReadDate(element, "eventDateUtc"),
                ReadDate(element, "capturedDateUtc"),
                element.GetRawText()));
        }
    }

    /// <summary>
    /// Attachment ids follow the history rule, hashing the whole raw element. contentLength is read
    /// as a long, so sizes above Int32 are kept.
    /// </summary>
    private static void SaveSupplementalAttachments(LocalCompanyFileDatabase database, Guid datapackSnapshotId, string json)
    {
        foreach (JsonElement element in EnumerateArray(json))
        {
            database.SaveSupplementalAttachment(new SupplementalAttachmentRecord(
                DeterministicGuid($"{datapackSnapshotId}:supplemental-attachment:{element.GetRawText()}"),
                datapackSnapshotId,
                ReadString(element, "streamKey") ?? "unknown",
                ReadString(element, "entityType") ?? "unknown",
                ReadString(element, "sourceObjectId"),
                ReadString(element, "sourceAttachmentId"),
                ReadString(element, "fileName"),
                ReadString(element, "mimeType"),
                ReadLong(element, "contentLength"),
                ReadString(element, "sourceUrl"),
                ReadString(element, "blobStoragePath"),
                ReadString(element, "captureStatus"),
                ReadDate(element, "capturedDateUtc"),
                element.GetRawText()));
        }
    }

    /// <summary>
    /// This is an iterator, so nothing is parsed until the caller's foreach starts. Malformed JSON
    /// therefore throws inside the Save method's loop, not at this call.
    /// </summary>
    private static IEnumerable<JsonElement> EnumerateArray(string json)
    {
        // Null, blank or non-array JSON yields nothing. Malformed JSON throws from Parse.
        if (string.IsNullOrWhiteSpace(json))
        {
            yield break;
        }

        using JsonDocument document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (JsonElement element in document.RootElement.EnumerateArray())
        {
            // Clone is needed because the document is disposed once enumeration ends.
            yield return element.Clone();
        }
    }

    /// <summary>
    /// Tries orgId first, then xeroTenantId, then the manifest checksum, giving ids like
    /// "xero-org:" followed by the org id. This value feeds entity ids, so the order and prefixes
    /// must stay stable.
    /// </summary>
    private static string ResolveCompanyId(JalsavoDatapackReadResult datapack)
    {
        using JsonDocument document = JsonDocument.Parse(datapack.OrganisationJson);
        JsonElement root = document.RootElement;
        string? orgId = ReadString(root, "orgId");
        if (!string.IsNullOrEmpty(orgId))
        {
            return $"xero-org:{orgId}";
        }

        string? tenantId = ReadString(root, "xeroTenantId");
        return !string.IsNullOrEmpty(tenantId) ? $"xero-tenant:{tenantId}" : $"datapack:{datapack.ManifestChecksumSha256}";
    }

    /// <summary>
    /// Only direct child elements are read, and UpdatedDateUtc wins over SourceUpdatedDateUtc. Any
    /// parse failure returns null so the caller falls back to the snapshot time.
    /// </summary>
    private static DateTime? ReadSourceUpdatedAt(string rawXml)
    {
        // XElement.Parse throws on null or malformed XML, and the catch turns that into null, the
        // same result as a missing date.
        try
        {
            XElement element = XElement.Parse(rawXml);
            // An empty UpdatedDateUtc element gives "", not null, so it does not fall back to
            // SourceUpdatedDateUtc. The empty string then fails TryParse and yields null. An
            // UpdatedDateUtc nested deeper than one level is not found.
            string? value = element.Element("UpdatedDateUtc")?.Value ?? element.Element("SourceUpdatedDateUtc")?.Value;
            // A time with no offset is taken as UTC, and one with an offset is converted to UTC.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed)
                ? parsed
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// TryGetProperty requires an object, so an array entry that is not a JSON object throws
    /// InvalidOperationException. This stops the import partway through that snapshot. A number
    /// such as 12 is returned as "12".
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName)
    {
        // Present non-string values come back as their text form. Only a missing property or JSON
        // null gives null.
        return element.TryGetProperty(propertyName, out JsonElement value) && value.ValueKind != JsonValueKind.Null
            ? value.ToString()
            : null;
    }

    private static int? ReadInt(JsonElement element, string propertyName)
    {
        // A number with a fraction or outside Int32 gives null, as does a numeric string such as
        // "5".
        return element.TryGetProperty(propertyName, out JsonElement value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out int parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Follows the same rule as ReadInt, but at Int64 range.
    /// </summary>
    private static long? ReadLong(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out JsonElement value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out long parsed)
            ? parsed
            : null;
    }

    private static bool ReadBool(JsonElement element, string propertyName)
    {
        // Only a JSON true counts. A missing property, null, false or the string "true" all give
        // false.
        return element.TryGetProperty(propertyName, out JsonElement value) && value.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Only JSON strings are considered, and a string that fails to parse gives null rather than
    /// throwing. It uses the same UTC handling as ReadSourceUpdatedAt.
    /// </summary>
    private static DateTime? ReadDate(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out JsonElement value)
            && value.ValueKind == JsonValueKind.String
            && DateTime.TryParse(value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Returns the first 16 of the 32 SHA-256 bytes of the UTF-8 text as a Guid, so the same text
    /// always yields the same id. Every record id below is built this way, and changing any key
    /// format changes every id it produces.
    /// </summary>
    private static Guid DeterministicGuid(string value)
    {
        // 32 bytes is exactly the SHA-256 output size, and the buffer is stack-allocated.
        Span<byte> buffer = stackalloc byte[32];
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value), buffer);
        // The Guid constructor reads its first three fields little-endian, so the Guid's string
        // form is not the hex of the hash prefix in the same byte order.
        return new Guid(buffer[..16]);
    }

    private static string ComputeSha256(string value)
    {
        // Gives 64 lowercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }
}

/// <summary>
/// The three New counts are database totals measured after the loop minus those measured before it
/// in Import.
/// </summary>
public sealed record JalsavoDatapackPersistenceImportResult(
    Guid DatapackImportId,
    int SnapshotCount,
    int NewEntitySnapshotCount,
    int NewStreamOutcomeCount,
    int NewFieldCoverageCount);
