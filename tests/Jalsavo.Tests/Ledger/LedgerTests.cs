using Avalonia.Headless.XUnit;
using Jalsavo.App.ViewModels;
using Jalsavo.Tests.Persistence;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Tests.Ledger;

public sealed class LedgerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-ledger-").FullName;

    public LedgerTests() => Environment.SetEnvironmentVariable("JALSAVO_COMPANY_FILE_KEY", CompanyFileTests.Key);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    private MainWindowViewModel OpenDemo()
    {
        var shell = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        shell.OpenDemoCompanyCommand.Execute(null);
        return shell;
    }

    private static void Fill(JournalDraftLineViewModel line, string account, string debit, string credit)
    {
        line.SelectedAccount = line.AccountOptions.First(option => option.Code == account);
        (line.Description, line.DebitText, line.CreditText) = ("Accrual", debit, credit);
    }

    [AvaloniaFact]
    public async Task J15_AThreeLineJournalIsValidatedSavedRevisedAndPostedIntoTheLedger()
    {
        var shell = OpenDemo();
        shell.SetCurrentSection("Ledger:Manual Journals");
        var ledger = shell.LedgerWorkspace;
        Assert.True(ledger.IsWorkspaceVisible);

        shell.NewJournalDraftCommand.Execute(null);
        ledger.AddJournalDraftLineCommand.Execute(null);
        Assert.True(ledger.IsJournalDraftModalOpen);
        var codes = ledger.JournalDraftLines[0].AccountOptions.Select(option => option.Code).Take(3).ToArray();
        Fill(ledger.JournalDraftLines[0], codes[0], "100", "");
        Fill(ledger.JournalDraftLines[1], codes[1], "", "60");
        Fill(ledger.JournalDraftLines[2], codes[2], "", "30");

        ledger.ValidateJournalDraftCommand.Execute(null);
        Assert.StartsWith("Journal does not balance", ledger.JournalValidationStatus);
        Assert.False(ledger.CanPostJournalDraft);
        Assert.Equal("10.00", ledger.JournalVariance);

        ledger.JournalDraftLines[2].CreditText = "40";
        await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)ledger.SaveJournalDraftFromModalCommand).ExecuteAsync(null);
        Assert.Equal("Overlay Revision: 1", ledger.JournalDraftOverlayStripStatus);
        ledger.JournalDraftLines[0].Description = "Accrual revised";
        await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)ledger.SaveJournalDraftRevisionFromModalCommand).ExecuteAsync(null);
        Assert.Equal("Overlay Revision: 2", ledger.JournalDraftOverlayStripStatus);

        await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)ledger.PostJournalDraftFromModalCommand).ExecuteAsync(null);
        Assert.True(ledger.IsJournalEditorReadOnly);
        var posted = Assert.Single(shell.GetSectionRows("Ledger:Manual Journals"), row => row.Reference.StartsWith("JNL-"));
        Assert.Equal(("100.00", "100.00"), (posted.AmountPaid, posted.AmountDue));
        Assert.Contains(shell.GetSectionRows("Ledger:Trial Balance"), row => row.Reference == codes[1] + " (posted)" && row.AmountDue == "60.00");

        ledger.CloseJournalDraftModalCommand.Execute(null);
        Assert.False(ledger.IsJournalDraftModalOpen);
    }

    [AvaloniaFact]
    public void AJournalLineNeedsAnAccountAndOneSide()
    {
        var shell = OpenDemo();
        var ledger = shell.LedgerWorkspace;
        shell.NewJournalDraftCommand.Execute(null);
        var code = ledger.JournalDraftLines[0].AccountOptions[0].Code;
        ledger.JournalDraftLines[0].DebitText = "5";
        Fill(ledger.JournalDraftLines[1], code, "", "5");
        ledger.ValidateJournalDraftCommand.Execute(null);
        Assert.Equal("Every journal line needs an account.", ledger.JournalValidationStatus);

        Fill(ledger.JournalDraftLines[0], code, "5", "5");
        ledger.ValidateJournalDraftCommand.Execute(null);
        Assert.Equal("A journal line takes a debit or a credit, not both.", ledger.JournalValidationStatus);

        ledger.SelectedJournalDraftLine = ledger.JournalDraftLines[0];
        ledger.RemoveSelectedJournalDraftLineCommand.Execute(null);
        Assert.Equal(1, ledger.JournalDraftLines.Single().LineNumber);
    }

    [AvaloniaFact]
    public async Task APostedJournalIsListedAfterTheCompanyIsReopened()
    {
        var shell = OpenDemo();
        var ledger = shell.LedgerWorkspace;
        shell.NewJournalDraftCommand.Execute(null);
        var codes = ledger.JournalDraftLines[0].AccountOptions.Select(option => option.Code).Take(2).ToArray();
        Fill(ledger.JournalDraftLines[0], codes[0], "25", "");
        Fill(ledger.JournalDraftLines[1], codes[1], "", "25");
        await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)ledger.PostJournalDraftFromModalCommand).ExecuteAsync(null);
        var path = shell.CompanyFileLocation;
        shell.CloseCompanyCommand.Execute(null);

        Assert.True(shell.OpenCompanyFileAtPath(path, true));
        var posted = Assert.Single(shell.GetSectionRows("Ledger:Manual Journals"), row => row.Reference.StartsWith("JNL-"));
        Assert.Equal(("Posted", "25.00"), (posted.Status, posted.AmountDue));
        Assert.Contains(shell.GetSectionRows("Ledger:Trial Balance"), row => row.Reference == codes[1] + " (posted)" && row.AmountDue == "25.00");
    }
}
