/*
 * Checks the financial reports in a headless Avalonia window against sums taken straight from the
 * demo backup's journal lines. Each test builds a fresh shell over a temporary folder, opens the
 * demo company, moves to a report route and sets the date pickers. It then reads rows, KPIs or
 * cards back from the shell. Several tests first post a journal, invoice or bill through the
 * shell's own commands and expect the reports to move by exactly that document's amounts.
 * Drilldown tests follow a report row to the general ledger and on to the source document's
 * section.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Jalsavo.App.ViewModels;
using Jalsavo.App.Views;
using Jalsavo.Persistence.Sqlite;
using Jalsavo.Tests.Persistence;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Tests.Reports;

public sealed class ReportsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder for the recent list and company files, and
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-reports-").FullName;
    /// <summary>
    /// The demo backup is parsed once per instance, and Ledger and the card counts take expected
    /// values from it rather than from the app's database.
    /// </summary>
    private readonly Jalsavo.Import.GardeVo.GardeVoImportResult _demo = DemoAccountingWorkspace.LoadImportResultFromRawXml(DemoAccountingWorkspace.ReadDemoBackupRawXml(), "demo.xml", "x");

    /// <summary>
    /// The company file key must be in the environment before any company file is opened or
    /// created; the variable is process-wide, so every test in the run sees it.
    /// </summary>
    public ReportsTests() => Environment.SetEnvironmentVariable("JALSAVO_COMPANY_FILE_KEY", CompanyFileTests.Key);

    public void Dispose()
    {
        // Pooled SQLite connections can keep the company files open, so the pools are cleared
        // first or deleting the folder can fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The demo company in the shell's window, on a report run for a custom period.
    /// </summary>
    private (MainWindow Window, MainWindowViewModel Shell) OpenReport(string route, string from, string to)
    {
        // Keeps the shell's recent list and demo company file inside this test's folder.
        var shell = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        var window = new MainWindow { DataContext = shell };
        window.Show();
        shell.OpenDemoCompanyCommand.Execute(null);
        shell.SetCurrentSection(route);
        shell.SimpleReportFromDatePickerDate = DateTimeOffset.Parse(from);
        shell.SimpleReportToDatePickerDate = DateTimeOffset.Parse(to);
        // Runs queued dispatcher jobs so UI-thread work triggered by the section and date changes
        // finishes before the caller asserts.
        Dispatcher.UIThread.RunJobs();
        return (window, shell);
    }

    /// <summary>
    /// Signed sum of the demo journal lines picked, straight from the backup.
    /// </summary>
    private decimal Ledger(string from, string to, Func<Jalsavo.Import.GardeVo.GardeVoJournalLineRecord, bool> pick, bool tax = false) =>
        _demo.Journals.Where(journal => journal.JournalDate >= DateTime.Parse(from) && journal.JournalDate <= DateTime.Parse(to))
            .SelectMany(journal => journal.Lines).Where(pick).Sum(line => (tax ? line.TaxAmount : line.NetAmount) ?? 0m);

    /// <summary>
    /// Throws unless exactly one row has the title, so a missing or duplicated total fails the test
    /// instead of picking a row.
    /// </summary>
    private static decimal Amount(MainWindowViewModel shell, string title) => shell.SimpleReportRows.Single(row => row.Title == title).NetAmount;

    [AvaloniaFact]
    public void ProfitAndLossForAPickedPeriodAgreesWithTheLedgerAndItsCashBasisCountsWhatWasPaid()
    {
        var (window, shell) = OpenReport("Reports:Profit & Loss", "2026-04-01", "2026-04-30");

        // The period reads Custom because OpenReport set the pickers directly rather than choosing
        // a preset.
        Assert.Equal("Custom", shell.SimpleReportPeriod);
        Assert.True(window.GetVisualDescendants().OfType<FinancialReportsWorkspaceView>().Single().IsEffectivelyVisible);
        // The revenue sum is negated to match Total Income. DIRECTCOSTS and EXPENSE lines are
        // taken as they stand, so Net Profit is income minus costs.
        var income = -Ledger("2026-04-01", "2026-04-30", line => line.AccountType == "REVENUE");
        var costs = Ledger("2026-04-01", "2026-04-30", line => line.AccountType is "DIRECTCOSTS" or "EXPENSE");
        Assert.Equal(income, Amount(shell, "Total Income"));
        Assert.Equal(income - costs, Amount(shell, "Net Profit"));

        // INV-0002 (2,400 net) is paid 1,000 of 2,640; INV-0001 and the cash sale are paid in full.
        shell.SimpleReportAccountingBasis = "Cash";
        // Cash basis counts only what was paid: 1,200 and 200 in full, plus INV-0002's net scaled
        // by its paid share. That share is 2,400 × 1,000 / 2,640 = 909.0909…, rounded to 909.09,
        // which gives 2,309.09 in all.
        Assert.Equal(1200m + 200m + Math.Round(2400m * 1000m / 2640m, 2), Amount(shell, "Total Income"));
    }

    [AvaloniaFact]
    public void TheTrialBalanceBalancesAndEachAccountMatchesItsGeneralLedgerBalance()
    {
        var (_, shell) = OpenReport("Reports:Trial Balance", "2026-05-01", "2026-05-31");
        // On the Total row the GrossAmount and CreditAmount columns must match and the net must be
        // zero.
        var total = shell.SimpleReportRows.Single(row => row.Title == "Total");
        Assert.Equal(total.GrossAmount, total.CreditAmount);
        Assert.Equal(0m, total.NetAmount);
        // Account rows are those with a code in Reference, which leaves out the Total row;
        // ToDictionary throws if an account code appears twice.
        var balances = shell.SimpleReportRows.Where(row => row.Reference != "").ToDictionary(row => row.Reference, row => row.NetAmount);
        // The trial balance is cumulative: account 090's figure for the month equals all its lines
        // from the start of the year to the month's end.
        Assert.Equal(Ledger("2026-01-01", "2026-05-31", line => line.AccountCode == "090"), balances["090"]);

        shell.SetCurrentSection("Reports:General Ledger");
        Assert.Equal(shell.SimpleReportKpis[0].Value, shell.SimpleReportKpis[1].Value);
        // GroupBy keeps row order, so each group's last NetAmount is that account's closing
        // running balance.
        var closing = shell.SimpleReportRows.GroupBy(row => row.Reference).ToDictionary(group => group.Key, group => group.Last().NetAmount);
        // Accounts with no trial-balance row default to zero, so any such account in the general
        // ledger must close at zero.
        Assert.All(closing, account => Assert.Equal(balances.GetValueOrDefault(account.Key), account.Value));
    }

    [AvaloniaFact]
    public async Task AJournalPostedInTheCompanyFileCountsInTheTrialBalance()
    {
        // The test never sets the journal's date, so the period is stretched to today to take it
        // in.
        var (_, shell) = OpenReport("Ledger:Manual Journals", "2026-04-01", DateTime.Today.ToString("yyyy-MM-dd"));
        shell.NewJournalDraftCommand.Execute(null);
        // The tuple assignments put a 25 debit on 404 and a matching 25 credit on 090, so the
        // journal balances.
        var lines = shell.LedgerWorkspace.JournalDraftLines;
        (lines[0].SelectedAccount, lines[0].Description, lines[0].DebitText) = (lines[0].AccountOptions.First(option => option.Code == "404"), "Fees", "25");
        (lines[1].SelectedAccount, lines[1].Description, lines[1].CreditText) = (lines[1].AccountOptions.First(option => option.Code == "090"), "Fees", "25");
        // The command is cast to IAsyncRelayCommand so the test can await the post before reading
        // reports.
        await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)shell.LedgerWorkspace.PostJournalDraftFromModalCommand).ExecuteAsync(null);

        shell.SetCurrentSection("Reports:Trial Balance");
        // Account 404 should show its whole-year demo total plus the 25 debit; Total staying at
        // zero shows the 090 credit was posted too.
        Assert.Equal(Ledger("2026-01-01", "2026-12-31", line => line.AccountCode == "404") + 25m, shell.SimpleReportRows.Single(row => row.Reference == "404").NetAmount);
        Assert.Equal(0m, Amount(shell, "Total"));
    }

    [AvaloniaFact]
    public async Task AnInvoicePostedInTheCompanyFileCountsOnItsOwnDateWithItsTax()
    {
        var (_, shell) = OpenReport("Sales", "2026-05-01", "2026-05-31");
        shell.RunPrimaryActionCommand.Execute(null);
        (shell.SelectedInvoiceCustomer, shell.InvoiceDate) = (shell.InvoiceDraftCatalog.Customers[0], "2026-05-25");
        // The two lines are 3 × 125 = 375 and 2 × 40 = 80, which is 455 net.
        foreach (var (description, quantity, unit) in new[] { ("Widgets", "3", "125"), ("Fittings", "2", "40") })
        {
            (shell.DraftDescription, shell.DraftQuantity, shell.DraftUnitAmount) = (description, quantity, unit);
            shell.AddInvoiceDraftLineCommand.Execute(null);
        }

        await shell.PostInvoiceDraftCommand.ExecuteAsync(null);

        shell.SetCurrentSection("Reports:Profit & Loss");
        Assert.Equal(-Ledger("2026-05-01", "2026-05-31", line => line.AccountType == "REVENUE") + 455m, Amount(shell, "Total Income"));
        shell.SetCurrentSection("Reports:Tax Reports");
        // Tax on sales and the tax account 820 each rise by 45.50, one tenth of the 455 net, on
        // top of the demo's own figures.
        Assert.Equal(-Ledger("2026-05-01", "2026-05-31", line => line.AccountType == "REVENUE", tax: true) + 45.50m, Amount(shell, "Tax on sales"));
        Assert.Equal(-Ledger("2026-05-01", "2026-05-31", line => line.AccountCode == "820") + 45.50m, Amount(shell, "Net tax payable"));
    }

    [AvaloniaFact]
    public async Task ABillPostedInTheCompanyFileIsNamedByItsAccountAndCountedOnTheReportCards()
    {
        var (_, shell) = OpenReport("Purchases:Bills", "2026-05-01", "2026-05-31");
        shell.RunPrimaryActionCommand.Execute(null);
        (shell.SelectedInvoiceCustomer, shell.InvoiceDate) = (shell.InvoiceDraftCatalog.Customers[^1], "2026-05-20");
        shell.SelectedInvoiceAccount = shell.InvoiceDraftCatalog.Accounts.Single(account => account.Code == "400");
        (shell.DraftDescription, shell.DraftQuantity, shell.DraftUnitAmount) = ("Flyers", "1", "120");
        shell.AddInvoiceDraftLineCommand.Execute(null);
        await shell.PostInvoiceDraftCommand.ExecuteAsync(null);

        shell.SetCurrentSection("Reports:Profit & Loss");
        // The row's title comes from the account's name, not from the bill line's description.
        Assert.Equal("Advertising", shell.SimpleReportRows.Single(row => row.Reference == "400").Title);
        string Card(string reference) => shell.GetSectionRows("Reports").Single(row => row.Reference == reference).Amount;
        // One posted bill adds one journal and one ACCPAY document, so both cards read the demo
        // counts plus one.
        Assert.Equal(($"{_demo.Journals.Count + 1} journal(s)", $"{_demo.Invoices.Count(invoice => invoice.Type == "ACCPAY") + 1} bills"), (Card("RPT-PL"), Card("RPT-AP")));
    }

    [AvaloniaFact]
    public void AnAccountDrillsDownToItsLedgerLinesAndALineToItsSourceDocument()
    {
        var (_, shell) = OpenReport("Reports:Profit & Loss", "2026-04-01", "2026-05-31");
        // The primary drilldown on an account row moves to the general ledger filtered to that
        // account, with the period kept.
        shell.OpenSimpleReportPrimaryDrilldownCommand.Execute(shell.SimpleReportRows.Single(row => row.Reference == "200"));

        Assert.Equal("Reports:General Ledger", shell.CurrentSectionKey);
        Assert.All(shell.SimpleReportRows, row => Assert.Equal("200", row.Reference));
        // The last ledger row carries the running balance, which equals the period's sum of 200
        // lines.
        Assert.Equal(Ledger("2026-04-01", "2026-05-31", line => line.AccountCode == "200"), shell.SimpleReportRows.Last().NetAmount);

        // A line whose third cell is ACCREC drills to Sales and searches for its document number;
        // the first such line belongs to INV-0001.
        shell.OpenSimpleReportPrimaryDrilldownCommand.Execute(shell.SimpleReportRows.First(row => row.Cell3 == "ACCREC"));
        Assert.Equal("Sales", shell.CurrentSectionKey);
        Assert.Equal("INV-0001", shell.SearchText);
    }

    [AvaloniaFact]
    public void TheGstReportsTaxOwedIsWhatTheTaxAccountHolds()
    {
        var (_, shell) = OpenReport("Reports:Tax Reports", "2026-04-01", "2026-05-31");

        Assert.Equal(-Ledger("2026-04-01", "2026-05-31", line => line.AccountCode == "820"), Amount(shell, "Net tax payable"));
        Assert.Equal(-Ledger("2026-04-01", "2026-05-31", line => line.AccountType == "REVENUE", tax: true), Amount(shell, "Tax on sales"));

        // In input-tax mode the rows' tax must equal the tax on every non-revenue line, with no
        // sign flip.
        shell.SimpleReportTaxMode = SimpleReportTaxModes.PurchasesInputTax;
        Assert.Equal(Ledger("2026-04-01", "2026-05-31", line => line.AccountType != "REVENUE", tax: true), shell.SimpleReportRows.Sum(row => row.TaxAmount));
    }

    [AvaloniaFact]
    public void SalesByCustomerRanksTheInvoicedSalesOfThePeriod()
    {
        var (_, shell) = OpenReport("Reports:Sales by Customer", "2026-04-01", "2026-05-31");

        // Invoiced sales are the 610 lines of every ACCREC journal in the backup, summed without a
        // date filter.
        var invoiced = _demo.Journals.Where(journal => journal.SourceType == "ACCREC").SelectMany(journal => journal.Lines).Where(line => line.AccountCode == "610").Sum(line => line.NetAmount);
        Assert.Equal(invoiced, shell.SimpleReportRows.Sum(row => row.GrossAmount));
        var credited = _demo.Journals.Where(journal => journal.SourceType == "ACCRECCREDIT").SelectMany(journal => journal.Lines).Where(line => line.AccountCode == "610").Sum(line => line.NetAmount);
        // The net column also takes in ACCRECCREDIT lines on 610, so credit notes lower each
        // customer's net.
        Assert.Equal(invoiced + credited, shell.SimpleReportRows.Sum(row => row.NetAmount));
        // The sum is rounded so that per-row rounding of shares still totals 100.
        Assert.Equal(100m, Math.Round(shell.SimpleReportRows.Sum(row => row.PercentOfTotal)));
        // No adjacent pair may rise, so rows run from the largest net amount down, with ties
        // allowed.
        Assert.True(shell.SimpleReportRows.Zip(shell.SimpleReportRows.Skip(1)).All(pair => pair.First.NetAmount >= pair.Second.NetAmount));

        var top = shell.SimpleReportRows[0].Title;
        shell.OpenSimpleReportSecondaryDrilldownCommand.Execute(shell.SimpleReportRows[0]);
        Assert.Equal(("Sales", top), (shell.CurrentSectionKey, shell.SearchText));
    }

    [AvaloniaFact]
    public void APresetSetsThePickersAndEditingADateMakesThePeriodCustom()
    {
        var (_, shell) = OpenReport("Reports:Balance Sheet", "2026-05-01", "2026-05-31");
        var today = DateTime.Today;

        // A preset moves both pickers and keeps its own name; for example, in March "Last month"
        // runs from the first to the last day of February.
        shell.SimpleReportPeriod = "Last month";
        var first = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
        Assert.Equal((first, first.AddMonths(1).AddDays(-1)), (shell.SimpleReportFromDatePickerDate!.Value.Date, shell.SimpleReportToDatePickerDate!.Value.Date));
        Assert.Equal("Last month", shell.SimpleReportPeriod);

        shell.SimpleReportPeriod = "This financial year";
        // For the demo company the financial year starts in month 7. From that month on it starts
        // this calendar year, otherwise the previous one.
        Assert.Equal(new DateTime(today.Month >= 7 ? today.Year : today.Year - 1, 7, 1), shell.SimpleReportRangeStart);

        // Editing a picker by hand drops the preset and marks the period Custom.
        shell.SimpleReportToDatePickerDate = new DateTimeOffset(new DateTime(2026, 5, 31));
        Assert.Equal("Custom", shell.SimpleReportPeriod);
        Assert.Equal(Amount(shell, "Net Assets"), Amount(shell, "Total Equity"));
    }

    [AvaloniaFact]
    public async Task ThisFinancialYearRunsFromTheMonthTheCompanyFileHolds()
    {
        // No window is shown; the save dialog is replaced by a handler that returns a fixed path
        // for the new company.
        var shell = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        shell.SaveCompanyFilePickerHandlerAsync = _ => Task.FromResult<string?>(Path.Combine(_folder, "kauri.jalsavo"));
        (shell.NewCompanyOrganisationName, shell.NewCompanyFinancialYearStart) = ("Kauri Studio Ltd", "4");
        await shell.CreateEmptyCompanyCommand.ExecuteAsync(null);

        shell.SetCurrentSection(ReportRouteRegistry.ProfitAndLossRoute);
        shell.SimpleReportPeriod = "This financial year";
        // The year starts in month 4 of this year once that month is reached, else of the previous
        // year, and ends the day before the next start.
        var start = new DateTime(DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1);
        Assert.StartsWith($"{start:dd MMM yyyy} to {start.AddYears(1).AddDays(-1):dd MMM yyyy}", shell.SimpleReportSubtitle);
    }

    [Fact]
    public void ASavedReportForTheYearEndedTheLastDayOfFebruaryStartsOnTheFirstOfMarch()
    {
        // A plain Fact is enough because only the reader is called, with no UI.
        var report = Jalsavo.Application.Reporting.StoredSourceReportReader.Read("pnl",
            "<Report><ReportName>Profit and Loss</ReportName><ReportTitles><ReportTitle>For the year ended 28 February 2025</ReportTitle></ReportTitles>"
            + "<Rows><Row><RowType>Row</RowType><Cells><Cell><Value>Sales</Value></Cell></Cells></Row></Rows></Report>", DateTime.UtcNow);

        // The expected start is the day after the end date, moved back one year, so it lands on
        // the first of the month even when the earlier year is a leap year.
        Assert.Equal((new DateTime(2024, 3, 1), new DateTime(2025, 2, 28)), (report.From, report.To));
    }

    [AvaloniaFact]
    public async Task ASavedSourceReportInAnImportedBackupIsComparedOpenedInTheArchiveAndReviewed()
    {
        var (window, shell) = OpenReport("Reports:Profit & Loss", "2026-04-01", "2026-04-30");
        // Maps account codes to their imported ids, which the stored cells carry as the account
        // attribute; the lookup below throws for a code without one.
        var ids = _demo.Accounts.Where(account => account.XeroId is not null).ToDictionary(account => account.Code!, account => account.XeroId);
        // The stored report copies the local rows except account 200, which is lowered by 10, so
        // exactly one difference is expected.
        var rows = string.Concat(shell.SimpleReportRows.Where(row => row.Reference != "").Select(row =>
            $"<Row><RowType>Row</RowType><Cells><Cell><Value>{row.Title}</Value><Attributes><Attribute><Id>account</Id><Value>{ids[row.Reference]}</Value></Attribute></Attributes></Cell><Cell><Value>{row.NetAmount - (row.Reference == "200" ? 10m : 0m):0.00}</Value></Cell></Cells></Row>"));
        var backup = Path.Combine(_folder, "backup.xml");
        // The stored report is spliced in just before the backup's closing root element, titled
        // for the same month as the local report.
        File.WriteAllText(backup, DemoAccountingWorkspace.ReadDemoBackupRawXml().Replace("</GardeVoBackup>",
            $"<StoredReports><Report><AccountingBasis>Accrual</AccountingBasis><ReportScope>AllAccounts</ReportScope><CurrencyCode>AUD</CurrencyCode><ReportName>Profit and Loss</ReportName><ReportTitles><ReportTitle>For the month ended 30 April 2026</ReportTitle></ReportTitles><Rows>{rows}</Rows></Report></StoredReports></GardeVoBackup>"));
        // Both picker handlers return fixed paths, so the import needs no dialogs and writes a new
        // company file in the temp folder.
        shell.OpenGardeVoImportSourcePickerHandlerAsync = _ => Task.FromResult<string?>(backup);
        shell.SaveCompanyFilePickerHandlerAsync = _ => Task.FromResult<string?>(Path.Combine(_folder, "imported.jalsavo"));
        await shell.ImportSnapshotCommand.ExecuteAsync(null);
        shell.SetCurrentSection("Reports:Profit & Loss");

        var comparison = new FinancialReportsWorkspaceViewModel(shell, new LocalCompanyFileDatabase(shell.CompanyFileLocation));
        Assert.Equal("1 difference", comparison.ComparisonStatus);
        // Difference is local minus stored, so the 10 taken off the stored 200 row shows as +10.
        Assert.Equal(10m, comparison.ComparisonRows.Single(row => row.Code == "200").Difference);
        comparison.ToggleOriginalCommand.Execute(null);
        Assert.True(comparison.ShowOriginal);

        // Reviewing a compared row opens the general ledger with the account filter set to that
        // row's code.
        comparison.ReviewTransactionsCommand.Execute(comparison.ComparisonRows.Single(row => row.Code == "200"));
        Assert.Equal(("Reports:General Ledger", "200"), (shell.CurrentSectionKey, shell.SimpleReportAccountFilter));

        comparison.OpenArchiveCommand.Execute(null);
        // Lets the archive view lay out before the visual tree is searched.
        Dispatcher.UIThread.RunJobs();
        var archive = window.GetVisualDescendants().OfType<SourceReportsWorkspaceView>().Single();
        Assert.True(archive.IsVisible);
        Assert.Equal("Profit and Loss", Assert.IsType<SourceReportsWorkspaceViewModel>(archive.FindControl<Grid>("ContentRoot")!.DataContext).SelectedReport!.Name);
        Assert.Equal("1-1 of 1", shell.WorkItemPageSummary);
        // A fresh view with no data context must still contain the Local ledger label in its
        // logical tree.
        Assert.Contains(new FinancialReportsWorkspaceView().GetLogicalDescendants().OfType<TextBlock>(), text => text.Text == "Local ledger");
    }
}
