/*
 * Headless Avalonia tests for manual journals in the ledger workspace of the demo company. Each
 * test opens the demo company through MainWindowViewModel inside a temp folder and builds a draft
 * through the line view models. It then drives the validate, save, revise and post commands and
 * checks the Manual Journals and Trial Balance rows, in some tests after closing and reopening the
 * company file. The constructor sets the company file key environment variable before any file is
 * opened. Async commands are awaited through IAsyncRelayCommand, so assertions see saves and posts
 * that have finished.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Jalsavo.App.ViewModels;
using Jalsavo.App.Views;
using Jalsavo.Tests.Persistence;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Tests.Ledger;

public sealed class LedgerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-ledger-").FullName;

    /// <summary>
    /// The key comes from CompanyFileTests and is set process-wide before OpenDemo opens or creates
    /// the company file.
    /// </summary>
    public LedgerTests() => Environment.SetEnvironmentVariable("JALSAVO_COMPANY_FILE_KEY", CompanyFileTests.Key);

    public void Dispose()
    {
        // A pooled SQLite connection could keep the company file open and make the folder delete
        // fail, so the pools are cleared first.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    private MainWindowViewModel OpenDemo()
    {
        // Both the recent-files list and the demo company file live in the temp folder that
        // Dispose removes.
        var shell = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        shell.OpenDemoCompanyCommand.Execute(null);
        return shell;
    }

    /// <summary>
    /// First throws if the code is not among the line's account options. Each line gets the
    /// description Accrual, then one debit or credit text.
    /// </summary>
    private static void Fill(JournalDraftLineViewModel line, string account, string debit, string credit)
    {
        line.SelectedAccount = line.AccountOptions.First(option => option.Code == account);
        (line.Description, line.DebitText, line.CreditText) = ("Accrual", debit, credit);
    }

    private static void NewBalancedJournal(MainWindowViewModel shell, string reference, string amount)
    {
        shell.NewJournalDraftCommand.Execute(null);
        shell.LedgerWorkspace.DraftReference = reference;
        var codes = shell.LedgerWorkspace.JournalDraftLines[0].AccountOptions.Select(option => option.Code).Take(2).ToArray();
        Fill(shell.LedgerWorkspace.JournalDraftLines[0], codes[0], amount, "");
        Fill(shell.LedgerWorkspace.JournalDraftLines[1], codes[1], "", amount);
    }

    /// <summary>
    /// Execute on an async relay command returns before the work finishes. Awaiting ExecuteAsync
    /// makes the caller wait for it.
    /// </summary>
    private static Task Run(System.Windows.Input.ICommand command) => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)command).ExecuteAsync(null);

    /// <summary>
    /// Rows with Local source status are the journals created in this company file.
    /// </summary>
    private static IEnumerable<WorkItemRowViewModel> LocalJournalRows(MainWindowViewModel shell) =>
        shell.GetSectionRows("Ledger:Manual Journals").Where(row => row.SourceStatus == "Local");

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
        // Debit 100 against credits 60 + 30 = 90 leaves the 10.00 variance asserted below.
        Fill(ledger.JournalDraftLines[2], codes[2], "", "30");

        ledger.ValidateJournalDraftCommand.Execute(null);
        Assert.StartsWith("Journal does not balance", ledger.JournalValidationStatus);
        Assert.False(ledger.CanPostJournalDraft);
        Assert.Equal("10.00", ledger.JournalVariance);

        // Raising the third credit to 40 balances the journal at 100 = 60 + 40, so saving can go
        // ahead.
        ledger.JournalDraftLines[2].CreditText = "40";
        await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)ledger.SaveJournalDraftFromModalCommand).ExecuteAsync(null);
        // The first save creates overlay revision 1, and a revision save after it gives 2.
        Assert.Equal("Overlay Revision: 1", ledger.JournalDraftOverlayStripStatus);
        ledger.JournalDraftLines[0].Description = "Accrual revised";
        await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)ledger.SaveJournalDraftRevisionFromModalCommand).ExecuteAsync(null);
        Assert.Equal("Overlay Revision: 2", ledger.JournalDraftOverlayStripStatus);

        await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)ledger.PostJournalDraftFromModalCommand).ExecuteAsync(null);
        Assert.True(ledger.IsJournalEditorReadOnly);
        // A posted journal gets a JNL- reference. Its row shows 100.00 as both amount paid and
        // amount due.
        var posted = Assert.Single(shell.GetSectionRows("Ledger:Manual Journals"), row => row.Reference.StartsWith("JNL-"));
        Assert.Equal(("100.00", "100.00"), (posted.AmountPaid, posted.AmountDue));
        // The trial balance gains a row for the second account code with a " (posted)" suffix,
        // carrying that line's 60.00.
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

        // Giving both sides 5 on one line triggers the one-side rule instead.
        Fill(ledger.JournalDraftLines[0], code, "5", "5");
        ledger.ValidateJournalDraftCommand.Execute(null);
        Assert.Equal("A journal line takes a debit or a credit, not both.", ledger.JournalValidationStatus);

        ledger.SelectedJournalDraftLine = ledger.JournalDraftLines[0];
        ledger.RemoveSelectedJournalDraftLineCommand.Execute(null);
        // Single shows that the new draft began with two lines. Removing the first renumbers the
        // remaining line to 1.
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

        // Reopening from the saved location must bring the posted journal and its trial-balance
        // effect back from the file.
        Assert.True(shell.OpenCompanyFileAtPath(path, true));
        var posted = Assert.Single(shell.GetSectionRows("Ledger:Manual Journals"), row => row.Reference.StartsWith("JNL-"));
        Assert.Equal(("Posted", "25.00"), (posted.Status, posted.AmountDue));
        Assert.Contains(shell.GetSectionRows("Ledger:Trial Balance"), row => row.Reference == codes[1] + " (posted)" && row.AmountDue == "25.00");
    }

    [AvaloniaFact]
    public async Task NewJournalShowsAFreshReferenceAndStatusAfterAPostedJournal()
    {
        var shell = OpenDemo();
        shell.SetCurrentSection("Ledger");
        // The real editor view is shown in a window so that its bindings run. The reference box is
        // then found by its JournalInput tag.
        var window = new Window { Content = new ManualJournalEditorView { DataContext = shell.LedgerWorkspace } };
        window.Show();
        NewBalancedJournal(shell, string.Empty, "40");
        window.UpdateLayout();
        var reference = window.GetVisualDescendants().OfType<TextBox>().First(box => Equals(box.Tag, "JournalInput"));
        // Typing into the bound box, not setting the view model, checks that the binding writes
        // back before the post.
        reference.Text = "MJ-V5-001";
        await Run(shell.LedgerWorkspace.PostJournalDraftFromModalCommand);

        shell.NewJournalDraftCommand.Execute(null);

        // After the post, a new draft must clear the reference box, and no text block may still
        // show the old reference.
        Assert.Equal(string.Empty, reference.Text);
        Assert.DoesNotContain(window.GetVisualDescendants().OfType<TextBlock>(), block => block.Text?.Contains("MJ-V5-001") == true);
    }

    [AvaloniaFact]
    public async Task ASavedJournalDraftIsListedAfterTheCompanyIsReopenedAndOpensInTheEditorToBePosted()
    {
        var shell = OpenDemo();
        NewBalancedJournal(shell, "MJ-V5-002", "25");
        await Run(shell.LedgerWorkspace.SaveJournalDraftFromModalCommand);
        var path = shell.CompanyFileLocation;
        shell.CloseCompanyCommand.Execute(null);

        // A new shell object makes sure nothing is carried over in memory from the first session.
        shell = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), path);
        Assert.True(shell.OpenCompanyFileAtPath(path, true));
        var draft = Assert.Single(LocalJournalRows(shell));
        Assert.Equal(("MJ-V5-002", "Draft", "25.00"), (draft.Reference, draft.Status, draft.Amount));

        var ledger = shell.LedgerWorkspace;
        ledger.SelectedRow = draft;
        // Selecting the draft row opens it in the editor as a local draft, with its reference, its
        // 25.00 credit total and two lines that have accounts.
        Assert.Equal((true, "Local journal draft", "MJ-V5-002", "25.00", 2), (ledger.IsJournalDraftModalOpen, ledger.SelectedAuthority, ledger.DraftReference, ledger.JournalCreditTotal, ledger.JournalDraftLines.Count(line => line.SelectedAccount is not null)));
        await Run(ledger.SaveJournalDraftRevisionFromModalCommand);
        // The save before closing made revision 1, so this revision after reopening is 2.
        Assert.Equal("Overlay Revision: 2", ledger.JournalDraftOverlayStripStatus);
        await Run(ledger.PostJournalDraftFromModalCommand);
        ledger.CloseJournalDraftModalCommand.Execute(null);
        ledger.SelectedRow = Assert.Single(LocalJournalRows(shell));
        // Once posted, reselecting the same single row shows it read only and leaves the editor
        // closed.
        Assert.Equal((false, "Posted in Jalsavo · Read only"), (ledger.IsJournalDraftModalOpen, ledger.SelectedAuthority));
    }

    [AvaloniaFact]
    public async Task AJournalKeepsOneRowThroughAReferenceChangeAndItsPosting()
    {
        var shell = OpenDemo();
        NewBalancedJournal(shell, "MJ-V5-003", "10");
        await Run(shell.LedgerWorkspace.SaveJournalDraftFromModalCommand);
        shell.LedgerWorkspace.DraftReference = "MJ-V5-003B";
        await Run(shell.LedgerWorkspace.SaveJournalDraftRevisionFromModalCommand);
        // Changing the reference through a revision renames the same row instead of adding a
        // second one.
        Assert.Equal(["MJ-V5-003B"], LocalJournalRows(shell).Select(row => row.Reference));

        await Run(shell.LedgerWorkspace.PostJournalDraftFromModalCommand);

        var posted = Assert.Single(LocalJournalRows(shell));
        // Posting still leaves that one row, now Posted, with the revised reference shown as its
        // Name.
        Assert.Equal(("MJ-V5-003B", "Posted"), (posted.Name, posted.Status));
    }
}
