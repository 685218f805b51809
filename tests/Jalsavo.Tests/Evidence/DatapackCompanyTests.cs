/*
 * Imports the demo backup into a company twice through the shell's import commands: once as a
 * datapack and once as raw backup XML. The file pickers are replaced with handlers that return
 * fixed paths. The tests compare the rows of the two companies section by section. They also check
 * the payroll register, the masking and reveal of an employee's account number, and that a changed
 * backup imported into the open company file shows after it is reopened.
 */
using Avalonia.Headless.XUnit;
using Jalsavo.App.ViewModels;
using Jalsavo.Persistence.Sqlite;
using Jalsavo.Tests.Persistence;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Tests.Evidence;

public sealed class DatapackCompanyTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-evidence-").FullName;

    public DatapackCompanyTests() => Environment.SetEnvironmentVariable("JALSAVO_COMPANY_FILE_KEY", CompanyFileTests.Key);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// `source` is only a path; `backup.xml` is written before the import command runs, so the XML
    /// import finds it. Each call saves to a new GUID-named company file, so two companies can live
    /// in one folder.
    /// </summary>
    private async Task<MainWindowViewModel> CompanyFromAsync(bool datapack)
    {
        var shell = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        var rawXml = DemoAccountingWorkspace.ReadDemoBackupRawXml();
        var source = datapack ? Import.JalsavoDatapackReaderTests.WriteDatapack(_folder, rawXml) : Path.Combine(_folder, "backup.xml");
        File.WriteAllText(Path.Combine(_folder, "backup.xml"), rawXml);
        shell.SaveCompanyFilePickerHandlerAsync = _ => Task.FromResult<string?>(Path.Combine(_folder, Guid.NewGuid() + ".jalsavo"));
        shell.OpenGardeVoImportSourcePickerHandlerAsync = _ => Task.FromResult<string?>(source);
        await (datapack ? shell.ImportDatapackCommand : shell.ImportSnapshotCommand).ExecuteAsync(null);
        // `StartScreenStatus` is passed as the failure message, so a failed import shows its
        // status text.
        Assert.True(shell.IsCompanyOpen, shell.StartScreenStatus);
        return shell;
    }

    [AvaloniaFact]
    public async Task ADatapackCompanyShowsTheDatapacksRecordsInEachWorkspace()
    {
        var pack = await CompanyFromAsync(datapack: true);
        var xml = await CompanyFromAsync(datapack: false);

        // For each section, the datapack company must have rows, and their reference, name and
        // amount must match the XML company's rows in the same order.
        foreach (var key in new[] { "Contacts", "Items", "Sales", "Purchases", "Ledger", "Banking", "Banking:Bank Accounts" })
        {
            var rows = pack.GetSectionRows(key).Select(row => (row.Reference, row.Name, row.Amount)).ToList();
            Assert.NotEmpty(rows);
            Assert.Equal(xml.GetSectionRows(key).Select(row => (row.Reference, row.Name, row.Amount)), rows);
        }

        pack.SetCurrentSection("Banking");
        // After switching to Banking, the datapack company's banking queue is expected to hold 8
        // rows.
        Assert.Equal(8, pack.BankingWorkspace.BankingQueueRows.Count);
        pack.SetCurrentSection("Reports:Trial Balance");
        xml.SetCurrentSection("Reports:Trial Balance");
        Assert.Equal(xml.SimpleReportRows.Select(row => (row.Reference, row.NetAmount)), pack.SimpleReportRows.Select(row => (row.Reference, row.NetAmount)));
    }

    [AvaloniaFact]
    public async Task ThePayrollRegisterListsTheDatapacksPayrollSnapshots()
    {
        var pack = await CompanyFromAsync(datapack: true);

        pack.SetCurrentSection("Payroll:Employees");
        Assert.Equal(["Morgan Hale", "Priya Nandakumar"], pack.Payroll.RegisterPageRows.Select(row => row.Name));
        pack.OpenPayrollReferenceCommand.Execute(pack.Payroll.RegisterPageRows[0]);
        Assert.Equal("morgan.hale@demo.example", pack.Payroll.PayrollEmployeeEmail);
        // The summary row uses its `Amount` column for a count of source rows as text.
        Assert.Equal("19 source row(s)", pack.GetSectionRows("Payroll:Payroll Reports").Single(row => row.Reference == "PAYR-SUMMARY").Amount);
    }

    [AvaloniaFact]
    public async Task ABackupCompanyRevealsAnEmployeesAccountAsItsDatapackCompanyDoes()
    {
        // Both import routes must mask the account number to its last four digits until the reveal
        // command runs.
        foreach (var datapack in new[] { true, false })
        {
            var shell = await CompanyFromAsync(datapack);
            shell.SetCurrentSection("Payroll:Employees");
            shell.OpenPayrollReferenceCommand.Execute(shell.Payroll.RegisterPageRows.Single(row => row.Name == "Priya Nandakumar"));
            // The metric is looked up again on each call, so the check after the reveal reads the
            // cards as they are at that time.
            DetailMetricViewModel Account() => shell.Payroll.PayrollEmployeeBankingTabCards.SelectMany(card => card.Metrics).Single(metric => metric.Label == "Account number");
            Assert.Equal("***3419", Account().DisplayValue);

            shell.RevealPayrollSensitiveMetricCommand.Execute(Account());

            Assert.Equal("20733419", Account().DisplayValue);
        }
    }

    [AvaloniaFact]
    public async Task AVersionLandedOnTheOpenCompanyIsWhatItsDashboardReadsAfterTheReload()
    {
        var shell = await CompanyFromAsync(datapack: false);
        // Fixing `AsAtDate` keeps the receivables projection from depending on the current date.
        shell.Dashboard.AsAtDate = new DateTime(2026, 5, 27);
        shell.SetCurrentSection("Dashboard");
        var owed = shell.Dashboard.Projection!.Receivables.OpenAmount;

        // A later INV-0004 lands as Sync now lands it, then the shell reloads the file as the Sync view does.
        var later = DemoAccountingWorkspace.ReadDemoBackupRawXml().Replace("<Total>847.00</Total><AmountDue>847.00</AmountDue>", "<Total>1105.50</Total><AmountDue>1105.50</AmountDue>");
        // Imports the changed backup as a datapack straight into the open company's file; the
        // shell only sees the change after reopening the file on the next line.
        await new JalsavoDatapackPersistenceImporter().ImportAsync(new LocalCompanyFileDatabase(shell.CompanyFileLocation), Import.JalsavoDatapackReaderTests.WriteDatapack(_folder, later));
        shell.OpenCompanyFileAtPath(shell.CompanyFileLocation, false);
        shell.SetCurrentSection("Dashboard");
        // Raising one invoice from 847.00 to 1105.50 adds 1105.50 − 847.00 = 258.50 to the open
        // receivables.
        Assert.Equal(owed + 258.50m, shell.Dashboard.Projection!.Receivables.OpenAmount);
    }

    [AvaloniaFact]
    public async Task AnInvoiceOfADatapackCompanyListsItsLinesAndDetailsAndThenTheVersionLandedOnIt()
    {
        var shell = await CompanyFromAsync(datapack: true);
        // The selection is set to null before INV-0002, so the invoice is assigned afresh on every
        // call, including after the reload.
        DocumentWorkspaceViewModel Open()
        {
            shell.SetCurrentSection("Sales");
            shell.SelectedWorkItemRow = null;
            shell.SelectedWorkItemRow = shell.GetSectionRows("Sales").Single(row => row.Reference == "INV-0002");
            return shell.DocumentWorkspace;
        }

        // The expected lines and total come from the demo source documents, not from the imported
        // company.
        var invoice = DemoAccountingWorkspace.BuildSalesInvoiceSourceDocuments()["INV-0002"];
        Assert.Equal(invoice.Lines, Open().Lines);
        Assert.Contains(shell.DocumentWorkspace.DetailRows, detail => detail.Label == "Total" && detail.Value == invoice.Total);

        // After the reload, the invoice is expected to have a single line carrying the replaced
        // description.
        var later = DemoAccountingWorkspace.ReadDemoBackupRawXml().Replace("Website starter package - new clinic site", "Website starter package - clinic site and booking page");
        await new JalsavoDatapackPersistenceImporter().ImportAsync(new LocalCompanyFileDatabase(shell.CompanyFileLocation), Import.JalsavoDatapackReaderTests.WriteDatapack(_folder, later));
        shell.OpenCompanyFileAtPath(shell.CompanyFileLocation, false);
        Assert.Equal("Website starter package - clinic site and booking page", Assert.Single(Open().Lines).Description);
    }
}
