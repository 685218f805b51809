/*
 * Drives the main window and its view model headlessly through the company-file lifecycle: the
 * start screen, creating an empty company, importing from a backup or datapack, opening, renaming,
 * closing, reopening from the recent list, deleting, resetting the demo company, and moving
 * through the rail, search and paging. Each test gets its own temporary folder. OpenShell builds
 * the view model over a recent-list file and a demo path inside that folder, then swaps the file
 * pickers for delegates that return fixed paths, so commands run without dialogs. Assertions check
 * both view-model state and what LocalCompanyFileDatabase reads back from the company files on
 * disk.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Jalsavo.App.ViewModels;
using Jalsavo.App.Views;
using Jalsavo.Persistence.Sqlite;
using Jalsavo.Tests.Persistence;
using Microsoft.Data.Sqlite;

// Company files clear SQLite's process-wide connection pools when they close, so tests that
// open company files must not run beside each other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalsavo.Tests.Shell;

public sealed class ShellTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with an empty folder, an
    /// empty recent list and no demo file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-shell-").FullName;

    /// <summary>
    /// Set before any view model exists, because the shell opens and creates company files with
    /// this key, and the files must stay readable with the same key CompanyFileTests uses.
    /// </summary>
    public ShellTests() => Environment.SetEnvironmentVariable("JALSAVO_COMPANY_FILE_KEY", CompanyFileTests.Key);

    public void Dispose()
    {
        // Pools are cleared first so that no pooled connection still holds a company file when the
        // folder is deleted recursively.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    private string PathOf(string name) => Path.Combine(_folder, name);

    /// <summary>
    /// The shell as App builds it, with the pickers answering with the given paths.
    /// </summary>
    private (MainWindow Window, MainWindowViewModel ViewModel) OpenShell(string? savePath = null, string? openPath = null, string? sourcePath = null)
    {
        // Both the recent list and the demo company file live in the test folder, so the start
        // screen lists nothing until a test opens or creates a file.
        var viewModel = new MainWindowViewModel(PathOf("recent.txt"), PathOf("demo.jalsavo"));
        var window = new MainWindow { DataContext = viewModel };
        // The window is shown so that a visual tree exists for tests that search its descendants
        // or send mouse input to it.
        window.Show();
        // Each handler ignores its argument and answers with the fixed path, or with null when the
        // test gave none.
        viewModel.SaveCompanyFilePickerHandlerAsync = _ => Task.FromResult(savePath);
        viewModel.OpenCompanyFilePickerHandlerAsync = () => Task.FromResult(openPath);
        viewModel.OpenGardeVoImportSourcePickerHandlerAsync = _ => Task.FromResult(sourcePath);
        return (window, viewModel);
    }

    private string WriteDemoBackup()
    {
        var path = PathOf("backup.xml");
        // The demo backup XML is written to disk because the import commands read their source
        // through the picker's path.
        File.WriteAllText(path, DemoAccountingWorkspace.ReadDemoBackupRawXml());
        return path;
    }

    [AvaloniaFact]
    public void J1_TheWindowOpensOnTheStartScreen()
    {
        var (window, viewModel) = OpenShell();

        // The visual tree is checked as well as the flag, so the start view must actually be
        // visible, not only reported as visible.
        Assert.True(window.GetVisualDescendants().OfType<CompanyStartView>().Single().IsVisible);
        Assert.True(viewModel.IsStartScreenVisible);
        Assert.False(viewModel.IsCompanyOpen);
    }

    [AvaloniaFact]
    public async Task J2_AnEmptyCompanyFileIsCreatedAndTheShellOpensOnIt()
    {
        var (_, viewModel) = OpenShell(savePath: PathOf("empty.jalsavo"));
        // The command reads this name when it creates the file, and the header read back from disk
        // must carry it.
        viewModel.NewCompanyOrganisationName = "Empty Co";

        await viewModel.CreateEmptyCompanyCommand.ExecuteAsync(null);

        Assert.True(viewModel.IsCompanyOpen);
        Assert.False(viewModel.IsStartScreenVisible);
        Assert.Equal("Empty Co", LocalCompanyFileDatabase.ValidateCompanyFile(PathOf("empty.jalsavo")).Header!.CompanyName);
        Assert.Equal("Dashboard", viewModel.CurrentSectionKey);
        Assert.Contains(viewModel.NavigationItems, item => item.Label == "Sales");
    }

    [AvaloniaFact]
    public async Task J3_ACompanyCreatedFromABackupShowsItsInvoices()
    {
        // Importing a backup uses both pickers: sourcePath selects the backup and savePath names
        // the new company file.
        var (_, viewModel) = OpenShell(savePath: PathOf("from-backup.jalsavo"), sourcePath: WriteDemoBackup());

        await viewModel.ImportSnapshotCommand.ExecuteAsync(null);
        // Section keys take the form "Module:Sub"; this key resolves to the Invoices list of the
        // Sales module.
        viewModel.SetCurrentSection("Sales:Invoices");

        Assert.True(viewModel.IsCompanyOpen);
        Assert.Equal("Sales", viewModel.CurrentSection!.ModuleName);
        Assert.NotEmpty(viewModel.CurrentSectionPageRows);
        // Every row on the current page must carry an INV reference, so the Invoices section
        // filters the Sales rows to invoices.
        Assert.All(viewModel.CurrentSectionPageRows, row => Assert.StartsWith("INV", row.Reference));
    }

    [AvaloniaFact]
    public async Task J4_ACompanyIsCreatedFromADatapackAndABrokenOneLeavesNoFile()
    {
        // WriteDatapack writes a datapack into the test folder and returns the path used as the
        // import source.
        var (_, viewModel) = OpenShell(savePath: PathOf("pack.jalsavo"), sourcePath: Jalsavo.Tests.Import.JalsavoDatapackReaderTests.WriteDatapack(_folder));

        await viewModel.ImportDatapackCommand.ExecuteAsync(null);

        Assert.True(viewModel.IsCompanyOpen);
        Assert.StartsWith("Imported 1 snapshot(s)", viewModel.WorkItemWorkflowGuidance);
        // The snapshot count is read from the file in its own scope, so the connection is disposed
        // before the second half of the test.
        using (var db = new LocalCompanyFileDatabase(PathOf("pack.jalsavo")))
            Assert.Equal(1, db.CountDatapackSnapshots());

        // An empty directory is used as a datapack source. The import must fail without opening a
        // company, must leave no target file behind, and its status must name the source folder.
        Directory.CreateDirectory(PathOf("empty-pack"));
        (_, viewModel) = OpenShell(savePath: PathOf("broken.jalsavo"), sourcePath: PathOf("empty-pack"));
        await viewModel.ImportDatapackCommand.ExecuteAsync(null);

        Assert.False(viewModel.IsCompanyOpen);
        Assert.False(File.Exists(PathOf("broken.jalsavo")));
        Assert.Contains("empty-pack", viewModel.StartScreenStatus);
    }

    [AvaloniaFact]
    public async Task J3_J4_AnImportedCompanyTakesTheBackupsOwnName()
    {
        // The company name in the demo backup is rewritten so the imported name can be told apart
        // from the demo one. The snapshot import and the datapack import must both take the name
        // from this element.
        var rawXml = DemoAccountingWorkspace.ReadDemoBackupRawXml().Replace("<CompanyName>Demo Company (AU)</CompanyName>", "<CompanyName>Wattle Creek Studio</CompanyName>");
        File.WriteAllText(PathOf("wattle-creek-backup.xml"), rawXml);
        var (_, viewModel) = OpenShell(savePath: PathOf("wattle.jalsavo"), sourcePath: PathOf("wattle-creek-backup.xml"));

        await viewModel.ImportSnapshotCommand.ExecuteAsync(null);
        Assert.Equal("Wattle Creek Studio", viewModel.CompanyFileName);

        (_, viewModel) = OpenShell(savePath: PathOf("wattle-pack.jalsavo"), sourcePath: Jalsavo.Tests.Import.JalsavoDatapackReaderTests.WriteDatapack(_folder, rawXml));
        await viewModel.ImportDatapackCommand.ExecuteAsync(null);
        Assert.Equal("Wattle Creek Studio", viewModel.CompanyFileName);
    }

    /// <summary>
    /// Posts a one-line invoice to the editor's first customer from the Sales list.
    /// </summary>
    private static async Task PostInvoiceAsync(MainWindowViewModel viewModel, string reference)
    {
        viewModel.SetCurrentSection("Sales");
        // In the Sales section, the primary action opens the invoice draft editor that the later
        // steps fill in and close.
        viewModel.RunPrimaryActionCommand.Execute(null);
        viewModel.SelectedInvoiceCustomer = viewModel.InvoiceDraftCatalog.Customers[0];
        (viewModel.DraftReference, viewModel.DraftDescription, viewModel.DraftQuantity, viewModel.DraftUnitAmount) = (reference, "Consulting", "1", "260");
        // The draft fields only become an invoice line once this command runs, and the invoice is
        // posted with that single line of 1 × 260.
        viewModel.AddInvoiceDraftLineCommand.Execute(null);
        await viewModel.PostInvoiceDraftCommand.ExecuteAsync(null);
        viewModel.CloseInvoiceDraftModalCommand.Execute(null);
        // Selecting the posted row loads that invoice into DocumentWorkspace. Single fails if the
        // reference is missing or appears twice.
        viewModel.SelectedWorkItemRow = viewModel.GetSectionRows("Sales").Single(row => row.Reference == reference);
    }

    [AvaloniaFact]
    public async Task J5_ClosingACompanyAfterAPostedInvoiceClosesItsEditorsAndClearsTheDocument()
    {
        var (_, viewModel) = OpenShell(savePath: PathOf("other.jalsavo"));
        // The demo company is opened first. savePath is used only later, when an empty company is
        // created after the close.
        viewModel.OpenDemoCompanyCommand.Execute(null);
        await PostInvoiceAsync(viewModel, "INV-CLOSE");
        // The write-off rows must be present here, so that finding them empty after the close
        // shows the close cleared them.
        Assert.NotEmpty(viewModel.DocumentWorkspace.WriteOffRows);
        // An item editor and a new-contact editor are left open, so the close has editors it must
        // shut.
        viewModel.OpenItemCommand.Execute(viewModel.GetSectionRows("Items")[0]);
        viewModel.NewContactCommand.Execute(null);

        viewModel.CloseCompanyCommand.Execute(null);
        await viewModel.CreateEmptyCompanyCommand.ExecuteAsync(null);
        viewModel.SetCurrentSection("Sales");

        Assert.False(viewModel.IsContactDetailModalOpen || viewModel.IsItemDetailModalOpen);
        Assert.Empty(viewModel.DocumentWorkspace.WriteOffRows);
        Assert.Equal(string.Empty, viewModel.DraftWorkflowStatus);
    }

    [AvaloniaFact]
    public void J5_NoContactStatusEmployeePanelAsAtDateOrCreditAmountCarriesIntoTheNextCompany()
    {
        var (_, viewModel) = OpenShell();
        viewModel.OpenDemoCompanyCommand.Execute(null);
        viewModel.OpenContactCommand.Execute(viewModel.GetSectionRows("Contacts:All Contacts")[0]);
        viewModel.SaveContactCommand.Execute(null);
        viewModel.SetCurrentSection("Payroll:Employees");
        viewModel.OpenPayrollReferenceCommand.Execute(viewModel.Payroll.RegisterPageRows[0]);
        // A non-null as-at date is set here, so that a null date in the next company shows the
        // close reset it.
        viewModel.DashboardAsAtDatePickerDate = new DateTimeOffset(2026, 1, 31, 0, 0, 0, TimeSpan.Zero);
        viewModel.SetCurrentSection("Sales");
        // Selecting a second document must clear a credit amount typed against the first. The
        // amount is then typed again so that the close, rather than a selection change, has to
        // clear it.
        viewModel.SelectedDocumentRow = viewModel.GetSectionRows("Sales")[0];
        viewModel.CreditNoteAmountText = "10.00";
        viewModel.SelectedDocumentRow = viewModel.GetSectionRows("Sales")[1];
        Assert.Equal(string.Empty, viewModel.CreditNoteAmountText);
        viewModel.CreditNoteAmountText = "10.00";

        viewModel.CloseCompanyCommand.Execute(null);
        viewModel.OpenDemoCompanyCommand.Execute(null);
        // A different contact is opened in the reopened demo company, so any status left over from
        // the saved contact would show here.
        viewModel.OpenContactCommand.Execute(viewModel.GetSectionRows("Contacts:All Contacts")[1]);

        Assert.Equal((string.Empty, false, string.Empty), (viewModel.ContactOverlayStatus, viewModel.Payroll.IsPayrollEmployeeDetailModalOpen, viewModel.CreditNoteAmountText));
        Assert.Null(viewModel.DashboardAsAtDatePickerDate);
    }

    [AvaloniaFact]
    public async Task J10_AnInvoiceToTheEditorsFallbackCustomerOpensInAnEmptyCompany()
    {
        var (_, viewModel) = OpenShell(savePath: PathOf("empty.jalsavo"));
        await viewModel.CreateEmptyCompanyCommand.ExecuteAsync(null);

        await PostInvoiceAsync(viewModel, "INV-FALLBACK");
        viewModel.SetCurrentSection("Dashboard");

        viewModel.SetCurrentSection("Sales");
        viewModel.SelectedWorkItemRow = viewModel.GetSectionRows("Sales").Single(row => row.Reference == "INV-FALLBACK");
        // The empty company has no contacts of its own, so the editor's first customer is its
        // fallback. The expected 286.00 is 26 more than the 1 × 260 line, so 10 percent is added
        // on top of the line amount.
        Assert.Equal(("Demo Customer", "286.00"), (Assert.Single(viewModel.DocumentWorkspace.WriteOffRows).ContactName, viewModel.DocumentWorkspace.WriteOffRows[0].OriginalAmountDisplay));
    }

    [AvaloniaFact]
    public async Task J5_OpenRenameCloseReopenFromRecentAndDelete()
    {
        var path = PathOf("acme.jalsavo");
        // The file is created through the database directly, outside the shell, so the shell first
        // meets it through the open picker.
        using (var db = new LocalCompanyFileDatabase(path))
            db.OpenOrCreate("Acme", "acme");
        var (_, viewModel) = OpenShell(openPath: path);

        await viewModel.OpenCompanyFileCommand.ExecuteAsync(null);
        viewModel.OpenEditCompanyNameCommand.Execute(null);
        viewModel.CompanyNameDraft = "Acme Renamed";
        viewModel.RenameCompanyCommand.Execute(null);
        viewModel.CloseCompanyCommand.Execute(null);

        Assert.True(viewModel.IsStartScreenVisible);
        Assert.Equal("Acme Renamed", LocalCompanyFileDatabase.ValidateCompanyFile(path).Header!.CompanyName);
        // A second view model over the same recent-list file shows what was saved to disk: one
        // entry, carrying the new name and the file's path.
        var recent = Assert.Single(new MainWindowViewModel(PathOf("recent.txt"), PathOf("demo.jalsavo")).CompanyFiles);
        Assert.Equal(("Acme Renamed", path), (recent.Name, recent.Location));

        viewModel.SelectedCompanyFile = viewModel.CompanyFiles.Single();
        viewModel.OpenSelectedCompanyFileCommand.Execute(null);
        Assert.Equal("Acme Renamed", viewModel.CompanyFileName);

        // A delete requested while the company is open leaves the file in place. Only after the
        // close does the same command remove the file and its recent-list entry.
        viewModel.RequestDeleteCompanyCommand.Execute(null);
        Assert.True(File.Exists(path));
        viewModel.CloseCompanyCommand.Execute(null);
        viewModel.RequestDeleteCompanyCommand.Execute(null);
        Assert.False(File.Exists(path));
        Assert.Empty(viewModel.CompanyFiles);
    }

    [AvaloniaFact]
    public void J6_TheDemoCompanyOpensAndResetsToItsBackup()
    {
        var (_, viewModel) = OpenShell();

        viewModel.OpenDemoCompanyCommand.Execute(null);
        Assert.True(viewModel.IsDemoCompanyOpen);
        viewModel.OpenEditCompanyNameCommand.Execute(null);
        viewModel.CompanyNameDraft = "Changed";
        viewModel.RenameCompanyCommand.Execute(null);

        // The reset must restore the backup's company name both in the view model and in the demo
        // file on disk.
        viewModel.ResetLocalDemoCompanyCommand.Execute(null);

        Assert.True(viewModel.IsCompanyOpen);
        Assert.Equal("Demo Company (AU)", viewModel.CompanyFileName);
        Assert.Equal("Demo Company (AU)", LocalCompanyFileDatabase.ValidateCompanyFile(PathOf("demo.jalsavo")).Header!.CompanyName);
    }

    [AvaloniaFact]
    public void J7_EveryRailPageOpensAndTheListSearchesPagesAndResizes()
    {
        var (window, viewModel) = OpenShell();
        viewModel.OpenDemoCompanyCommand.Execute(null);

        // The items are copied with ToList so that the loop does not enumerate the live collection
        // while the commands run.
        foreach (var item in viewModel.NavigationItems.ToList())
        {
            viewModel.ActivateNavigationItemCommand.Execute(item);
            Assert.True(item.IsSelected, item.Label);
            // Sub-items that have children are replaced by those children, and leaf sub-items are
            // kept as they are, so every selectable section is visited.
            foreach (var sub in item.SubItems.SelectMany(sub => sub.HasChildren ? sub.Children : [sub]))
            {
                viewModel.SelectNavigationSubItemCommand.Execute(sub);
                Assert.NotNull(viewModel.CurrentSection);
                Assert.True(sub.IsActive, sub.SectionKey);
            }
        }

        viewModel.SetCurrentSection("Ledger");
        var rows = viewModel.GetSectionRows("Ledger");
        viewModel.SearchText = rows[0].Name;
        // The expected result uses the same static matcher the list uses, so every row left on the
        // page must match the searched name.
        Assert.All(viewModel.CurrentSectionPageRows, row => Assert.True(MainWindowViewModel.RowMatchesSearchText(row, rows[0].Name)));
        viewModel.SearchText = string.Empty;

        viewModel.SetCurrentSection("Ledger:Journal Entries");
        // The demo company has enough journal entries for a second page. The test then checks that
        // no row on page two also appeared on page one.
        Assert.True(viewModel.CanNextWorkItemPage);
        var firstPage = viewModel.CurrentSectionPageRows.ToList();
        viewModel.NextWorkItemPageCommand.Execute(null);
        Assert.Equal(2, viewModel.CurrentWorkItemPage);
        Assert.DoesNotContain(viewModel.CurrentSectionPageRows, firstPage.Contains);

        var railWidth = viewModel.WorkspaceNavigationRailWidth;
        // The splitter is taken to sit just to the right of the rail. A 60-pixel drag starting 2
        // pixels past the rail's edge must widen the rail by exactly 60.
        var splitterX = railWidth + 2;
        window.MouseDown(new Point(splitterX, 400), MouseButton.Left);
        window.MouseMove(new Point(splitterX + 60, 400));
        window.MouseUp(new Point(splitterX + 60, 400), MouseButton.Left);
        Assert.Equal(railWidth + 60, viewModel.WorkspaceNavigationRailWidth);
    }

    [AvaloniaFact]
    public async Task AnExistingCompanyFileIsNeverOverwritten()
    {
        var path = PathOf("existing.jalsavo");
        using (var db = new LocalCompanyFileDatabase(path))
            db.OpenOrCreate("Existing", "existing");
        var before = File.ReadAllBytes(path);
        var (_, viewModel) = OpenShell(savePath: path, sourcePath: WriteDemoBackup());

        // Both the create command and the import command are aimed at an existing file. Neither
        // may open a company, and the file's bytes must be unchanged afterwards.
        await viewModel.CreateEmptyCompanyCommand.ExecuteAsync(null);
        await viewModel.ImportSnapshotCommand.ExecuteAsync(null);

        Assert.False(viewModel.IsCompanyOpen);
        Assert.Contains("never overwritten", viewModel.StartScreenStatus);
        Assert.Equal(before, File.ReadAllBytes(path));
    }

    [AvaloniaFact]
    public async Task AFileThatIsNotACompanyFileIsRefusedWithAMessage()
    {
        var path = PathOf("notes.jalsavo");
        // A plain text file with the company extension must be refused, leaving the start screen
        // showing and nothing added to the recent list.
        File.WriteAllText(path, "not a company file");
        var (_, viewModel) = OpenShell(openPath: path);

        await viewModel.OpenCompanyFileCommand.ExecuteAsync(null);

        Assert.False(viewModel.IsCompanyOpen);
        Assert.True(viewModel.IsStartScreenVisible);
        Assert.Contains("not a valid Jalsavo company file", viewModel.StartScreenStatus);
        Assert.Empty(viewModel.CompanyFiles);
    }
}
