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
        var source = (System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel>)shell.GetSectionRows("Banking");
        foreach (var copy in source.ToList().Select((row, index) => row with { Reference = "COPY-" + index }))
        {
            source.Add(copy);
        }

        shell.SetCurrentSection("Banking");
        Assert.True(banking.IsWorkspaceVisible);
        var all = banking.BankingQueueRows.Count;
        Assert.Equal(16, all);

        Assert.Equal($"1-14 of {all:N0}", banking.BankingQueuePageSummary);
        banking.NextBankingQueuePageCommand.Execute(null);
        Assert.Equal(2, shell.CurrentWorkItemPage);
        Assert.StartsWith("15-", banking.BankingQueuePageSummary);

        var account = banking.BankingNavigatorItems.First(item => item.Mode == "Account" && item.Count != "0");
        banking.SelectBankingNavigatorItemCommand.Execute(account);
        Assert.Equal((1, account.Name), (shell.CurrentWorkItemPage, banking.BankingSelectedTitle));
        Assert.All(banking.BankingQueueRows, row => Assert.Contains(account.AccountName, row.PaymentState));
        Assert.True(banking.BankingNavigatorItems.Single(item => item.Key == account.Key).IsSelected);

        banking.SelectBankingQueueFilterCommand.Execute("Unreconciled");
        var filter = banking.BankingQueueFilterItems.Single(item => item.IsSelected);
        Assert.Equal(filter.Count, banking.BankingQueueRows.Count.ToString("N0"));
        Assert.NotEmpty(banking.BankingQueueRows);
        Assert.DoesNotContain(banking.BankingQueueRows, row => row.LocalOperationalStatus == "Reconciled");

        var row = banking.BankingQueuePageRows[^1];
        banking.SelectBankingTransactionCommand.Execute(row);
        Assert.Same(row, shell.SelectedWorkItemRow);
        banking.SelectBankingTransactionCommand.Execute(row);
        Assert.Equal((row.Name, row.Amount), (banking.BankingSelectedTransactionTitle, banking.BankingSelectedTransactionAmount));
    }
}
