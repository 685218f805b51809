using System.Globalization;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.App.ViewModels;
using Jalsavo.App.Views;
using Jalsavo.Tests.Persistence;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Tests.AgedReports;

public sealed class PostedDocumentsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-posted-").FullName;

    public PostedDocumentsTests() => Environment.SetEnvironmentVariable("JALSAVO_COMPANY_FILE_KEY", CompanyFileTests.Key);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The demo company with a 379.50 invoice to its first contact, dated today, posted through the
    /// draft editor.
    /// </summary>
    private async Task<MainWindowViewModel> PostInvoice()
    {
        var shell = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        new MainWindow { DataContext = shell }.Show();
        shell.OpenDemoCompanyCommand.Execute(null);
        shell.SetCurrentSection("Sales:Invoices");
        shell.RunPrimaryActionCommand.Execute(null);
        shell.SelectedInvoiceCustomer = shell.InvoiceDraftCatalog.Customers[0];
        shell.DraftReference = "Site visit";
        (shell.DraftDescription, shell.DraftQuantity, shell.DraftUnitAmount) = ("Site survey", "1", "345");
        shell.AddInvoiceDraftLineCommand.Execute(null);
        await ((IAsyncRelayCommand)shell.PostInvoiceDraftCommand).ExecuteAsync(null);
        Assert.Equal("379.50", Assert.Single(shell.GetSectionRows("Ledger:Trial Balance"), row => row.Reference == "610 (posted)").AmountPaid);
        return shell;
    }

    [AvaloniaFact]
    public async Task J18_APostedInvoiceIsAgedWithTheImportedOnesAndListedOnItsCustomersStatement()
    {
        var shell = await PostInvoice();
        var today = new DateTimeOffset(DateTime.Today);
        var imported = DemoAccountingWorkspace.LoadImportResultFromRawXml(DemoAccountingWorkspace.ReadDemoBackupRawXml(), "demo.xml", "x").Journals
            .Where(journal => journal.JournalDate <= DateTime.Today).SelectMany(journal => journal.Lines).Where(line => line.AccountCode == "610").Sum(line => line.NetAmount ?? 0m);

        shell.SetCurrentSection("Reports:Aged Receivables Summary");
        shell.AgedReceivablesAsAtDatePickerDate = today;
        shell.RunSalesPurchaseReportCommand.Execute(null);
        Assert.Equal("Total outstanding " + (imported + 379.50m).ToString("C", CultureInfo.GetCultureInfo("en-AU")), shell.ReportTotalText);

        shell.SetCurrentSection("Reports:Customer Statement");
        var statements = shell.EntityStatements;
        statements.SelectedEntityId = statements.EntityOptions.Single(option => option.Name == shell.InvoiceDraftCatalog.Customers[0].Name).EntityId;
        shell.CustomerStatementAsAtDatePickerDate = today;
        shell.RunEntityStatementCommand.Execute(null);
        Assert.Contains(statements.SingleStatement!.Transactions, row => row is { Type: "Invoice", OriginalAmountValue: 379.50m, OpenBalanceValue: 379.50m });
    }

    [AvaloniaFact]
    public async Task J8_ThePostedInvoiceCountsInTheDashboardAndInSalesByCustomer()
    {
        var shell = await PostInvoice();
        var owed = DemoAccountingWorkspace.LoadImportResultFromRawXml(DemoAccountingWorkspace.ReadDemoBackupRawXml(), "demo.xml", "x").Invoices
            .Where(invoice => invoice is { Type: "ACCREC", AmountDue: > 0m } && invoice.Status != "VOIDED").Sum(invoice => invoice.AmountDue!.Value);

        shell.Dashboard.AsAtDate = DateTime.Today;
        shell.SetCurrentSection("Dashboard");
        Assert.Equal(owed + 379.50m, shell.Dashboard.Projection!.Receivables.OpenAmount);
        Assert.Equal("Not connected", shell.Dashboard.SystemHealthStatusCards.Single(card => card.Title == "Sync").Status);

        shell.SetCurrentSection(ReportRouteRegistry.SalesByCustomerRoute);
        shell.SimpleReportFromDatePickerDate = shell.SimpleReportToDatePickerDate = new DateTimeOffset(DateTime.Today);
        Dispatcher.UIThread.RunJobs();
        var row = Assert.Single(shell.SimpleReportRows, row => row.Title == shell.InvoiceDraftCatalog.Customers[0].Name);
        Assert.Equal((379.50m, 1), (row.NetAmount, row.Count));
    }

    [AvaloniaFact]
    public async Task J8_TheDashboardCountsOnlyTheDocumentsDatedUpToItsAsAtDate()
    {
        var shell = await PostInvoice();
        var asAt = new DateTime(2026, 5, 10);
        var held = DemoAccountingWorkspace.LoadImportResultFromRawXml(DemoAccountingWorkspace.ReadDemoBackupRawXml(), "demo.xml", "x").Invoices
            .Where(invoice => invoice is { AmountDue: > 0m } && invoice.Status != "VOIDED" && invoice.Date <= asAt).ToArray();

        shell.Dashboard.AsAtDate = asAt;
        shell.SetCurrentSection("Dashboard");
        var p = shell.Dashboard.Projection!;
        decimal Owed(string type) => held.Where(invoice => invoice.Type == type).Sum(invoice => invoice.AmountDue!.Value);
        Assert.Equal((Owed("ACCREC"), held.Count(invoice => invoice.Type == "ACCREC"), Owed("ACCPAY")), (p.Receivables.OpenAmount, p.Receivables.OpenCount, p.Payables.OpenAmount));
    }
}
