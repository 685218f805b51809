/*
 * Holds the SQLite helpers for one company file and the queries that build a single document's
 * timeline. The helpers read the company header with fallback defaults, add missing columns and
 * record when the file was opened. They also turn entity snapshot payload JSON into projection
 * rows, rebuild a BackupSet XML document from those rows and derive projection keys. The timeline
 * methods gather facts from several stores and merge them, removing duplicates by id. Dates are
 * written as round-trip "O" strings and read back with RoundtripKind, so the written and parsed
 * forms must stay in step.
 */
using Jalsavo.Application.Sync;
using Jalsavo.Application.Temporal;
using Jalsavo.Application.Timeline;
using Jalsavo.Import.GardeVo;
using Jalsavo.Domain.Accounting;
using Jalsavo.Domain.Integration;
using Jalsavo.Domain.Security;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;

namespace Jalsavo.Persistence.Sqlite;

public sealed partial class LocalCompanyFileDatabase : ITemporalSnapshotStore
    , IAcceptedProviderEvidenceLookup
    , IDocumentTimelineEvidenceStore
    , IProviderPublishingStore
    , IProviderPublishingCandidateSource
{
    /// <summary>
    /// Adds a column only when it is absent, so calling it again on the same file does nothing.
    /// Table and column names cannot be bound as parameters, so they are inserted into the ALTER
    /// statement exactly as passed.
    /// </summary>
    private static void EnsureColumn(SqliteConnection connection, string tableName, string columnName, string columnDefinition)
    {
        using SqliteCommand existingColumn = connection.CreateCommand();
        existingColumn.CommandText =
            """
            select count(*) from pragma_table_info($table) where lower(name) = lower($column);
            """;
        existingColumn.Parameters.AddWithValue("$table", tableName);
        existingColumn.Parameters.AddWithValue("$column", columnName);
        if (Convert.ToInt32(existingColumn.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
        {
            return;
        }

        using SqliteCommand pragma = connection.CreateCommand();
        pragma.CommandText = $"alter table {tableName} add column {columnName} {columnDefinition};";
        pragma.ExecuteNonQuery();
    }

    /// <summary>
    /// The optional transaction lets this read run inside a caller's open transaction. Otherwise
    /// the command runs on the connection alone.
    /// </summary>
    private static LocalCompanyFileHeader ReadCompanyHeader(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            select CompanyGuid, CompanySlug, CompanyName, DatabasePath, CountryRegion, BaseCurrency,
                   FinancialYearStartMonth, TaxModeRegion, OperatingMode, LocalOwnerUserId,
                   LocalOwnerDisplayName, LocalOwnerEmail, LocalOwnerRole, CreatedAtUtc, UpdatedAtUtc, LastOpenedAtUtc,
                   SourceDialect, SourceEnvironment, SourceInstanceId, SourceApiBaseUrl, CompanyLogoPath
            from CompanyFile
            where CompanyFileId = 1
            limit 1;
            """;

        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read())
        {
            // A missing header row means the file is not treated as a company file.
            throw new InvalidOperationException("The selected file does not contain an Jalsavo company header.");
        }

        // Optional columns fall back to defaults: AU, AUD, a July year start, AU-GST,
        // LocalIndividual and Owner. A null or unparsable CompanyGuid or LocalOwnerUserId produces
        // a new random Guid on every read, so the value is not stable until it is stored.
        // CreatedAtUtc and UpdatedAtUtc have no null check and must be present.
        return new LocalCompanyFileHeader(
            CompanyGuid: Guid.TryParse(reader.IsDBNull(0) ? Guid.NewGuid().ToString("D") : reader.GetString(0), out var orgGuid) ? orgGuid : Guid.NewGuid(),
            CompanySlug: reader.GetString(1),
            CompanyName: reader.GetString(2),
            DatabasePath: reader.GetString(3),
            CountryRegion: reader.IsDBNull(4) ? "AU" : reader.GetString(4),
            BaseCurrency: reader.IsDBNull(5) ? "AUD" : reader.GetString(5),
            FinancialYearStartMonth: reader.IsDBNull(6) ? 7 : reader.GetInt32(6),
            TaxModeRegion: reader.IsDBNull(7) ? "AU-GST" : reader.GetString(7),
            OperatingMode: Enum.TryParse<JalsavoOperatingMode>(reader.IsDBNull(8) ? null : reader.GetString(8), out var mode) ? mode : JalsavoOperatingMode.LocalIndividual,
            LocalOwnerUserId: Guid.TryParse(reader.IsDBNull(9) ? null : reader.GetString(9), out var userGuid) ? userGuid : Guid.NewGuid(),
            LocalOwnerDisplayName: reader.IsDBNull(10) ? "Local Owner" : reader.GetString(10),
            LocalOwnerEmail: reader.IsDBNull(11) ? "local-owner@jalsavo.local" : reader.GetString(11),
            LocalOwnerRole: Enum.TryParse<JalsavoUserRole>(reader.IsDBNull(12) ? null : reader.GetString(12), out var role) ? role : JalsavoUserRole.Owner,
            CreatedAtUtc: DateTime.Parse(reader.GetString(13), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            UpdatedAtUtc: DateTime.Parse(reader.GetString(14), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            LastOpenedAtUtc: reader.IsDBNull(15) ? null : DateTime.Parse(reader.GetString(15), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            SourceDialect: Enum.TryParse<JalsavoSourceDialect>(reader.IsDBNull(16) ? null : reader.GetString(16), out var sourceDialect) ? sourceDialect : JalsavoSourceDialect.None,
            SourceEnvironment: Enum.TryParse<JalsavoSourceEnvironment>(reader.IsDBNull(17) ? null : reader.GetString(17), out var sourceEnvironment) ? sourceEnvironment : JalsavoSourceEnvironment.Unknown,
            SourceInstanceId: reader.IsDBNull(18) ? null : reader.GetString(18),
            SourceApiBaseUrl: reader.IsDBNull(19) ? null : reader.GetString(19),
            CompanyLogoPath: reader.IsDBNull(20) ? null : reader.GetString(20));
    }

    /// <summary>
    /// Updates only the single header row. The UpdatedAtUtc = UpdatedAtUtc assignment keeps the
    /// stored value, so opening a file does not count as a change.
    /// </summary>
    private static void TouchLastOpened(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            """
            update CompanyFile
            set LastOpenedAtUtc = $now,
                UpdatedAtUtc = UpdatedAtUtc
            where CompanyFileId = 1;
            """;
        command.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The payload must be a JSON object with SectionName, RecordElementName and RawXml set.
    /// SourceKey may be missing.
    /// </summary>
    private static TemporalProjectionSourceRow ReadTemporalProjectionRow(string payloadJson, DateTime capturedAtUtc)
    {
        try
        {
            using var payload = JsonDocument.Parse(payloadJson);
            var root = payload.RootElement;
            var sectionName = ReadJsonString(root, "SectionName");
            var recordElementName = ReadJsonString(root, "RecordElementName");
            var sourceKey = ReadJsonString(root, "SourceKey");
            var rawXml = ReadJsonString(root, "RawXml");
            if (string.IsNullOrWhiteSpace(sectionName)
                || string.IsNullOrWhiteSpace(recordElementName)
                || string.IsNullOrWhiteSpace(rawXml))
            {
                // This exception is not a JsonException, so it passes through the catch below
                // unchanged.
                throw new InvalidOperationException("Datapack temporal projection requires SectionName, RecordElementName, and RawXml on every current entity snapshot.");
            }

            return new TemporalProjectionSourceRow(sectionName, recordElementName, rawXml, sourceKey, capturedAtUtc);
        }
        catch (JsonException exception)
        {
            // Wraps parse errors so callers see one exception type for both malformed and
            // incomplete payloads.
            throw new InvalidOperationException("Datapack temporal projection contains malformed entity snapshot payload JSON.", exception);
        }
    }

    /// <summary>
    /// Output order is GardeVoMetadata first, then catalogued sections in catalogue order, then
    /// uncatalogued sections by ordinal name, then XeroOrganisation last. Records inside each
    /// section are sorted by their raw XML text, so the same rows always give the same document.
    /// </summary>
    private static string BuildBackupSetXml(IReadOnlyList<TemporalProjectionSourceRow> rows)
    {
        // The xsi and xsd prefixes are declared on the root element so that records using xsi:nil
        // still parse and serialise.
        var root = new XElement("BackupSet",
            new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
            new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"));

        AddDirectElement(root, rows, "GardeVoMetadata");

        // The two sections placed directly under the root are excluded from grouping. Every
        // remaining row ends up in exactly one section group.
        var currentSections = rows
            .Where(row => row.SectionName != "GardeVoMetadata" && row.SectionName != "XeroOrganisation")
            .GroupBy(row => row.SectionName, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.ToList(),
                StringComparer.Ordinal);

        foreach (var sectionName in GardeVoBackupSectionCatalog.KnownSections.Keys)
        {
            if (sectionName is "GardeVoMetadata" or "XeroOrganisation"
                || !currentSections.TryGetValue(sectionName, out var sectionRows))
            {
                continue;
            }

            var section = new XElement(sectionName);
            foreach (var row in sectionRows.OrderBy(item => item.RawXml, StringComparer.Ordinal))
            {
                // Raw XML is parsed without a catch, so a malformed record makes the whole build
                // throw.
                section.Add(XElement.Parse(row.RawXml));
            }

            root.Add(section);
            // Removing handled sections leaves only uncatalogued ones for the loop below.
            currentSections.Remove(sectionName);
        }

        foreach (var section in currentSections.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            var element = new XElement(section.Key);
            foreach (var row in section.Value.OrderBy(item => item.RawXml, StringComparer.Ordinal))
            {
                element.Add(XElement.Parse(row.RawXml));
            }

            root.Add(element);
        }

        AddDirectElement(root, rows, "XeroOrganisation");
        var document = new XDocument(new XDeclaration("1.0", "utf-8", null), root);
        // Disabling formatting adds no whitespace, which keeps the output identical for identical
        // rows.
        return document.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Adds the record element itself directly under the root, with no section wrapper. If several
    /// rows share the section, the last one in list order wins and the others are dropped.
    /// </summary>
    private static void AddDirectElement(XElement root, IReadOnlyList<TemporalProjectionSourceRow> rows, string sectionName)
    {
        var row = rows.LastOrDefault(item => item.SectionName == sectionName);
        if (row is not null)
        {
            root.Add(XElement.Parse(row.RawXml));
        }
    }

    /// <summary>
    /// Returns null for a missing property or a JSON null. Other kinds come back as their text, so
    /// the number 5 becomes "5".
    /// </summary>
    private static string? ReadJsonString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.ToString()
            : null;
    }

    /// <summary>
    /// Key format is "section:element:identity". A stable field in the XML wins, then a
    /// non-GardeVo source key, then a SHA-256 of the raw XML. Example: a TaxRate with TaxType
    /// "INPUT" in section "TaxRates" gives "TaxRates:TaxRate:TaxType:INPUT".
    /// </summary>
    internal static string BuildTemporalProjectionKey(string sectionName, string recordElementName, string rawXml, string? sourceKey)
    {
        var stableIdentity = ReadStableProjectionIdentity(rawXml);
        if (!string.IsNullOrWhiteSpace(stableIdentity))
        {
            return $"{sectionName}:{recordElementName}:{stableIdentity}";
        }

        // A source key with the "gardevo:" prefix is not used as an identity, so such records
        // fall through to the content hash below.
        if (!string.IsNullOrWhiteSpace(sourceKey) && !sourceKey.StartsWith("gardevo:", StringComparison.OrdinalIgnoreCase))
        {
            return $"{sectionName}:{recordElementName}:{sourceKey}";
        }

        // The last resort keys by content, for example "Contacts:Contact:raw:" followed by 64
        // lowercase hex digits. Any edit to the XML therefore yields a new key.
        return $"{sectionName}:{recordElementName}:raw:{ComputeSha256(rawXml)}";
    }

    /// <summary>
    /// The order matters because the first non-empty field wins. For example, a record carrying
    /// both AccountID and Code is keyed by AccountID.
    /// </summary>
    private static readonly string[] StableProjectionIdentityFieldNames =
    [
        "XeroId", "AccountID", "ContactID", "InvoiceID", "CreditNoteID", "BankTransactionID", "PaymentID",
        "ManualJournalID", "JournalID", "ItemID", "TrackingCategoryID", "Code",
    ];

    /// <summary>
    /// Returns "Field:value", or null when no field applies or the XML does not parse, so the
    /// caller moves on to the source key or the hash.
    /// </summary>
    private static string? ReadStableProjectionIdentity(string rawXml)
    {
        try
        {
            var element = XElement.Parse(rawXml);
            // Tax rates are matched on TaxType before the generic list, so a TaxRate with both
            // TaxType and Code uses TaxType.
            if (element.Name.LocalName == "TaxRate")
            {
                var taxType = ReadElementText(element, "TaxType");
                if (taxType is { Length: > 0 })
                {
                    return "TaxType:" + taxType;
                }
            }

            foreach (var fieldName in StableProjectionIdentityFieldNames)
            {
                var value = ReadElementText(element, fieldName);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return fieldName + ":" + value;
                }
            }
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Treats a missing child, xsi:nil="true", and empty or whitespace-only text all as null. Other
    /// nil spellings such as "1" are read as text.
    /// </summary>
    private static string? ReadElementText(XElement element, string name)
    {
        var child = element.Element(name);
        if (child is null || child.Attribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance"))?.Value == "true")
        {
            return null;
        }

        var value = child.Value.Trim();
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// Runs with no transaction set and returns the raw first-column value, which may be null or
    /// DBNull.
    /// </summary>
    private static object? Scalar(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var parameter in parameters)
        {
            command.Parameters.AddWithValue(parameter.Name, parameter.Value);
        }

        return command.ExecuteScalar();
    }

    private static int CountRows(SqliteConnection connection, string tableName)
    {
        using SqliteCommand command = connection.CreateCommand();
        // The table name is inserted into the statement text as passed.
        command.CommandText = $"select count(*) from {tableName};";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private static Guid? ScalarGuid(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        var value = Scalar(connection, sql, parameters);
        // Text that is not a Guid makes Guid.Parse throw, rather than returning null.
        return value is null or DBNull ? null : Guid.Parse(value.ToString() ?? string.Empty);
    }

    private static void AddNullableDateParameter(SqliteCommand command, string name, DateTime? value)
    {
        // A null date is stored as SQL NULL. Otherwise it is stored in round-trip format, which
        // ReadNullableDate parses back with its Kind kept.
        command.Parameters.AddWithValue(name, value.HasValue ? value.Value.ToString("O", CultureInfo.InvariantCulture) : DBNull.Value);
    }

    private static DateTime? ReadNullableDate(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? null : DateTime.Parse(reader.GetString(ordinal), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    private static Guid? ReadNullableGuid(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? null : reader.GetGuid(ordinal);
    }

    private static string ComputeSha256(string value)
    {
        // Hashes the UTF-8 bytes and returns 64 lowercase hex characters, matching the raw-key
        // form above.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    /// <summary>
    /// Expands only "~" and a leading "~/". For example, "~/Books/a.db" becomes the user profile
    /// folder joined with "Books/a.db". Forms such as "~user" are returned unchanged.
    /// </summary>
    private static string ExpandHome(string path)
    {
        if (path == "~")
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        if (path.StartsWith("~/", StringComparison.Ordinal))
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..]);
        }

        return path;
    }

    /// <summary>
    /// Without a source identity there is nothing to match, so no store is queried.
    /// </summary>
    public IReadOnlyList<DocumentTimelineSourceSnapshotFact> LoadSourceSnapshotFacts(DocumentTimelineQueryRequest request)
    {
        if (request.SourceIdentity is null)
        {
            return [];
        }

        var snapshots = LoadEntitySnapshots(
            request.Company.CompanyId,
            request.SourceIdentity.SourceSystem,
            request.EntityType,
            request.SourceIdentity.EntityId)
            .Select(snapshot => new DocumentTimelineSourceSnapshotFact(
                snapshot.SnapshotId,
                snapshot.SourceSystem,
                snapshot.SourceRecordId,
                snapshot.SourceUpdatedAtUtc,
                snapshot.CapturedAtUtc,
                snapshot.ImportBatchId,
                snapshot.DatapackSnapshotId,
                snapshot.WebhookEventId,
                snapshot.QboEvidenceRunId))
            .ToList();

        // This uses its own connection and runs migrations on it before querying the import
        // tables.
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        // Matches imported records by source key and element name, oldest import first, with the
        // record id as a tie-breaker.
        command.CommandText = """
            select sr.SourceRecordId, sr.SourceKey, sr.RawXml, sr.ImportBatchId, ib.ImportedAtUtc
            from SourceRecord sr
            join ImportBatch ib on ib.ImportBatchId = sr.ImportBatchId
            where sr.SourceKey = $sourceKey
              and sr.RecordElementName = $entityType
            order by ib.ImportedAtUtc, sr.SourceRecordId;
            """;
        command.Parameters.AddWithValue("$sourceKey", request.SourceIdentity.EntityId);
        command.Parameters.AddWithValue("$entityType", request.EntityType);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // For imported records the source record id serves as the snapshot id. The occurrence
            // time is read from the raw XML, and the capture time is the batch import time.
            snapshots.Add(new DocumentTimelineSourceSnapshotFact(
                reader.GetGuid(0),
                request.SourceIdentity.SourceSystem,
                reader.GetString(1),
                ReadSourceOccurrenceTime(reader.GetString(2)),
                ParseTimelineUtc(reader.GetString(4)),
                reader.GetGuid(3)));
        }

        // DistinctBy keeps the first item per id, so an entity snapshot wins over an imported
        // record that has the same id.
        return snapshots.DistinctBy(item => item.SnapshotId).ToArray();
    }

    public IReadOnlyList<DocumentTimelineLocalEventFact> LoadLocalEventFacts(DocumentTimelineQueryRequest request)
    {
        // Identity candidates are de-duplicated case-insensitively before each one triggers its
        // own activity lookup. Events found under several identities are then kept once.
        var events = IdentityCandidates(request)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray()
            .SelectMany(identity => LoadActivityEvents(request.Company.OrganisationId, identity))
            .DistinctBy(activity => activity.ActivityEventId)
            .Select(activity => new DocumentTimelineLocalEventFact(
                activity.ActivityEventId,
                activity.Category,
                activity.Description,
                activity.Layer,
                activity.OccurredAtUtc))
            .ToList();

        // Accounting facts are added only when the local entity id parses as a Guid.
        if (Guid.TryParse(request.LocalEntityId, out var localEntityId))
        {
            events.AddRange(LoadAccountingTimelineFacts(request.Company.OrganisationId, localEntityId));
        }

        // De-duplicates again, keeping the first occurrence, so an activity event shadows an
        // accounting fact with the same id.
        return events.DistinctBy(item => item.EventId).ToArray();
    }

    public IReadOnlyList<DocumentTimelineProviderFact> LoadProviderFacts(DocumentTimelineQueryRequest request)
    {
        // Provider operations are matched by local entity id, so a blank id cannot match anything.
        if (string.IsNullOrWhiteSpace(request.LocalEntityId))
        {
            return [];
        }

        // Both the id set and the entity-type comparison ignore case. Operations are listed oldest
        // first.
        var localIds = ResolveProviderLocalEntityIds(request).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return ListProviderOperations(request.Company.OrganisationId)
            .Where(operation => string.Equals(operation.EntityType, request.EntityType, StringComparison.OrdinalIgnoreCase))
            .Where(operation => localIds.Contains(operation.LocalEntityId))
            .OrderBy(operation => operation.CreatedAtUtc)
            .ToArray()
            .Select(operation => new DocumentTimelineProviderFact(
                operation,
                LoadProviderOutboundAttempts(operation.OperationId),
                GetProviderRemoteMapping(
                    operation.OrganisationId,
                    operation.BindingId,
                    operation.EntityType,
                    operation.LocalEntityId),
                GetProviderConfirmation(operation.OperationId)))
            .ToArray();
    }
}
