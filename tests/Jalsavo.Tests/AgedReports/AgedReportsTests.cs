/*
 * Headless UI tests that open the demo company in the main window and run the aged receivables and
 * payables reports and the customer and supplier statements through view model commands. The
 * totals are checked against control-account balances summed from the demo backup's journals.
 * OpenDemo builds the view model with its files inside a temporary folder for each test, shows the
 * window, opens the demo company and only then selects a report section. Run sets the as-at date
 * and ageing periods on both aged reports before it executes the report command. The constructor
 * puts the company file key in the environment, and Dispose clears the SQLite pools before it
 * deletes the folder.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Jalsavo.App.ViewModels;
using Jalsavo.App.Views;
using Jalsavo.Tests.Persistence;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Tests.AgedReports;

public sealed class AgedReportsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder for the
    /// recent list and the demo company file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-aged-").FullName;

    /// <summary>
    /// Sets the company file key variable to the key the persistence tests use, before any view
    /// model is created.
    /// </summary>
    public AgedReportsTests() => Environment.SetEnvironmentVariable("JALSAVO_COMPANY_FILE_KEY", CompanyFileTests.Key);

    public void Dispose()
    {
        // Clearing the pools first closes any pooled connections, so the company file is released
        // before the folder is removed.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The shell in its window with the demo company open on the given section.
    /// </summary>
    private (MainWindow Window, MainWindowViewModel ViewModel) OpenDemo(string section)
    {
        var viewModel = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        // The demo company has to be open before a section is chosen, so the section's report
        // works on the demo data.
        viewModel.OpenDemoCompanyCommand.Execute(null);
        viewModel.SetCurrentSection(section);
        return (window, viewModel);
    }

    /// <summary>
    /// Both the receivables and the payables fields get the same date and periods, so one helper
    /// serves either report. A null periods value falls back to the default buckets. The view model
    /// is returned so a test can chain straight onto its rows.
    /// </summary>
    private static MainWindowViewModel Run(MainWindowViewModel viewModel, string asAt, string? periods = null)
    {
        viewModel.AgedReceivablesAsAtDatePickerDate = viewModel.AgedPayablesAsAtDatePickerDate = DateTimeOffset.Parse(asAt);
        viewModel.AgedReceivablesAgeingPeriods = viewModel.AgedPayablesAgeingPeriods = periods ?? PerthFieldValidator.AgedReceivablesDefaultBuckets;
        viewModel.RunSalesPurchaseReportCommand.Execute(null);
        return viewModel;
    }

    /// <summary>
    /// The control account's balance in the company's imported journals as at a date.
    /// </summary>
    private static decimal LedgerBalance(string accountCode, string asAt) =>
        DemoAccountingWorkspace.LoadImportResultFromRawXml(DemoAccountingWorkspace.ReadDemoBackupRawXml(), "demo.xml", "x").Journals
            .Where(journal => journal.JournalDate <= DateTime.Parse(asAt))
            .SelectMany(journal => journal.Lines)
            .Where(line => line.AccountCode == accountCode)
            .Sum(line => line.NetAmount ?? 0m);

    /// <summary>
    /// Uses en-AU currency formatting so the expected strings match the report text, for example
    /// 2640 becomes "$2,640.00".
    /// </summary>
    private static string Money(decimal value) => value.ToString("C", System.Globalization.CultureInfo.GetCultureInfo("en-AU"));

    /// <summary>
    /// Two dates are used, one mid-year with few documents open and one at year end. At each date
    /// the report total has to equal the balance of account 610 up to that date.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("2026-05-10")]
    [InlineData("2026-12-31")]
    public void J18_AgedReceivablesAgreeWithTheReceivablesAccountAtTheDate(string asAt)
    {
        var (window, viewModel) = OpenDemo("Reports:Aged Receivables Summary");

        Run(viewModel, asAt);

        Assert.True(window.GetVisualDescendants().OfType<SalesPurchaseReportWorkspaceView>().Single().IsVisible);
        Assert.Equal("Total outstanding " + Money(LedgerBalance("610", asAt)), viewModel.ReportTotalText);
        // The last row is the total row, and its outstanding amount must agree with the ledger as
        // well.
        Assert.Equal(Money(LedgerBalance("610", asAt)), viewModel.ReportRows[^1].TotalOutstanding);
        Assert.True(viewModel.ReportRows[^1].IsTotal);
    }

    [AvaloniaFact]
    public void J18_AgedPayablesAgreeWithThePayablesAccountAndShowTheUnappliedCredit()
    {
        var (_, viewModel) = OpenDemo("Reports:Aged Payables Summary");

        Run(viewModel, "2026-12-31");

        Assert.Equal("Supplier", viewModel.ContactColumnLabel);
        // Account 800's balance is negated before it is compared, so the payables total agrees
        // with the ledger.
        Assert.Equal("Total outstanding " + Money(-LedgerBalance("800", "2026-12-31")), viewModel.ReportTotalText);
        var saltbush = viewModel.ReportRows.Single(row => row.EntityName == "Saltbush Stationers");
        // Saltbush's current bucket shows the unapplied credit as a negative 61.60, while its one
        // document, 616, sits in the fourth bucket.
        Assert.Equal((Money(-61.60m), Money(616m), "1"), (saltbush.CurrentBucket, saltbush.FourthBucket, saltbush.DocumentCount));
    }

    [AvaloniaFact]
    public void AsAtRules_LaterDocumentsAndPaymentsAreLeftOutAndCreditsApplyFromTheirDate()
    {
        var (_, viewModel) = OpenDemo("Reports:Aged Receivables Summary");
        // No report has run yet, so the not-run message shows.
        Assert.True(viewModel.ShowReportNotRunMessage);

        Run(viewModel, "2026-05-10");

        // INV-0004 is dated 19 May; Bellbird's 1,000 payment of 12 May is not yet counted; the
        // Tern Harbour credit note of 8 May already reduces its invoice; INV-0001 was paid in April.
        Assert.Equal(
            ["Bellbird Dental Studio:$2,640.00", "Tern Harbour Cafe:$396.00", "Total:$3,036.00"],
            viewModel.ReportRows.Select(row => row.EntityName + ":" + row.CurrentBucket));
        Assert.Equal("2 customers", viewModel.ReportRowCountText);

        // Filtering to a customer with nothing open at 10 May leaves no rows, and the empty-state
        // message shows.
        viewModel.SelectedSalesContact = "Coralfern Yoga";
        Run(viewModel, "2026-05-10");
        Assert.True(viewModel.ShowNoRowsMessage);
    }

    /// <summary>
    /// Bellbird's invoice is due 14 May. Default buckets: 14 May is 0 days past (current), 13 June
    /// is 30 days past (second), 14 June is 31 days past (third) and 14 July is 61 days past
    /// (fourth). With periods 7,14,21, 22 May is 8 days past and lands in the third bucket, 8-14
    /// days.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("2026-05-14", null, 0)]
    [InlineData("2026-06-13", null, 1)]
    [InlineData("2026-06-14", null, 2)]
    [InlineData("2026-07-14", null, 3)]
    [InlineData("2026-05-22", "7,14,21", 2)]
    public void AgeingBuckets_FollowTheDaysPastTheDueDateAndTheChosenPeriods(string asAt, string? periods, int bucket)
    {
        var (_, viewModel) = OpenDemo("Reports:Aged Receivables");

        // Bellbird's invoice is due 14 May with 1,640 open after its payment of 12 May.
        var row = Run(viewModel, asAt, periods).ReportRows.Single(row => row.EntityName == "Bellbird Dental Studio");

        var amounts = new[] { row.CurrentBucket, row.SecondBucket, row.ThirdBucket, row.FourthBucket };
        Assert.Equal(Money(1640m), amounts[bucket]);
        // Exactly three of the four buckets are zero, so the open amount is counted in one bucket
        // only.
        Assert.Equal(3, amounts.Count(amount => amount == Money(0m)));
        // The third bucket's header follows the periods: "31-60 days" for the defaults and "8-14
        // days" for 7,14,21.
        Assert.Equal(periods is null ? "31-60 days" : "8-14 days", viewModel.Bucket3Header);
    }

    [AvaloniaFact]
    public async Task J18_ACustomerStatementRunsForTheChosenCustomerAndRendersAsPdf()
    {
        var (_, viewModel) = OpenDemo("Reports:Customer Statement");
        byte[]? saved = null;
        // Replaces the save handler so the rendered bytes are captured instead of written to disk,
        // and it reports success with the message "Saved.".
        viewModel.SaveRenderedInvoiceFileHandlerAsync = request =>
        {
            saved = request.Bytes;
            return Task.FromResult(new RenderedInvoiceFileResult(true, false, "statement.pdf", "Saved."));
        };
        var statements = viewModel.EntityStatements;
        Assert.Equal("Customer Statement", statements.StatementTitle);

        statements.SelectedEntityId = statements.EntityOptions.Single(option => option.Name == "Bellbird Dental Studio").EntityId;
        viewModel.CustomerStatementAsAtDatePickerDate = DateTimeOffset.Parse("2026-12-31");
        viewModel.RunEntityStatementCommand.Execute(null);
        await viewModel.SaveEntityStatementPdfCommand.ExecuteAsync(null);

        var statement = statements.SingleStatement!;
        // The running balance goes from 2,640 after the invoice to 1,640 after the 1,000 payment.
        Assert.Equal(["Invoice:$2,640.00", "Payment:$1,640.00"], statement.Transactions.Select(row => row.Type + ":" + row.RunningBalanceDisplay));
        Assert.Equal((2640m, 1000m, 1640m, 1640m), (statement.Summary.TotalInvoiced, statement.Summary.TotalPayments, statement.Summary.OpenBalance, statement.Summary.OverdueBalance));
        // The saved bytes start with a PDF header, and the customer's name can be found in their
        // ASCII text.
        Assert.StartsWith("%PDF-1.4", Encoding.ASCII.GetString(saved!));
        Assert.Contains("Bellbird Dental Studio", Encoding.ASCII.GetString(saved!));
        Assert.Equal("Saved.", viewModel.CustomerStatementWarning);
    }

    [AvaloniaFact]
    public void J18_ASupplierStatementSwitchesTheHarnessToSuppliers()
    {
        var (_, viewModel) = OpenDemo("Reports:Supplier Statement");
        var statements = viewModel.EntityStatements;

        statements.SelectedEntityId = statements.EntityOptions.Single(option => option.Name == "Saltbush Stationers").EntityId;
        // The supplier statement is also run from the customer statement's date property.
        viewModel.CustomerStatementAsAtDatePickerDate = DateTimeOffset.Parse("2026-12-31");
        viewModel.RunEntityStatementCommand.Execute(null);

        Assert.Equal("Supplier", statements.EntityTypeSingular);
        // PDF output is not offered for supplier statements.
        Assert.False(statements.ActionAvailability.CanPdf);
        Assert.Equal(["Bill", "Supplier credit"], statements.SingleStatement!.Transactions.Select(row => row.Type));
        Assert.Equal(-LedgerBalance("800", "2026-12-31") - 352m, statements.SingleStatement.Summary.OpenBalance);
    }
}
