/*
 * Writes small backups with `GardeVoBackupTestData`, imports them with `GardeVoBackupImporter`,
 * and checks what is read from each section. The tests also check the source keys given to records
 * and feed the imported journals to `LedgerReportBuilder`. That builder produces the trial
 * balance, the general ledger for one account and the journal validation.
 */
using Jalsavo.Import.GardeVo;
using Jalsavo.Reporting;

namespace Jalsavo.Tests.Import;

public sealed class GardeVoBackupImporterTests
{
    [Fact]
    public async Task ImportReadsEachSectionOfTheBackup()
    {
        var path = await GardeVoBackupTestData.WriteAsync(GardeVoBackupTestData.Backup(
            GardeVoBackupTestData.Journal(1, ("610", "Accounts Receivable", 110m), ("200", "Sales", -110m))));

        var result = await new GardeVoBackupImporter().ImportAsync(path);

        Assert.Equal("Test Co", result.Metadata.CompanyName);
        // The account codes come back in the order 200 and then 610.
        Assert.Equal(["200", "610"], result.Accounts.Select(account => account.Code));
        Assert.Equal("Acme Pty", Assert.Single(result.Contacts).Name);
        Assert.Equal("INV-1", Assert.Single(result.Invoices).Number);
        Assert.Equal(2, Assert.Single(result.Journals).Lines.Count);
        // The checksum is SHA-256 written as hex, which is 64 characters.
        Assert.Equal(64, result.SourceChecksumSha256.Length);
    }

    [Fact]
    public async Task ARecordIsKeyedByItsOwnIdNotByTheContactItNames()
    {
        var (contact, invoice) = (Guid.NewGuid(), Guid.NewGuid());
        // The replacements give the contact and invoice their own GUIDs, and also place the
        // contact's GUID inside the invoice. The invoice's key must still come from its
        // `InvoiceId`.
        var path = await GardeVoBackupTestData.WriteAsync(GardeVoBackupTestData.Backup()
            .Replace("<Contact><Name>", $"<Contact><ContactId>{contact}</ContactId><Name>")
            .Replace("<Invoice><InvoiceNumber>", $"<Invoice><ContactId>{contact}</ContactId><InvoiceId>{invoice}</InvoiceId><InvoiceNumber>"));

        var snapshots = (await new GardeVoBackupImporter().ImportAsync(path)).SourceSnapshots;

        // A source key is "xero:" followed by the record's own GUID in the dashed "D" format.
        Assert.Equal($"xero:{contact:D}", snapshots.Single(snapshot => snapshot.RecordElementName == "Contact").SourceKey);
        Assert.Equal($"xero:{invoice:D}", snapshots.Single(snapshot => snapshot.RecordElementName == "Invoice").SourceKey);
    }

    [Fact]
    public async Task LedgerReportsAreBuiltFromTheImportedJournals()
    {
        var path = await GardeVoBackupTestData.WriteAsync(GardeVoBackupTestData.Backup(
            GardeVoBackupTestData.Journal(1, ("610", "Accounts Receivable", 110m), ("200", "Sales", -110m)),
            GardeVoBackupTestData.Journal(2, ("610", "Accounts Receivable", 50m), ("200", "Sales", -50m))));
        var journals = (await new GardeVoBackupImporter().ImportAsync(path)).Journals;
        var builder = new LedgerReportBuilder();

        var trialBalance = builder.BuildTrialBalance(journals);
        var ledger = builder.BuildGeneralLedger(journals, "200");

        Assert.True(trialBalance.IsBalanced);
        // Account 610 is debited 110 + 50 = 160, and account 200 is credited the same 160, so the
        // trial balance balances.
        Assert.Equal(160m, trialBalance.TotalDebits);
        Assert.Equal(160m, trialBalance.Rows.Single(row => row.AccountCode == "200").Credit);
        Assert.Equal(2, ledger.Rows.Count);
        // The ledger for account 200 has one row per journal, and its net is −110 + −50 = −160.
        Assert.Equal(-160m, ledger.NetAmount);
        Assert.Equal(0, builder.ValidateJournals(journals).UnbalancedJournals);
    }

    [Fact]
    public async Task AnUnbalancedJournalIsReportedWithItsVariance()
    {
        var path = await GardeVoBackupTestData.WriteAsync(GardeVoBackupTestData.Backup(
            GardeVoBackupTestData.Journal(1, ("610", "Accounts Receivable", 110m), ("200", "Sales", -110m)),
            GardeVoBackupTestData.Journal(2, ("610", "Accounts Receivable", 75m), ("200", "Sales", -70m))));
        var journals = (await new GardeVoBackupImporter().ImportAsync(path)).Journals;

        var validation = new LedgerReportBuilder().ValidateJournals(journals);

        var unbalanced = Assert.Single(validation.Unbalanced);
        Assert.Equal(2, unbalanced.JournalNumber);
        // Journal 2 debits 75 and credits 70, so it is out by 75 − 70 = 5.
        Assert.Equal(5m, unbalanced.Variance);
        Assert.False(new LedgerReportBuilder().BuildTrialBalance(journals).IsBalanced);
    }
}
