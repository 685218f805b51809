/*
 * Checks the company file end to end. This covers creating it encrypted, migrating a plaintext
 * SQLite file, reading and validating the header, storing import batches, keeping accounting data
 * across a reopen, and holding an invoice until its customer is confirmed. A module initializer
 * sets the company key environment variable for the whole test assembly before any test runs.
 * CompanyKeyPassword derives from that same key the password the tests use to open files directly
 * with SqliteConnection. Each instance works in its own temporary folder, which Dispose deletes.
 */
using System.Text;
using Jalsavo.Application.Accounting;
using Jalsavo.Application.Contacts;
using Jalsavo.Application.Sync;
using Jalsavo.Domain.Identity;
using Jalsavo.Domain.Integration;
using Jalsavo.Domain.Organisations;
using Jalsavo.Domain.Security;
using Jalsavo.Import.GardeVo;
using Jalsavo.Persistence.Sqlite;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Tests.Persistence;

public sealed class CompanyFileTests : IDisposable
{
    /// <summary>
    /// Internal so other test classes, such as RecordsTests, can set the same key.
    /// </summary>
    internal const string Key = "jalsavo-test-company-key";
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-company-").FullName;

    // The key provider reads the key once per process, so every test in this assembly uses this
    // one, set before any test runs, and none touches the user's key file.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseTestKey() => Environment.SetEnvironmentVariable("JALSAVO_COMPANY_FILE_KEY", Key);

    public void Dispose() => Directory.Delete(_folder, true);

    private string PathOf(string name) => Path.Combine(_folder, name);

    [Fact]
    public void ACompanyFileIsWrittenEncryptedAndReopensWithItsKeyOnly()
    {
        var path = PathOf("acme.jalsavo");
        // The using block closes the database before its raw bytes are read from disk.
        using (var db = new LocalCompanyFileDatabase(path))
            Assert.True(db.OpenOrCreate("Acme Pty Ltd", "acme").WasCreated);

        // A plain SQLite file begins with the text "SQLite format 3", so the absence of that
        // header shows the file is encrypted.
        Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 15));
        // ValidateCompanyFile can still read the company name, using the key set by the module
        // initializer.
        Assert.Equal("Acme Pty Ltd", LocalCompanyFileDatabase.ValidateCompanyFile(path).Header!.CompanyName);

        using var wrongKey = new SqliteConnection($"Data Source={path};Pooling=False;Password=another-key");
        // Open and the first query both sit inside the lambda, because with an encrypted file a
        // wrong key may only fail once data is first read.
        Assert.Throws<SqliteException>(() =>
        {
            wrongKey.Open();
            using var command = wrongKey.CreateCommand();
            command.CommandText = "select count(*) from sqlite_master;";
            command.ExecuteScalar();
        });
    }

    [Fact]
    public void APlaintextFileIsMigratedToAnEncryptedOne()
    {
        var path = PathOf("legacy.jalsavo");
        using (var plain = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            plain.Open();
            using var command = plain.CreateCommand();
            // The legacy file is switched to WAL journal mode and given a table with one row, so
            // the migration runs on a non-empty WAL-mode file.
            command.CommandText = "pragma journal_mode = wal; create table Legacy (Name text); insert into Legacy values ('kept');";
            command.ExecuteNonQuery();
        }

        using var db = new LocalCompanyFileDatabase(path);
        // WasCreated is false because the existing file is opened and converted, not replaced.
        Assert.False(db.OpenOrCreate("Legacy Co", "legacy").WasCreated);
        Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 15));
        // The migrated file opens with the password from CompanyKeyPassword, and the legacy row
        // survives the conversion.
        using var keyed = new SqliteConnection($"Data Source={path};Pooling=False;Password={CompanyKeyPassword()}");
        keyed.Open();
        using var read = keyed.CreateCommand();
        read.CommandText = "select Name from Legacy;";
        Assert.Equal("kept", read.ExecuteScalar());
    }

    [Fact]
    public void TheHeaderIsReadRenamedAndBoundToASource()
    {
        var path = PathOf("header.jalsavo");
        using var db = new LocalCompanyFileDatabase(path);
        db.OpenOrCreate("Header Co", "header-co");

        db.UpdateCompanyName("Renamed Co");
        db.AssignSourceDialect(JalsavoSourceDialect.XeroBlue);
        // The rename and the dialect are read back through a new instance's OpenExisting, so both
        // must be written to the file, not just held in memory.
        var header = new LocalCompanyFileDatabase(path).OpenExisting();

        Assert.Equal(("Renamed Co", "header-co", JalsavoSourceDialect.XeroBlue), (header.CompanyName, header.CompanySlug, header.SourceDialect));
        // A text file with the company file extension fails as InvalidFile, and a path that does
        // not exist fails as Missing.
        File.WriteAllText(PathOf("notes.jalsavo"), "not a company file");
        var invalid = LocalCompanyFileDatabase.ValidateCompanyFile(PathOf("notes.jalsavo"));
        Assert.Equal((false, LocalCompanyFileValidationFailureKind.InvalidFile), (invalid.IsValid, invalid.FailureKind));
        Assert.Equal(LocalCompanyFileValidationFailureKind.Missing, LocalCompanyFileDatabase.ValidateCompanyFile(PathOf("none.jalsavo")).FailureKind);
    }

    [Fact]
    public async Task AnImportBatchKeepsItsSourceRecordsAndSavedReportsAndIsNotStoredTwice()
    {
        using var db = new LocalCompanyFileDatabase(PathOf("import.jalsavo"));
        db.OpenOrCreate("Import Co", "import-co");
        var xmlPath = PathOf("backup.xml");
        // A minimal backup with one account and one stored Trial Balance report.
        File.WriteAllText(xmlPath, """
            <BackupSet><Accounts><Account><XeroId>a-200</XeroId><Code>200</Code></Account></Accounts>
            <StoredReports><Report><ReportJson>{"Reports":[{"ReportID":"TrialBalance","ReportName":"Trial Balance","Rows":[]}]}</ReportJson></Report></StoredReports></BackupSet>
            """);
        var import = await new GardeVoBackupImporter().ImportAsync(xmlPath);

        var batch = db.SaveImportBatch(import.SourceFileName, import.SourceChecksumSha256, File.ReadAllText(xmlPath));
        db.UpsertSourceRecords(batch, import.SourceSnapshots);
        // Upserting the same snapshots twice must not duplicate them, and the count below stays at
        // two.
        db.UpsertSourceRecords(batch, import.SourceSnapshots);

        // A batch with the same file name and checksum returns the existing batch id, even though
        // its raw content differs.
        Assert.Equal(batch, db.SaveImportBatch(import.SourceFileName, import.SourceChecksumSha256, "<again/>"));
        Assert.Equal((2, "backup.xml"), (db.CountSourceRecords(), db.GetLatestImportBatch()!.SourceFileName));
        Assert.Equal("Trial Balance", db.LoadStoredSourceReports().Single().Name);
        // Stored report account codes are keyed by the account's XeroId, so a-200 maps to code
        // 200.
        Assert.Equal("200", db.LoadSourceReportAccountCodes()["a-200"]);
        // The latest batch's file name serves as the report evidence frontier.
        Assert.Equal("backup.xml", db.LoadReportEvidenceFrontier().Reference);
    }

    [Fact]
    public async Task PostedInvoicesAndTheTrialBalanceSurviveReopeningTheSqliteStore()
    {
        var path = PathOf("books.jalsavo");
        var company = new Organisation(OrganisationId.New(), "Books Co");
        var actor = UserId.New();
        // A local function, so each client gets a new store on the same path, which acts as
        // reopening the file.
        SqliteJalsavoStore Store() => new(path, company, new OrganisationMembership(company.Id, actor, JalsavoUserRole.Owner));

        var client = new LocalAccountingClient(Store(), company, actor);
        // The line posts to account 200. The trial balance below expects -200 there, a credit
        // equal to the line's 2 × 100.
        var draft = await client.CreateDraftAsync(new CreateDraftAccountingDocumentCommand(
            company.Id.Value, actor.Value, "SalesInvoice", null, "INV-REF", "AUD", [new("Consulting", "200", 2m, 100m, 20m)]));
        await client.PostDraftAsync(new PostDraftAccountingDocumentCommand(company.Id.Value, draft.DraftId, actor.Value, draft.Revision));

        var reopened = new LocalAccountingClient(Store(), company, actor);
        var trialBalance = await reopened.BuildTrialBalanceAsync();
        // A variance of 0 means debits and credits still balance after reloading.
        Assert.Equal(0m, trialBalance.Variance);
        Assert.Contains(trialBalance.Rows, row => row.AccountCode == "200" && row.NetAmount == -200m);
        Assert.Equal("Posted", (await reopened.GetDraftAsync(draft.DraftId)).Status);
    }

    [Fact]
    public async Task LocalContactsAreQueuedAndAnInvoiceWaitsUntilItsCustomerIsConfirmed()
    {
        var path = PathOf("publish.jalsavo");
        var company = new Organisation(OrganisationId.New(), "Publish Co");
        var actor = UserId.New();
        // The contact, invoice and publishing services all work on the same file path.
        var store = new SqliteJalsavoStore(path, company, new OrganisationMembership(company.Id, actor, JalsavoUserRole.Owner));
        var contact = await new ContactApplicationService(store).CreateContactAsync(new(company.Id.Value, actor.Value, "Ann Lee", "ann@example.test"));
        var client = new LocalAccountingClient(store, company, actor);
        var draft = await client.CreateDraftAsync(new CreateDraftAccountingDocumentCommand(
            company.Id.Value, actor.Value, "SalesInvoice", contact.ContactId, "INV-REF", "AUD", [new("Consulting", "200", 1m, 100m, 10m)],
            new DateOnly(2026, 7, 1), new DateOnly(2026, 7, 31)));
        await client.PostDraftAsync(new PostDraftAccountingDocumentCommand(company.Id.Value, draft.DraftId, actor.Value, draft.Revision));
        using var db = new LocalCompanyFileDatabase(path);
        // The database object is passed for both constructor parameters.
        var candidates = new ProviderPublishingCandidateService(db, db);
        var binding = Guid.NewGuid();

        // Only the newly created local contact qualifies, so exactly one operation is queued.
        var queued = Assert.Single(candidates.QueueEligibleContacts(company.Id.Value, binding));
        // The posted invoice is not queued because its customer has not yet been published and
        // confirmed. Instead, a sync task is recorded explaining what must happen first.
        Assert.Empty(candidates.QueueEligibleSalesInvoices(company.Id.Value, binding, "XB", "tenant-1"));

        Assert.Equal(contact.ContactId.ToString("D"), queued.LocalEntityId, ignoreCase: true);
        Assert.Equal("Publish and confirm the local customer before publishing this invoice.", Assert.Single(db.LoadProviderSyncTasks(company.Id.Value)).Summary);
    }

    /// <summary>
    /// Derives the SQLite password from Key with PBKDF2-SHA256: 210,000 iterations, a fixed salt
    /// string and 32 bytes, encoded as Base64. The migration test expects the converted file to
    /// open with it.
    /// </summary>
    internal static string CompanyKeyPassword() => Convert.ToBase64String(System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
        Encoding.UTF8.GetBytes(Key), Encoding.UTF8.GetBytes("Jalsavo:local-company-file:v1"), 210_000,
        System.Security.Cryptography.HashAlgorithmName.SHA256, 32));
}
