/*
 * Keeps one company's books in a local SQLite file: it creates or opens the file, maintains a
 * single CompanyFile header row (id 1), pins the evidence source the file may receive, and lands
 * imported evidence such as XML import batches, source records, datapack imports and QBO evidence
 * runs. Each method that reads or writes opens its own connection, calls RunMigrations on it
 * before any query and disposes it before returning, so the only state kept between calls is the
 * file path. Write-once evidence is either deduplicated by a checksum or refused when it disagrees
 * with rows already landed, and the source-pinning updates use guarded where clauses to do the
 * same for the header.
 */
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Jalsavo.Application.Temporal;
using Jalsavo.Application.Sync;
using Jalsavo.Domain.Integration;
using Jalsavo.Import.GardeVo;
using Jalsavo.Import.Qbo;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Persistence.Sqlite;

public sealed partial class LocalCompanyFileDatabase :
    ITemporalSnapshotStore,
    IAcceptedProviderEvidenceLookup,
    Application.Timeline.IDocumentTimelineEvidenceStore,
    Application.Sync.IProviderPublishingStore,
    Application.Sync.IProviderPublishingCandidateSource,
    IDisposable
{
    private const int CurrentSchemaVersion = 17;

    /// <summary>
    /// Path after ExpandHome; it names the file for every connection and is the key Dispose uses to
    /// clear the pool.
    /// </summary>
    private readonly string _databasePath;

    public LocalCompanyFileDatabase(string databasePath)
    {
        // Null, empty or whitespace paths are rejected before ExpandHome ever sees them.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        _databasePath = ExpandHome(databasePath);
    }

    public string DatabasePath => _databasePath;

    /// <summary>
    /// Every call opens its own connection, so disposing only closes the pooled connections to this
    /// file, which releases its file handles.
    /// </summary>
    public void Dispose() => EncryptedSqliteConnectionFactory.ClearPool(_databasePath);

    /// <summary>
    /// For example, the slug acme yields Jalsavo/Companies/acme.jalsavo under the user profile
    /// folder; the file itself is not created here.
    /// </summary>
    public static string DefaultCompanyFilePath(string companySlug)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(companySlug);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(home, "Jalsavo", "Companies", $"{companySlug}.jalsavo");
    }

    public LocalCompanyFileOpenResult OpenOrCreate(
        string companyName,
        string companySlug,
        string countryRegion = "AU",
        string baseCurrency = "AUD",
        int financialYearStartMonth = 7,
        string taxModeRegion = "AU-GST")
    {
        // GetDirectoryName returns null for a root path and an empty string for a plain file name,
        // so the current directory is used for both.
        Directory.CreateDirectory(Path.GetDirectoryName(_databasePath) is { Length: > 0 } directory ? directory : ".");
        // Checked before OpenConnection, so the flag reflects the file as it was before this call
        // touched it.
        var createdNew = !File.Exists(_databasePath);

        // Migrations run before the upsert so the CompanyFile table and its columns exist even in
        // a brand-new file.
        using var connection = OpenConnection();
        RunMigrations(connection);

        using var command = connection.CreateCommand();
        // Upsert keyed on CompanySlug: the first open inserts row 1 with local-owner defaults,
        // while reopening with the same slug refreshes the profile fields and timestamps.
        // CompanyGuid, CreatedAtUtc and the Source columns are absent from the update list, so
        // they are kept, and coalesce keeps any operating mode or owner value already stored.
        command.CommandText =
            """
            insert into CompanyFile (
                CompanyFileId, CompanyGuid, CompanySlug, CompanyName, DatabasePath,
                CountryRegion, BaseCurrency, FinancialYearStartMonth, TaxModeRegion,
                OperatingMode, LocalOwnerUserId, LocalOwnerDisplayName, LocalOwnerEmail, LocalOwnerRole,
                CreatedAtUtc, UpdatedAtUtc, LastOpenedAtUtc, SourceDialect,
                SourceEnvironment, SourceInstanceId, SourceApiBaseUrl)
            values (1, $guid, $slug, $name, $path, $country, $currency, $fyStart, $taxMode,
                'LocalSingleUser', $ownerUserId, 'Local Owner', 'local-owner@jalsavo.local', 'Owner',
                $now, $now, $now, 'None', 'Unspecified', null, null)
            on conflict(CompanySlug) do update set
                CompanyName = excluded.CompanyName,
                DatabasePath = excluded.DatabasePath,
                CountryRegion = excluded.CountryRegion,
                BaseCurrency = excluded.BaseCurrency,
                FinancialYearStartMonth = excluded.FinancialYearStartMonth,
                TaxModeRegion = excluded.TaxModeRegion,
                OperatingMode = coalesce(CompanyFile.OperatingMode, excluded.OperatingMode),
                LocalOwnerUserId = coalesce(CompanyFile.LocalOwnerUserId, excluded.LocalOwnerUserId),
                LocalOwnerDisplayName = coalesce(CompanyFile.LocalOwnerDisplayName, excluded.LocalOwnerDisplayName),
                LocalOwnerEmail = coalesce(CompanyFile.LocalOwnerEmail, excluded.LocalOwnerEmail),
                LocalOwnerRole = coalesce(CompanyFile.LocalOwnerRole, excluded.LocalOwnerRole),
                UpdatedAtUtc = excluded.UpdatedAtUtc,
                LastOpenedAtUtc = excluded.LastOpenedAtUtc;
            """;
        // A fresh guid is generated on every call but is only stored when the insert branch runs;
        // on conflict it is discarded, so the company keeps its first guid.
        command.Parameters.AddWithValue("$guid", Guid.NewGuid());
        command.Parameters.AddWithValue("$slug", companySlug);
        command.Parameters.AddWithValue("$name", companyName);
        command.Parameters.AddWithValue("$path", _databasePath);
        command.Parameters.AddWithValue("$country", countryRegion);
        command.Parameters.AddWithValue("$currency", baseCurrency);
        command.Parameters.AddWithValue("$fyStart", financialYearStartMonth);
        command.Parameters.AddWithValue("$taxMode", taxModeRegion);
        // Like the company guid, this owner id only lands on the first insert or when the stored
        // owner id is null.
        command.Parameters.AddWithValue("$ownerUserId", Guid.NewGuid());
        // The round-trip "O" format of a UTC time has a fixed width ending in Z, so these stored
        // strings sort by text in time order, which later queries such as the latest-batch lookup
        // depend on.
        command.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();

        return new LocalCompanyFileOpenResult(_databasePath, createdNew);
    }

    public LocalCompanyFileHeader OpenExisting()
    {
        // A missing file is reported as FileNotFoundException here rather than being handed to
        // OpenConnection.
        if (!File.Exists(_databasePath))
        {
            throw new FileNotFoundException(
                "The selected Jalsavo company file does not exist.",
                _databasePath);
        }

        using var connection = OpenConnection();
        RunMigrations(connection);
        // The last-opened time is touched before the header is read, so a header that carries that
        // time reflects this open.
        TouchLastOpened(connection);
        return ReadCompanyHeader(connection);
    }

    /// <summary>
    /// Assigns the file to its single immutable evidence source. Repeating the
    /// same dialect is idempotent; assigning another dialect later is refused.
    /// </summary>
    public JalsavoSourceDialect AssignSourceDialect(JalsavoSourceDialect sourceDialect)
    {
        // None is the value the guarded update treats as unpinned, so it cannot be used to pin.
        if (sourceDialect == JalsavoSourceDialect.None)
            throw new ArgumentException("An evidence source dialect is required.", nameof(sourceDialect));

        using var connection = OpenConnection();
        RunMigrations(connection);
        // The update and the failure read share one transaction, so the error message reports the
        // same state that made the guard refuse.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Matches only while the file is unpinned or already pinned to this dialect. For example,
        // a file on None assigned dialect D updates 1 row; assigning D again updates 1 row and
        // only refreshes UpdatedAtUtc; a later dialect E matches 0 rows.
        command.CommandText =
            """
            update CompanyFile
            set SourceDialect = $dialect, UpdatedAtUtc = $updated
            where CompanyFileId = 1
              and (SourceDialect = 'None' or SourceDialect = $dialect);
            """;
        command.Parameters.AddWithValue("$dialect", sourceDialect.ToString());
        command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        // Any count other than one means the guard refused the change; the exception leaves the
        // transaction uncommitted, and disposing it rolls it back.
        if (command.ExecuteNonQuery() != 1)
        {
            var header = ReadCompanyHeader(connection, transaction);
            throw new InvalidOperationException(
                $"Company file source dialect is {header.SourceDialect}; it cannot accept {sourceDialect} evidence.");
        }
        transaction.Commit();
        return sourceDialect;
    }

    /// <summary>
    /// Atomically permits evidence collection and binds the immutable file to a
    /// GardeVo source profile. Repeating the same instance/endpoint is
    /// idempotent; a different instance or endpoint is refused.
    /// </summary>
    public LocalCompanyFileHeader AssignSourceInstance(
        JalsavoSourceDialect sourceDialect,
        JalsavoSourceEnvironment sourceEnvironment,
        string sourceInstanceId,
        Uri sourceApiBaseUri)
    {
        if (sourceDialect == JalsavoSourceDialect.None)
            throw new ArgumentException("An evidence source dialect is required.", nameof(sourceDialect));
        if (sourceEnvironment == JalsavoSourceEnvironment.Unspecified)
            throw new ArgumentException("A GardeVo source environment is required.", nameof(sourceEnvironment));
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceInstanceId);
        ArgumentNullException.ThrowIfNull(sourceApiBaseUri);
        // Relative URIs and any scheme other than https are refused before the database is
        // touched.
        if (!sourceApiBaseUri.IsAbsoluteUri || sourceApiBaseUri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("The GardeVo source API must be an absolute HTTPS URI.", nameof(sourceApiBaseUri));

        // A trailing slash is added so that a base ending in /v1 and one ending in /v1/ store and
        // compare as the same text against SourceApiBaseUrl.
        var normalizedEndpoint = sourceApiBaseUri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal)
            ? sourceApiBaseUri.AbsoluteUri
            : sourceApiBaseUri.AbsoluteUri + "/";
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The row is updated only when the dialect is free or equal and the source triple is
        // either wholly unset (Unspecified environment with a null or blank instance and URL) or
        // exactly equal to the new one. A partly filled triple matches neither branch, so it is
        // refused too. Repeating the same dialect, environment, instance and endpoint is an
        // idempotent rewrite.
        command.CommandText =
            """
            update CompanyFile
            set SourceDialect = $dialect,
                SourceEnvironment = $environment,
                SourceInstanceId = $instance,
                SourceApiBaseUrl = $api,
                UpdatedAtUtc = $updated
            where CompanyFileId = 1
              and (SourceDialect = 'None' or SourceDialect = $dialect)
              and (
                    (SourceEnvironment = 'Unspecified'
                     and (SourceInstanceId is null or trim(SourceInstanceId) = '')
                     and (SourceApiBaseUrl is null or trim(SourceApiBaseUrl) = ''))
                    or
                    (SourceEnvironment = $environment
                     and SourceInstanceId = $instance
                     and SourceApiBaseUrl = $api)
                  );
            """;
        command.Parameters.AddWithValue("$dialect", sourceDialect.ToString());
        command.Parameters.AddWithValue("$environment", sourceEnvironment.ToString());
        command.Parameters.AddWithValue("$instance", sourceInstanceId);
        command.Parameters.AddWithValue("$api", normalizedEndpoint);
        command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        // A count other than one means the pin did not match; null instance or endpoint columns
        // are shown as "unknown" or "an unspecified endpoint" in the message.
        if (command.ExecuteNonQuery() != 1)
        {
            var current = ReadCompanyHeader(connection, transaction);
            throw new InvalidOperationException(
                $"Company file source is pinned to {current.SourceEnvironment}/{current.SourceInstanceId ?? "unknown"} " +
                $"at {current.SourceApiBaseUrl ?? "an unspecified endpoint"}; it cannot use {sourceEnvironment}/{sourceInstanceId} at {normalizedEndpoint}.");
        }

        // Read again inside the transaction before the commit, so the returned header is exactly
        // what this update wrote.
        var updated = ReadCompanyHeader(connection, transaction);
        transaction.Commit();
        return updated;
    }

    /// <summary>
    /// Unlike OpenExisting, this read does not touch the last-opened time.
    /// </summary>
    public LocalCompanyFileHeader GetHeader()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        return ReadCompanyHeader(connection);
    }

    public LocalCompanyFileHeader UpdateCompanyName(string companyName)
    {
        // Whitespace-only names are refused here, and stored names are trimmed, so the stored name
        // is never blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(companyName);
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            update CompanyFile
            set CompanyName = $name,
                UpdatedAtUtc = $now
            where CompanyFileId = 1;
            """;
        command.Parameters.AddWithValue("$name", companyName.Trim());
        command.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
        // Read on the same connection after the update, so the returned header already carries the
        // new name.
        return ReadCompanyHeader(connection);
    }

    /// <summary>
    /// Keeps the path of the company's logo beside its profile; the image itself stays where it
    /// was picked.
    /// </summary>
    public void UpdateCompanyLogoPath(string logoPath)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        // Scalar is used only to run the update; its result is ignored. The path is stored as
        // given, with no check on it.
        Scalar(
            connection,
            "update CompanyFile set CompanyLogoPath = $logo, UpdatedAtUtc = $now where CompanyFileId = 1;",
            ("$logo", logoPath),
            ("$now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Turns the usual ways a chosen file can fail into a result with a failure kind instead of an
    /// exception; exceptions of any other type still propagate.
    /// </summary>
    public static LocalCompanyFileValidationResult ValidateCompanyFile(string databasePath)
    {
        try
        {
            // A blank path is reported as InvalidFile, not Missing.
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                return new LocalCompanyFileValidationResult(
                    false,
                    null,
                    "No company file path was supplied.",
                    LocalCompanyFileValidationFailureKind.InvalidFile);
            }

            var expanded = ExpandHome(databasePath);
            if (!File.Exists(expanded))
            {
                return new LocalCompanyFileValidationResult(
                    false,
                    null,
                    "The selected company file does not exist.",
                    LocalCompanyFileValidationFailureKind.Missing);
            }

            // Validation goes through OpenExisting, so a valid file is migrated and its
            // last-opened time is written as a side effect.
            var db = new LocalCompanyFileDatabase(expanded);
            var header = db.OpenExisting();
            return new LocalCompanyFileValidationResult(
                true,
                header,
                "Company file is valid.",
                LocalCompanyFileValidationFailureKind.None);
        }
        catch (UnauthorizedAccessException unauthorized)
        {
            return new LocalCompanyFileValidationResult(
                false,
                null,
                $"Access to the selected company file was denied: {unauthorized.Message}",
                LocalCompanyFileValidationFailureKind.AccessDenied);
        }
        catch (SqliteException sqlite) when (IsAccessDenied(sqlite))
        {
            return new LocalCompanyFileValidationResult(
                false,
                null,
                $"Access to the selected company file was denied: {sqlite.Message}",
                LocalCompanyFileValidationFailureKind.AccessDenied);
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException or IOException)
        {
            return new LocalCompanyFileValidationResult(
                false,
                null,
                $"The selected file is not a valid Jalsavo company file: {ex.Message}",
                LocalCompanyFileValidationFailureKind.InvalidFile);
        }
    }

    private static bool IsAccessDenied(SqliteException ex)
    {
        // Codes 3, 8 and 14 are SQLite's permission-denied, read-only and cannot-open results. The
        // message test widens this, so any SQLite message containing "permission" or "access" in
        // any case also counts.
        return ex.SqliteErrorCode is 3 or 8 or 14 ||
               ex.Message.Contains("permission", StringComparison.OrdinalIgnoreCase) ||
               ex.Message.Contains("access", StringComparison.OrdinalIgnoreCase);
    }

    public ImportBatchRecord? GetLatestImportBatch()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        // The newest batch is chosen by comparing ImportedAtUtc as text, which matches time order
        // because every stamp is written in the same round-trip UTC format.
        command.CommandText =
            """
            select ImportBatchId, SourceFileName, SourceChecksumSha256, RawXml, ImportedAtUtc
            from ImportBatch
            order by ImportedAtUtc desc
            limit 1;
            """;

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            // An empty ImportBatch table yields null rather than an exception.
            return null;
        }

        // RoundtripKind keeps the Z suffix meaningful, so the parsed time comes back with Kind set
        // to Utc.
        return new ImportBatchRecord(
            reader.GetGuid(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            DateTime.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
    }

    public CompanyFileEvidenceState LoadEvidenceState()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        return new CompanyFileEvidenceState(
            CountRows(connection, "ImportBatch"),
            CountRows(connection, "DatapackImport"),
            CountRows(connection, "SourceRecord"),
            CountRows(connection, "DatapackSnapshot"),
            CountRows(connection, "EntitySnapshot"));
    }

    public CompanyFileLocalContentState LoadLocalContentState()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        // Two of the counts are sums: sync mappings plus provider remote mappings, and the sync
        // outbox plus provider outbound operations.
        return new CompanyFileLocalContentState(
            CountRows(connection, "LocalInvoiceOverlay"),
            CountRows(connection, "LocalContactOverlay"),
            CountRows(connection, "LocalItemOverlay"),
            CountRows(connection, "LocalPayrollEmployeeOverlay"),
            CountRows(connection, "LocalOperationalOverlay"),
            CountRows(connection, "LocalDraftOverlay"),
            CountRows(connection, "LocalContact"),
            CountRows(connection, "AccountingDraftDocument"),
            CountRows(connection, "PostedDocument"),
            CountRows(connection, "PostedLedgerEntry"),
            CountRows(connection, "Payment"),
            CountRows(connection, "CorrectionEvent"),
            CountRows(connection, "SyncMapping") + CountRows(connection, "ProviderRemoteMapping"),
            CountRows(connection, "SyncOutbox") + CountRows(connection, "ProviderOutboundOperation"),
            CountRows(connection, "RenderedDocument"),
            CountRows(connection, "RenderedDocumentEvidence"),
            CountRows(connection, "LocalAttachmentMetadata"));
    }

    public Guid SaveImportBatch(string sourceFileName, string sourceChecksumSha256, string rawXml)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceChecksumSha256);
        ArgumentException.ThrowIfNullOrWhiteSpace(rawXml);

        using var connection = OpenConnection();
        RunMigrations(connection);

        // Deduplicated by checksum: importing the same content again, even under another file
        // name, returns the first batch's id and writes nothing.
        var existing = ScalarGuid(
            connection,
            "select ImportBatchId from ImportBatch where SourceChecksumSha256 = $checksum limit 1;",
            ("$checksum", sourceChecksumSha256));
        if (existing is not null)
        {
            return existing.Value;
        }

        var importBatchId = Guid.NewGuid();
        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                """
                insert into ImportBatch (ImportBatchId, SourceFileName, SourceChecksumSha256, RawXml, ImportedAtUtc)
                values ($id, $name, $checksum, $raw, $now);
                """;
            command.Parameters.AddWithValue("$id", importBatchId);
            command.Parameters.AddWithValue("$name", sourceFileName);
            command.Parameters.AddWithValue("$checksum", sourceChecksumSha256);
            command.Parameters.AddWithValue("$raw", rawXml);
            command.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
        }

        // Each new batch also gets one SourceSnapshot row that carries its id and checksum; the
        // deduplicated path above adds no snapshot.
        using (var snapshotCommand = connection.CreateCommand())
        {
            snapshotCommand.CommandText =
                """
                insert into SourceSnapshot (SourceSnapshotId, ImportBatchId, SourceChecksumSha256, CreatedAtUtc)
                values ($id, $batch, $checksum, $now);
                """;
            snapshotCommand.Parameters.AddWithValue("$id", Guid.NewGuid());
            snapshotCommand.Parameters.AddWithValue("$batch", importBatchId);
            snapshotCommand.Parameters.AddWithValue("$checksum", sourceChecksumSha256);
            snapshotCommand.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            snapshotCommand.ExecuteNonQuery();
        }

        return importBatchId;
    }

    public void UpsertSourceRecord(
        Guid importBatchId,
        string sectionName,
        string recordElementName,
        string sourceKey,
        int? gardeVoId,
        Guid? xeroId,
        string rawXml)
    {
        // Wraps a single record in a one-element batch so it goes through the same validation and
        // conflict rules.
        UpsertSourceRecords(
            importBatchId,
            [new SourceSnapshotRecord(sectionName, recordElementName, sourceKey, gardeVoId, xeroId, rawXml)]);
    }

    public void UpsertSourceRecords(
        Guid importBatchId,
        IEnumerable<SourceSnapshotRecord> snapshots)
    {
        ArgumentNullException.ThrowIfNull(snapshots);
        // Materialized once so the validation pass and the insert pass see the same items and the
        // caller's sequence is enumerated only once.
        var records = snapshots.ToArray();
        // Every record is checked before any write, so one blank field anywhere in the batch means
        // nothing is written.
        foreach (var snapshot in records)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(snapshot.SectionName);
            ArgumentException.ThrowIfNullOrWhiteSpace(snapshot.RecordElementName);
            ArgumentException.ThrowIfNullOrWhiteSpace(snapshot.SourceKey);
            ArgumentException.ThrowIfNullOrWhiteSpace(snapshot.RawXml);
        }
        // An empty batch returns without opening a connection or running migrations.
        if (records.Length == 0) return;

        using var connection = OpenConnection();
        RunMigrations(connection);

        // One transaction for the whole batch makes it all-or-nothing and lets a single command be
        // reused for every row.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            insert into SourceRecord (
                SourceRecordId, ImportBatchId, SectionName, RecordElementName, SourceKey,
                GardeVoId, XeroId, RawXml, RawChecksumSha256, CreatedAtUtc)
            values ($id, $batch, $section, $element, $key, $gardevo, $xero, $raw, $checksum, $now)
            on conflict(SourceKey, RawChecksumSha256) do nothing;
            """;
        // Parameters are declared once with fixed types and only their values change per row in
        // the loop below.
        var id = command.Parameters.Add("$id", SqliteType.Text);
        var batch = command.Parameters.Add("$batch", SqliteType.Text);
        var section = command.Parameters.Add("$section", SqliteType.Text);
        var element = command.Parameters.Add("$element", SqliteType.Text);
        var key = command.Parameters.Add("$key", SqliteType.Text);
        var gardeVo = command.Parameters.Add("$gardevo", SqliteType.Integer);
        var xero = command.Parameters.Add("$xero", SqliteType.Text);
        var raw = command.Parameters.Add("$raw", SqliteType.Text);
        var checksum = command.Parameters.Add("$checksum", SqliteType.Text);
        var now = command.Parameters.Add("$now", SqliteType.Text);
        // All records in the call belong to the same batch, so this value is set once.
        batch.Value = importBatchId;
        foreach (var snapshot in records)
        {
            // A new id is drawn for each row; it is simply unused when the conflict clause skips
            // that row.
            id.Value = Guid.NewGuid();
            section.Value = snapshot.SectionName;
            element.Value = snapshot.RecordElementName;
            key.Value = snapshot.SourceKey;
            // Missing optional ids are written as SQL NULL through DBNull rather than as a default
            // number or guid.
            gardeVo.Value = snapshot.GardeVoId.HasValue ? snapshot.GardeVoId.Value : DBNull.Value;
            xero.Value = snapshot.XeroId.HasValue ? snapshot.XeroId.Value : DBNull.Value;
            raw.Value = snapshot.RawXml;
            // The checksum used for deduplication is computed here from the raw XML and is not
            // taken from the caller.
            checksum.Value = ComputeSha256(snapshot.RawXml);
            // Each row is stamped as it is written, so times within one batch can differ slightly.
            now.Value = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    public int CountSourceRecords()
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "select count(*) from SourceRecord;";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public Guid SaveDatapackImport(DatapackImportRecord import)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);

        // Deduplicated by manifest checksum: for a manifest already landed, the stored id is
        // returned even when import.DatapackImportId differs from it.
        var existing = ScalarGuid(
            connection,
            "select DatapackImportId from DatapackImport where ManifestChecksumSha256 = $checksum limit 1;",
            ("$checksum", import.ManifestChecksumSha256));
        if (existing is not null)
        {
            return existing.Value;
        }

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            insert into DatapackImport (
                DatapackImportId, PackageName, PackagePath, ManifestJson, ManifestChecksumSha256,
                GeneratedAtUtc, ImportedAtUtc, OrganisationJson)
            values ($id, $name, $path, $manifest, $checksum, $generated, $imported, $organisation);
            """;
        command.Parameters.AddWithValue("$id", import.DatapackImportId);
        command.Parameters.AddWithValue("$name", import.PackageName);
        command.Parameters.AddWithValue("$path", import.PackagePath);
        command.Parameters.AddWithValue("$manifest", import.ManifestJson);
        command.Parameters.AddWithValue("$checksum", import.ManifestChecksumSha256);
        // The generation time is optional, so it goes through the nullable-date helper, while the
        // import time is always written in round-trip format.
        AddNullableDateParameter(command, "$generated", import.GeneratedAtUtc);
        command.Parameters.AddWithValue("$imported", import.ImportedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$organisation", import.OrganisationJson);
        command.ExecuteNonQuery();
        return import.DatapackImportId;
    }

    public void SaveQboEvidenceRun(QboEvidenceRunRecord run)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        // Conditional upsert: a new RunId inserts one row. The same RunId with equal company,
        // realm, package hash and manifest hash updates one row and refreshes completion time,
        // profile and manifest JSON. Any difference in those four fails the where clause and
        // changes nothing.
        command.CommandText =
            """
            insert into QboEvidenceRun (
                RunId, GardeVoCompanyId, RealmId, CompletedAtUtc, CaptureProfile,
                PackageSha256, ManifestSha256, ManifestJson)
            values ($run, $company, $realm, $completed, $profile, $packageHash, $manifestHash, $manifest)
            on conflict(RunId) do update set
                GardeVoCompanyId = excluded.GardeVoCompanyId,
                RealmId = excluded.RealmId,
                CompletedAtUtc = excluded.CompletedAtUtc,
                CaptureProfile = excluded.CaptureProfile,
                PackageSha256 = excluded.PackageSha256,
                ManifestSha256 = excluded.ManifestSha256,
                ManifestJson = excluded.ManifestJson
            where QboEvidenceRun.GardeVoCompanyId = excluded.GardeVoCompanyId
              and QboEvidenceRun.RealmId = excluded.RealmId
              and QboEvidenceRun.PackageSha256 = excluded.PackageSha256
              and QboEvidenceRun.ManifestSha256 = excluded.ManifestSha256;
            """;
        command.Parameters.AddWithValue("$run", run.RunId);
        command.Parameters.AddWithValue("$company", run.GardeVoCompanyId);
        command.Parameters.AddWithValue("$realm", run.RealmId);
        command.Parameters.AddWithValue("$completed", run.CompletedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$profile", run.CaptureProfile);
        command.Parameters.AddWithValue("$packageHash", run.PackageSha256);
        command.Parameters.AddWithValue("$manifestHash", run.ManifestSha256);
        command.Parameters.AddWithValue("$manifest", run.ManifestJson);
        var affected = command.ExecuteNonQuery();
        // Zero affected rows can only come from the refused conflict update, so a replay of
        // identical evidence passes and a mismatch throws.
        if (affected != 1)
        {
            throw new InvalidOperationException(
                $"QBO evidence run {run.RunId:D} conflicts with previously landed immutable evidence.");
        }
    }

    public void SaveQboEvidenceWindowRun(Guid datapackImportId, Guid runId, int ordinal)
    {
        using var connection = OpenConnection();
        RunMigrations(connection);
        using var command = connection.CreateCommand();
        // Each run sits at one position within a datapack import. For example, with (import, run,
        // 2) stored, saving ordinal 2 again affects 1 row, while ordinal 3 affects 0 rows.
        command.CommandText =
            """
            insert into QboEvidenceWindowRun (DatapackImportId, RunId, RunOrdinal)
            values ($import, $run, $ordinal)
            on conflict(DatapackImportId, RunId) do update set RunOrdinal = excluded.RunOrdinal
            where QboEvidenceWindowRun.RunOrdinal = excluded.RunOrdinal;
            """;
        command.Parameters.AddWithValue("$import", datapackImportId);
        command.Parameters.AddWithValue("$run", runId);
        command.Parameters.AddWithValue("$ordinal", ordinal);
        var affected = command.ExecuteNonQuery();
        // The zero-row case is the refused ordinal change described above, so a moved run throws
        // rather than silently keeping its old position.
        if (affected != 1)
        {
            throw new InvalidOperationException(
                $"QBO evidence run {runId:D} conflicts with its previously landed window position.");
        }
    }
}
