/*
 * Headless Avalonia tests that open the demo company in the main window and check the dashboard's
 * figures, pages, drill-downs, exports and a posted journal against values recomputed from the
 * demo backup's raw import. OpenDemo builds a fresh shell and window in a per-test temp folder,
 * opens the demo, fixes the as-at date and a three-month period, then selects the dashboard page.
 * DemoData imports the same backup again, so expected sums come from the source records rather
 * than from the dashboard's own projection. The constructor sets the company file key before any
 * file is opened, and Dispose releases pooled SQLite connections before deleting the folder.
 */
using System.Globalization;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Jalsavo.App.ViewModels;
using Jalsavo.App.Views;
using Jalsavo.Tests.Persistence;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Tests.Dashboard;

public sealed class DashboardTests : IDisposable
{
    /// <summary>
    /// Fixed as-at date that each test starts from; expected overdue counts compare due dates
    /// strictly before it, so it must equal the date handed to the dashboard.
    /// </summary>
    private static readonly DateTime AsAt = new(2026, 5, 27);
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder for the recent-files
    /// list, the demo company file and any export.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-dashboard-").FullName;

    /// <summary>
    /// Process-wide setting, using the same key as CompanyFileTests, so the demo company file can
    /// be opened.
    /// </summary>
    public DashboardTests() => Environment.SetEnvironmentVariable("JALSAVO_COMPANY_FILE_KEY", CompanyFileTests.Key);

    public void Dispose()
    {
        // Pooled connections are closed first so the company file in the folder is no longer held
        // open when the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The demo company open in the window, on the dashboard page given, for the three months to
    /// the demo backup's date.
    /// </summary>
    private (MainWindow Window, MainWindowViewModel Shell) OpenDemo(string page)
    {
        // Both paths point into the temp folder, so opening the demo writes nothing outside it.
        var shell = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        var window = new MainWindow { DataContext = shell };
        // Showing the window builds the visual tree that later GetVisualDescendants searches rely
        // on.
        window.Show();
        shell.OpenDemoCompanyCommand.Execute(null);
        shell.Dashboard.AsAtDate = AsAt;
        shell.Dashboard.SelectedPeriod = "Last 3 months";
        shell.SetCurrentSection(page);
        return (window, shell);
    }

    /// <summary>
    /// A separate import of the demo backup, used only to compute expected values independently of
    /// the dashboard code.
    /// </summary>
    private static Jalsavo.Import.GardeVo.GardeVoImportResult DemoData() =>
        DemoAccountingWorkspace.LoadImportResultFromRawXml(DemoAccountingWorkspace.ReadDemoBackupRawXml(), "demo.xml", "dashboard-test");

    /// <summary>
    /// Invariant culture keeps the expected text fixed on any machine, e.g. 1234.5 becomes
    /// "1,234.50", matching the KPI card values.
    /// </summary>
    private static string N2(decimal amount) => amount.ToString("N2", CultureInfo.InvariantCulture);

    [AvaloniaFact]
    public void J8_TheOverviewShowsTheDemoCompanysFigures()
    {
        var (window, shell) = OpenDemo("Dashboard");
        var data = DemoData();
        // Voided invoices are dropped before any expected figure is summed; ACCREC marks sales and
        // ACCPAY bills.
        var invoices = data.Invoices.Where(invoice => invoice.Status != "VOIDED").ToArray();
        var sales = invoices.Where(invoice => invoice.Type == "ACCREC").ToArray();
        // A null AmountDue makes the lifted comparison false, so such invoices are not counted as
        // open.
        var openSales = sales.Where(invoice => invoice.AmountDue > 0).ToArray();
        var bills = invoices.Where(invoice => invoice.Type == "ACCPAY").ToArray();
        // SPEND types subtract and all other types add, e.g. a 500 receipt and a 200 spend give a
        // movement of 300.
        var bank = data.BankTransactions.Sum(row => row.Type!.StartsWith("SPEND") ? -row.Total!.Value : row.Total!.Value);

        var view = window.GetVisualDescendants().OfType<DashboardWorkspaceView>().Single();
        Assert.True(view.IsVisible);
        Assert.Same(shell.Dashboard, view.DataContext);
        var dashboard = shell.Dashboard;
        Assert.True(dashboard.IsOverviewVisible);
        Assert.False(dashboard.IsSystemHealthVisible);
        var p = dashboard.Projection!;
        Assert.Equal(openSales.Sum(invoice => invoice.AmountDue!.Value), p.Receivables.OpenAmount);
        // Only invoices due strictly before AsAt are overdue; one due on AsAt itself, or with no
        // due date, is not.
        Assert.Equal(openSales.Count(invoice => invoice.DueDate < AsAt), p.Receivables.OverdueCount);
        Assert.Equal(bills.Where(bill => bill.AmountDue > 0).Sum(bill => bill.AmountDue!.Value), p.Payables.OpenAmount);
        // Profit is total sales minus total bills, paid or not, over the non-voided invoices.
        Assert.Equal(sales.Sum(invoice => invoice.Total!.Value) - bills.Sum(bill => bill.Total!.Value), p.PeriodTrading.Profit);
        Assert.Equal(bank, p.Cash.PeriodBankMovement);
        // Expected cash sums the net amounts of every BANK-type journal line in the import.
        Assert.Equal(data.Journals.SelectMany(journal => journal.Lines).Where(line => line.AccountType == "BANK").Sum(line => line.NetAmount!.Value), p.Cash.Balance);
        Assert.Equal(N2(p.Receivables.OpenAmount), dashboard.KpiCard2!.Value);
        // The attention item's value is the unreconciled count as a plain invariant integer
        // string.
        Assert.Equal(data.BankTransactions.Count(row => !row.IsReconciled).ToString(CultureInfo.InvariantCulture),
            dashboard.AttentionItems.Single(item => item.Title == "Unreconciled bank transactions").Value);
    }

    [AvaloniaFact]
    public void J8_TheCashPositionCountsOnlyTheJournalsUpToTheAsAtDate()
    {
        var (_, shell) = OpenDemo("Dashboard");
        // Moving the as-at date after opening must recompute cash; the expected sum keeps journals
        // dated on 10 May itself (<=).
        shell.Dashboard.AsAtDate = new DateTime(2026, 5, 10);

        var held = DemoData().Journals.Where(journal => journal.JournalDate <= new DateTime(2026, 5, 10)).SelectMany(journal => journal.Lines)
            .Where(line => line.AccountType == "BANK").Sum(line => line.NetAmount!.Value);
        Assert.Equal(N2(held), shell.Dashboard.KpiCard1!.Value);
    }

    [AvaloniaFact]
    public void J8_ThePagesShowTheirQueuesActivityAndHealth()
    {
        // Page keys take the form "Section:Page"; this opens the Tasks & Alerts page directly.
        var (_, shell) = OpenDemo("Dashboard:Tasks & Alerts");
        var dashboard = shell.Dashboard;
        Assert.True(dashboard.IsAttentionVisible);
        var important = dashboard.TaskQueueGroups.Single(group => group.Title == "Important");
        // The Important queue holds overdue receivables plus payables due soon, and its summary
        // card must report the same count.
        Assert.Equal(dashboard.Projection!.Receivables.OverdueCount + dashboard.Projection.Payables.DueSoonCount, important.Count);
        Assert.Equal(important.Count, dashboard.TaskQueueSummaries.Single(summary => summary.Title == "Important").Count);

        shell.SetCurrentSection("Dashboard:Recent Activity");
        dashboard.SelectActivityCategoryCommand.Execute("Banking");
        Assert.True(dashboard.IsActivityVisible);
        // With the Banking filter the list holds every imported bank transaction, not only those
        // inside the three-month period.
        Assert.Equal(DemoData().BankTransactions.Count, dashboard.ActivityRecords.Count);
        Assert.All(dashboard.ActivityRecords, record => Assert.Equal("Banking", record.Category));
        Assert.True(dashboard.ActivityTabs.Single(tab => tab.Label == "Banking").IsSelected);
        // Timeline groups must together hold exactly the filtered records.
        Assert.Equal(dashboard.ActivityRecords.Count, dashboard.ActivityTimelineGroups.Sum(group => group.Items.Count));

        shell.SetCurrentSection("Dashboard:Business Health");
        Assert.Equal(4, dashboard.BusinessHealthDimensions.Count);
        // Overall score is the mean of the four dimension scores rounded half away from zero, e.g.
        // 70, 71, 70, 71 average 70.5 and give 71.
        Assert.Equal((int)Math.Round(dashboard.BusinessHealthDimensions.Average(dimension => dimension.Score), MidpointRounding.AwayFromZero), dashboard.BusinessHealth!.Score);

        shell.SetCurrentSection("Dashboard:System Health");
        Assert.Equal("Balanced", dashboard.SystemHealthStatusCards.Single(card => card.Title == "Ledger").Status);
    }

    [AvaloniaFact]
    public void J8_EachDrillDownLandsOnTheSectionItNames()
    {
        var (window, shell) = OpenDemo("Dashboard");
        var dashboard = shell.Dashboard;
        var overdue = dashboard.AttentionItems.Single(item => item.Title == "Overdue invoices");

        // Drill-downs hand the item's target key to the shell; leaving the dashboard hides its
        // view.
        dashboard.NavigateCommand.Execute(overdue.TargetSectionKey);
        Assert.Equal("Sales", shell.CurrentSectionKey);
        Assert.False(window.GetVisualDescendants().OfType<DashboardWorkspaceView>().Single().IsVisible);

        shell.SetCurrentSection("Dashboard:Business Health");
        // Recommended actions switch to the Tasks & Alerts page rather than another section.
        dashboard.ViewRecommendedActionsCommand.Execute(null);
        Assert.Equal("Dashboard:Tasks & Alerts", shell.CurrentSectionKey);
        Assert.True(dashboard.IsAttentionVisible);
        dashboard.NavigateCommand.Execute(dashboard.TaskQueueGroups.Single(group => group.Title == "Needs Attention").Items[0].TargetSectionKey);
        Assert.Equal("Banking:Reconciliation", shell.CurrentSectionKey);
    }

    [AvaloniaFact]
    public async Task J8_TheExportsWriteTheFilesThePickerNames()
    {
        var (_, shell) = OpenDemo("Dashboard:Recent Activity");
        var dashboard = shell.Dashboard;
        var path = Path.Combine(_folder, "export.csv");
        string? suggested = null;
        // The handler replaces the save dialog: it records the suggested file name and returns the
        // fixed path.
        shell.SaveDashboardExportPickerHandlerAsync = name => { suggested = name; return Task.FromResult<string?>(path); };

        await dashboard.ExportActivityCommand.ExecuteAsync(null);
        var lines = File.ReadAllLines(path);
        Assert.Equal("activity.csv", suggested);
        Assert.StartsWith("Date,Category,Type,Title", lines[0]);
        // A header line followed by one line per activity record.
        Assert.Equal(dashboard.ActivityRecords.Count, lines.Length - 1);

        shell.SetCurrentSection("Dashboard:Business Health");
        await dashboard.ExportBusinessHealthSummaryCommand.ExecuteAsync(null);
        Assert.StartsWith("Overall,Score," + dashboard.BusinessHealth!.ScoreDisplay, File.ReadAllLines(path)[1]);

        shell.SetCurrentSection("Dashboard:System Health");
        await dashboard.ExportDiagnosticsCommand.ExecuteAsync(null);
        var diagnostics = File.ReadAllText(path);
        Assert.Contains("Company file: demo.jalsavo", diagnostics);
        // Diagnostics name the company file but must not reveal the folder it sits in.
        Assert.DoesNotContain(_folder, diagnostics);

        // A null path from the picker cancels the export, so no file is written.
        shell.SaveDashboardExportPickerHandlerAsync = _ => Task.FromResult<string?>(null);
        File.Delete(path);
        await dashboard.ExportActivityCommand.ExecuteAsync(null);
        Assert.False(File.Exists(path));
    }

    [AvaloniaFact]
    public async Task APostedJournalMovesTheCashAsAtItsDateTheJournalCountAndTheTrialBalanceList()
    {
        var (_, shell) = OpenDemo("Dashboard");
        // Baseline cash and journal count, read before anything is posted.
        var (cash, journals) = (shell.Dashboard.Projection!.Cash.Balance!.Value, shell.Dashboard.Projection.SystemHealth.JournalCount);
        // Cash as at 19 May, one day before the new journal, is captured to prove a later-dated
        // journal leaves it alone.
        shell.Dashboard.AsAtDate = new DateTime(2026, 5, 19);
        var earlierCash = shell.Dashboard.KpiCard1!.Value;
        shell.NewJournalDraftCommand.Execute(null);
        // Debits account 489 and credits 090 by 123.45; the expected cash and trial balance fall
        // by that amount.
        var lines = shell.LedgerWorkspace.JournalDraftLines;
        (lines[0].SelectedAccount, lines[0].DebitText) = (lines[0].AccountOptions.First(option => option.Code == "489"), "123.45");
        (lines[1].SelectedAccount, lines[1].CreditText) = (lines[1].AccountOptions.First(option => option.Code == "090"), "123.45");
        shell.LedgerWorkspace.JournalDate = "2026-05-20";
        // Cast so the post can be awaited before the dashboard is read again.
        await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)shell.LedgerWorkspace.PostJournalDraftFromModalCommand).ExecuteAsync(null);

        shell.Dashboard.AsAtDate = AsAt;
        // As at 27 May the journal counts: cash is 123.45 lower and the journal count is one
        // higher.
        Assert.Equal((N2(cash - 123.45m), $"{journals + 1} journals"), (shell.Dashboard.KpiCard1!.Value, shell.Dashboard.KpiCard6!.Detail));
        shell.Dashboard.AsAtDate = new DateTime(2026, 5, 19);
        Assert.Equal(earlierCash, shell.Dashboard.KpiCard1!.Value);

        shell.SetCurrentSection("Reports:Trial Balance");
        // The trial balance row for 090 should equal the imported 090 lines less the new 123.45
        // credit.
        var bank = DemoData().Journals.SelectMany(journal => journal.Lines).Where(line => line.AccountCode == "090").Sum(line => line.NetAmount!.Value);
        Assert.Equal(N2(bank - 123.45m), shell.GetSectionRows("Reports:Trial Balance").Single(row => row.Reference == "090").Amount);
    }
}
