/*
 * Builds small backup XML documents as strings for the import tests. `Journal` renders one journal
 * element from its number and lines. `Backup` wraps the given journals with fixed metadata, the
 * accounts 200 and 610, one customer contact and one invoice. `WriteAsync` writes the XML to a
 * uniquely named file in the system temp folder and returns its path; the caller owns that file.
 */
namespace Jalsavo.Tests.Import;

/// <summary>Writes a small GardeVo backup XML: metadata, accounts, contacts, an invoice and journals.</summary>
internal static class GardeVoBackupTestData
{
    /// <summary>
    /// The number is used as the Id, the journal number and the month. For example, 2 gives the
    /// date 2026-02-15, so only numbers 1 to 9 give a well-formed date. Each line becomes a
    /// `JournalLine`: a positive net is a debit and a negative net a credit.
    /// </summary>
    public static string Journal(int number, params (string Code, string Name, decimal Net)[] lines) =>
        $"<Journal><Id>{number}</Id><JournalNumber>{number}</JournalNumber><JournalDate>2026-0{number}-15T00:00:00</JournalDate>"
        + $"<SourceType>ACCREC</SourceType><JournalLines>"
        + string.Concat(lines.Select(line =>
            $"<JournalLine><AccountCode>{line.Code}</AccountCode><AccountName>{line.Name}</AccountName><NetAmount>{line.Net}</NetAmount></JournalLine>"))
        + "</JournalLines></Journal>";

    public static string Backup(params string[] journals) =>
        "<GardeVoBackup>"
        + "<GardeVoMetadata><CompanyName>Test Co</CompanyName><OrgName>Test Co Ltd</OrgName><BackupType>Full</BackupType>"
        + "<BackupCompletedUtc>2026-05-27T10:00:00Z</BackupCompletedUtc></GardeVoMetadata>"
        + "<Accounts><Account><Code>200</Code><Name>Sales</Name><Type>REVENUE</Type></Account>"
        + "<Account><Code>610</Code><Name>Accounts Receivable</Name><Type>CURRENT</Type></Account></Accounts>"
        + "<Contacts><Contact><Name>Acme Pty</Name><IsCustomer>true</IsCustomer></Contact></Contacts>"
        + "<Invoices><Invoice><InvoiceNumber>INV-1</InvoiceNumber><Type>ACCREC</Type><Status>AUTHORISED</Status><Total>110</Total></Invoice></Invoices>"
        + "<Journals>" + string.Concat(journals) + "</Journals>"
        + "</GardeVoBackup>";

    public static async Task<string> WriteAsync(string xml)
    {
        // The "N" format gives a GUID without dashes, so repeated calls never write to the same
        // file.
        var path = Path.Combine(Path.GetTempPath(), $"jalsavo-backup-{Guid.NewGuid():N}.xml");
        await File.WriteAllTextAsync(path, xml);
        return path;
    }
}
