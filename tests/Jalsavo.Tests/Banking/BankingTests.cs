/*
 * Drives the banking workspace of the main window view model over the demo company: browsing,
 * paging and filtering the bank queue, the navigator totals and the local reconcile actions. Tests
 * reach the Banking section's live row collection through GetSectionRows and add cloned rows to it
 * before entering the section, so the workspace builds its queue from them too. The constructor
 * puts the company file key in the environment, and Dispose clears SQLite pools before deleting
 * the temporary folder so no pooled connection still holds the file.
 */
using Avalonia.Headless.XUnit;
using Jalsavo.App.ViewModels;
using Jalsavo.Tests.Persistence;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Tests.Banking;

public sealed class BankingTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-banking-").FullName;

    public BankingTests() => Environment.SetEnvironmentVariable("JALSAVO_COMPANY_FILE_KEY", CompanyFileTests.Key);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    [AvaloniaFact]
    public void J16_TheBankQueueIsBrowsedFilteredSelectedAndPaged()
    {
        var shell = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        shell.OpenDemoCompanyCommand.Execute(null);
        var banking = shell.BankingWorkspace;
        // The cast relies on GetSectionRows returning the live observable collection, so rows
        // added to it join the Banking section.
        var source = (System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel>)shell.GetSectionRows("Banking");
        // ToList copies the rows first, so adding copies does not change the collection being
        // enumerated; each copy gets a unique COPY- reference.
        foreach (var copy in source.ToList().Select((row, index) => row with { Reference = "COPY-" + index }))
        {
            source.Add(copy);
        }

        shell.SetCurrentSection("Banking");
        Assert.True(banking.IsWorkspaceVisible);
        var all = banking.BankingQueueRows.Count;
        // The demo rows plus their copies give 16, enough for more than one page.
        Assert.Equal(16, all);

        // Worked paging: with 16 rows the first page shows rows 1-14, so the second page starts at
        // 15.
        Assert.Equal($"1-14 of {all:N0}", banking.BankingQueuePageSummary);
        banking.NextBankingQueuePageCommand.Execute(null);
        Assert.Equal(2, shell.CurrentWorkItemPage);
        Assert.StartsWith("15-", banking.BankingQueuePageSummary);

        var account = banking.BankingNavigatorItems.First(item => item.Mode == "Account" && item.Count != "0");
        // Choosing an account goes back to page 1 and shows only rows whose PaymentState names
        // that account.
        banking.SelectBankingNavigatorItemCommand.Execute(account);
        Assert.Equal((1, account.Name), (shell.CurrentWorkItemPage, banking.BankingSelectedTitle));
        Assert.All(banking.BankingQueueRows, row => Assert.Contains(account.AccountName, row.PaymentState));
        Assert.True(banking.BankingNavigatorItems.Single(item => item.Key == account.Key).IsSelected);

        banking.SelectBankingQueueFilterCommand.Execute("Unreconciled");
        var filter = banking.BankingQueueFilterItems.Single(item => item.IsSelected);
        // The selected filter's count text equals the number of rows shown, formatted the same
        // way.
        Assert.Equal(filter.Count, banking.BankingQueueRows.Count.ToString("N0"));
        Assert.NotEmpty(banking.BankingQueueRows);
        Assert.DoesNotContain(banking.BankingQueueRows, row => row.LocalOperationalStatus == "Reconciled");

        var row = banking.BankingQueuePageRows[^1];
        // Selecting the same transaction a second time leaves it selected; the title and amount
        // below come from it.
        banking.SelectBankingTransactionCommand.Execute(row);
        Assert.Same(row, shell.SelectedWorkItemRow);
        banking.SelectBankingTransactionCommand.Execute(row);
        Assert.Equal((row.Name, row.Amount), (banking.BankingSelectedTransactionTitle, banking.BankingSelectedTransactionAmount));
    }

    [AvaloniaFact]
    public void TheNavigatorTotalsTheAccountBalancesAndReviewedRowsNoLongerNeedReview()
    {
        var shell = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        shell.OpenDemoCompanyCommand.Execute(null);
        shell.SetCurrentSection("Banking");
        var items = shell.BankingWorkspace.BankingNavigatorItems;
        // Drops the dollar sign and parses with the invariant culture, whose default number style
        // accepts thousands separators.
        static decimal Money(string text) => decimal.Parse(text.Replace("$", string.Empty), System.Globalization.CultureInfo.InvariantCulture);

        // The first navigator item carries the combined balance of every account item.
        Assert.Equal(items.Where(item => item.Mode == "Account").Sum(item => Money(item.Balance)), Money(items[0].Balance));
        // The needs-review view must count exactly as many rows as the unreconciled view.
        Assert.Equal(items.Single(item => item.Key == "view:unreconciled").Count, items.Single(item => item.Key == "view:needs-review").Count);
    }

    [AvaloniaFact]
    public void ARowWhoseSourceStatusSaysUnreconciledStaysInTheUnreconciledView()
    {
        var shell = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        shell.OpenDemoCompanyCommand.Execute(null);
        var source = (System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel>)shell.GetSectionRows("Banking");
        // The clone keeps the Unmatched local status but gets Unreconciled as its source status;
        // the Unreconciled filter must still include it.
        source.Add(source.First(row => row.LocalOperationalStatus == "Unmatched") with { Reference = "Deposit 7", Status = "Unreconciled" });
        shell.SetCurrentSection("Banking");

        shell.BankingWorkspace.SelectBankingQueueFilterCommand.Execute("Unreconciled");

        Assert.Contains(shell.BankingWorkspace.BankingQueueRows, row => row.Reference == "Deposit 7");
    }

    [AvaloniaFact]
    public void J16_ABankRowIsSuggestedMatchedUnmatchedSplitAndTheReviewIsCompletedOnlyWhenNothingIsLeft()
    {
        var shell = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        shell.OpenDemoCompanyCommand.Execute(null);
        var banking = shell.BankingWorkspace;
        var source = (System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel>)shell.GetSectionRows("Banking");
        // A bank line for the imported "Rent May" payment: same amount, day and account.
        var wages = source.Single(row => row.Reference == "Net wages");
        // The clone copies the wages row and changes its reference, amount and date so it lines up
        // with the imported rent payment.
        source.Add(wages with { Reference = "Rent May", Amount = "2,200.00", SentState = "05/05/2026" });
        shell.SetCurrentSection("Banking");
        shell.SelectedWorkItemRow = banking.BankingQueueRows.Single(row => row.Reference == "Rent May");

        // Matching before a suggestion is refused with a status message.
        banking.ReconcileBankingTransactionCommand.Execute("Match");
        Assert.Equal("Suggest a match for Rent May before matching it.", banking.BankingReviewStatus);
        banking.ReconcileBankingTransactionCommand.Execute("Suggest");
        Assert.Equal("Suggested", Row(shell, "Rent May").LocalOperationalStatus);
        banking.ReconcileBankingTransactionCommand.Execute("Match");
        Assert.Equal("Rent May reconciled locally to Rent May. Imported bank evidence remains unchanged.", banking.BankingReviewStatus);
        // Checks the Reconciled filter, then goes back to All so later lookups in the queue see
        // every row.
        banking.SelectBankingQueueFilterCommand.Execute("Reconciled");
        Assert.Contains(banking.BankingQueueRows, row => row.Reference == "Rent May");
        banking.SelectBankingQueueFilterCommand.Execute("All");

        banking.ReconcileBankingTransactionCommand.Execute("Unmatch");
        Assert.Equal("Unmatched", Row(shell, "Rent May").LocalOperationalStatus);
        shell.SelectedWorkItemRow = banking.BankingQueueRows.Single(row => row.Reference == "Net wages");
        banking.ReconcileBankingTransactionCommand.Execute("Suggest");
        Assert.StartsWith("No payment matches Net wages", banking.BankingReviewStatus);
        // No payment matches Net wages, so it is split instead; worked: its amount is halved into
        // two allocations of 2,450.00.
        banking.ReconcileBankingTransactionCommand.Execute("Split");
        Assert.Equal("Net wages split locally into $2,450.00 and $2,450.00 review allocations.", banking.BankingReviewStatus);

        banking.ReconcileBankingTransactionCommand.Execute("Complete");
        // Three rows still block completion, and the message names the first Unmatched row in
        // queue order as the next one.
        Assert.StartsWith("Complete reconciliation blocked: 3 row(s)", banking.BankingReviewStatus);
        Assert.EndsWith("Next blocker: " + banking.BankingQueueRows.First(row => row.LocalOperationalStatus == "Unmatched").Reference + ".", banking.BankingReviewStatus);

        // Closing and reopening the same company file shows that the split was written to the
        // file.
        var path = shell.CompanyFileLocation;
        shell.CloseCompanyCommand.Execute(null);
        shell.OpenCompanyFileAtPath(path, true);
        Assert.Equal("Split", Row(shell, "Net wages").LocalOperationalStatus);
    }

    /// <summary>
    /// Looks up a Banking row by reference across the whole section, not the filtered queue; Single
    /// throws if the reference is missing or repeated.
    /// </summary>
    private static WorkItemRowViewModel Row(MainWindowViewModel shell, string reference) =>
        shell.GetSectionRows("Banking").Single(row => row.Reference == reference);
}
