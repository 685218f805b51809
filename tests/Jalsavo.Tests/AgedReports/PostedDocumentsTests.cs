/*
 * Drives the main window view model through the demo company to post one invoice from the draft
 * editor. It then checks that the posted invoice reaches the aged receivables summary, the
 * customer statement, the report cards, the dashboard and the sales-by-customer report. Each test
 * starts from PostInvoice, which returns a shell whose company file sits in a temporary folder,
 * and compares the shell's figures with totals recomputed from the demo backup XML. The
 * constructor puts the company file key in the environment before any shell opens a company, and
 * Dispose clears SQLite pools before deleting the folder.
 */
using System.Globalization;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Jalsavo.App.ViewModels;
using Jalsavo.App.Views;
using Jalsavo.Tests.Persistence;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Tests.AgedReports;

public sealed class PostedDocumentsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, so the recent list and company file of one
    /// test never meet those of another.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-posted-").FullName;

    public PostedDocumentsTests() => Environment.SetEnvironmentVariable("JALSAVO_COMPANY_FILE_KEY", CompanyFileTests.Key);

    public void Dispose()
    {
        // Pooled SQLite connections can keep the company file open, which would make the recursive
        // delete below fail.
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
        // A real MainWindow is shown with the shell as its DataContext, so the draft editor runs
        // with its view bound to the shell.
        new MainWindow { DataContext = shell }.Show();
        shell.OpenDemoCompanyCommand.Execute(null);
        shell.SetCurrentSection("Sales:Invoices");
        // In the Sales:Invoices section the primary action starts the invoice draft that the
        // assignments below fill in.
        shell.RunPrimaryActionCommand.Execute(null);
        shell.SelectedInvoiceCustomer = shell.InvoiceDraftCatalog.Customers[0];
        shell.DraftReference = "Site visit";
        (shell.DraftDescription, shell.DraftQuantity, shell.DraftUnitAmount) = ("Site survey", "1", "345");
        // Adds one line of quantity 1 at 345; the posted total of 379.50 checked below is this 345
        // plus 34.50 of tax.
        shell.AddInvoiceDraftLineCommand.Execute(null);
        await shell.PostInvoiceDraftCommand.ExecuteAsync(null);
        // Guards the fixture: the trial balance must hold exactly one "610 (posted)" row carrying
        // 379.50, or every test using this shell fails here rather than later.
        Assert.Equal("379.50", Assert.Single(shell.GetSectionRows("Ledger:Trial Balance"), row => row.Reference == "610 (posted)").AmountPaid);
        return shell;
    }

    [AvaloniaFact]
    public async Task J18_APostedInvoiceIsAgedWithTheImportedOnesListedOnItsCustomersStatementAndCountedOnTheReportCards()
    {
        var shell = await PostInvoice();
        // Midnight today in local time, used as the as-at date for both the aged report and the
        // statement, so the invoice posted today is included.
        var today = new DateTimeOffset(DateTime.Today);
        var journals = DemoAccountingWorkspace.LoadImportResultFromRawXml(DemoAccountingWorkspace.ReadDemoBackupRawXml(), "demo.xml", "x").Journals;
        // Expected imported receivables: the net 610 movement of every demo journal line dated
        // today or earlier, with a missing net amount counted as zero.
        var imported = journals.Where(journal => journal.JournalDate <= DateTime.Today).SelectMany(journal => journal.Lines).Where(line => line.AccountCode == "610").Sum(line => line.NetAmount ?? 0m);

        // The invoice posts its sale to 200, its tax to 820 and its total to 610.
        string Card(string reference) => shell.GetSectionRows("Reports").Single(row => row.Reference == reference).Amount;
        var lines = journals.SelectMany(journal => journal.Lines).ToArray();
        // Worked counts: the all-transactions card counts every imported journal line plus the
        // invoice's three, and the 610 ledger card counts the imported 610 lines plus the one new
        // 610 row.
        Assert.Equal(($"{lines.Length + 3} journal lines", $"{lines.Count(line => line.AccountCode == "610") + 1} rows"), (Card("RPT-AT"), Card("RPT-GL")));
        Assert.Equal("General ledger - 610 Accounts Receivable", shell.GetSectionRows("Reports").Single(row => row.Reference == "RPT-GL").Name);

        shell.SetCurrentSection("Reports:Aged Receivables Summary");
        shell.AgedReceivablesAsAtDatePickerDate = today;
        shell.RunSalesPurchaseReportCommand.Execute(null);
        // The expected text uses en-AU currency formatting, so a total of 379.50 alone would read
        // as $379.50.
        Assert.Equal("Total outstanding " + (imported + 379.50m).ToString("C", CultureInfo.GetCultureInfo("en-AU")), shell.ReportTotalText);

        shell.SetCurrentSection("Reports:Customer Statement");
        var statements = shell.EntityStatements;
        // The statement is run for the same customer the draft used, found by name among the
        // statement's entity options.
        statements.SelectedEntityId = statements.EntityOptions.Single(option => option.Name == shell.InvoiceDraftCatalog.Customers[0].Name).EntityId;
        shell.CustomerStatementAsAtDatePickerDate = today;
        shell.RunEntityStatementCommand.Execute(null);
        // Original and open amounts both at 379.50 show the invoice is listed with nothing yet
        // paid against it.
        Assert.Contains(statements.SingleStatement!.Transactions, row => row is { Type: "Invoice", OriginalAmountValue: 379.50m, OpenBalanceValue: 379.50m });
    }

    [AvaloniaFact]
    public async Task J8_ThePostedInvoiceCountsInTheDashboardAndInSalesByCustomer()
    {
        var shell = await PostInvoice();
        // Expected receivables: the amount due on each imported ACCREC invoice that still owes
        // something and is not voided, with no date filter applied.
        var owed = DemoAccountingWorkspace.LoadImportResultFromRawXml(DemoAccountingWorkspace.ReadDemoBackupRawXml(), "demo.xml", "x").Invoices
            .Where(invoice => invoice is { Type: "ACCREC", AmountDue: > 0m } && invoice.Status != "VOIDED").Sum(invoice => invoice.AmountDue!.Value);

        shell.Dashboard.AsAtDate = DateTime.Today;
        shell.SetCurrentSection("Dashboard");
        Assert.Equal(owed + 379.50m, shell.Dashboard.Projection!.Receivables.OpenAmount);
        // With no sync connection set up, the Sync health card reports Not connected.
        Assert.Equal("Not connected", shell.Dashboard.SystemHealthStatusCards.Single(card => card.Title == "Sync").Status);

        shell.SetCurrentSection(ReportRouteRegistry.SalesByCustomerRoute);
        // Setting both bounds to today limits the report to rows dated today, so the customer's
        // row counts only the posted invoice.
        shell.SimpleReportFromDatePickerDate = shell.SimpleReportToDatePickerDate = new DateTimeOffset(DateTime.Today);
        // Runs queued UI-thread jobs so any report refresh scheduled by the date changes finishes
        // before the rows are read.
        Dispatcher.UIThread.RunJobs();
        var row = Assert.Single(shell.SimpleReportRows, row => row.Title == shell.InvoiceDraftCatalog.Customers[0].Name);
        Assert.Equal((379.50m, 1), (row.NetAmount, row.Count));
    }

    [AvaloniaFact]
    public async Task J8_TheDashboardCountsOnlyWhatIsDatedUpToItsAsAtDateAndOwesWhatTheAgeingReportsDo()
    {
        var shell = await PostInvoice();
        var asAt = new DateTime(2026, 5, 10);
        var data = DemoAccountingWorkspace.LoadImportResultFromRawXml(DemoAccountingWorkspace.ReadDemoBackupRawXml(), "demo.xml", "x");

        // Everything the dashboard counts must be dated on or before this fixed as-at date.
        shell.Dashboard.AsAtDate = asAt;
        shell.SetCurrentSection("Dashboard");
        var p = shell.Dashboard.Projection!;
        var bank = data.BankTransactions.Where(transaction => transaction.Date <= asAt).ToArray();
        // The dashboard's journal count, bank transaction count and unreconciled count must each
        // match the imported data filtered to the as-at date.
        Assert.Equal((data.Journals.Count(journal => journal.JournalDate <= asAt), bank.Length, bank.Count(transaction => !transaction.IsReconciled)),
            (p.SystemHealth.JournalCount, p.Cash.BankTransactionCount, p.Attention.UnreconciledBankTransactionCount));

        shell.SetCurrentSection(ReportRouteRegistry.AgedReceivablesSummaryRoute);
        shell.AgedReceivablesAsAtDatePickerDate = new DateTimeOffset(asAt);
        shell.RunSalesPurchaseReportCommand.Execute(null);
        // The aged receivables summary for the same date must total what the dashboard shows as
        // open receivables.
        Assert.Equal("Total outstanding " + p.Receivables.OpenAmount.ToString("C", CultureInfo.GetCultureInfo("en-AU")), shell.ReportTotalText);
        // SS-4471 616.00 and QT-88213 198.00, whose payment is dated 15 May.
        Assert.Equal(814.00m, p.Payables.OpenAmount);
    }
}
