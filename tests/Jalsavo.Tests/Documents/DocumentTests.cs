/*
 * Headless tests for the document workspace on the demo company: browsing each sales and purchase
 * list, opening an imported invoice and its tabs, and voiding, crediting, writing off and
 * displaying invoices posted locally. LocalInvoiceAsync writes a sales invoice into the demo
 * company file through its own LocalAccountingClient over the same SQLite file, then selects that
 * invoice in the shell's Sales list. Tests drive the shell's commands and check their status
 * messages. They use the returned client to read ledger entries, corrections and the trial balance
 * those commands produced. Setup and teardown match the dashboard tests: company file key set in
 * the constructor, pools cleared before the temp folder is deleted.
 */
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Jalsavo.App.ViewModels;
using Jalsavo.App.Views;
using Jalsavo.Application;
using Jalsavo.Application.Accounting;
using Jalsavo.Domain.Identity;
using Jalsavo.Domain.Organisations;
using Jalsavo.Domain.Security;
using Jalsavo.Persistence.Sqlite;
using Jalsavo.Tests.Persistence;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Tests.Documents;

public sealed class DocumentTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test works on its own copy of the demo company
    /// file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-documents-").FullName;

    /// <summary>
    /// Process-wide company file key shared with CompanyFileTests; without it the demo file cannot
    /// be opened.
    /// </summary>
    public DocumentTests() => Environment.SetEnvironmentVariable("JALSAVO_COMPANY_FILE_KEY", CompanyFileTests.Key);

    public void Dispose()
    {
        // Pooled connections, including those of the client LocalInvoiceAsync creates, are closed
        // before the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The demo company file that the shell opens and LocalInvoiceAsync validates and writes to
    /// directly.
    /// </summary>
    private string Demo => Path.Combine(_folder, "demo.jalsavo");

    private (MainWindow Window, MainWindowViewModel Shell) OpenDemo()
    {
        var shell = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Demo);
        var window = new MainWindow { DataContext = shell };
        // Showing the window builds the visual tree searched with GetVisualDescendants.
        window.Show();
        shell.OpenDemoCompanyCommand.Execute(null);
        return (window, shell);
    }

    /// <summary>
    /// Writes a sales invoice into the open company file, posted unless asked otherwise, and
    /// opens it in the shell's Sales list.
    /// </summary>
    /// <summary>An imported customer, as the draft editor offers it.</summary>
    private static InvoiceCustomerOptionViewModel Customer => DemoAccountingWorkspace.BuildInvoiceDraftCatalog().Customers.First(item => !item.IsPlaceholder);

    private async Task<LocalAccountingClient> LocalInvoiceAsync(MainWindowViewModel shell, string reference, bool post = true)
    {
        // The validated file header supplies the company guid, name and local owner role the
        // client needs.
        var header = LocalCompanyFileDatabase.ValidateCompanyFile(Demo).Header!;
        var organisationId = new OrganisationId(header.CompanyGuid);
        // The demo seed user acts as an active member with the file's owner role, so the client
        // may create and post.
        var membership = new OrganisationMembership(organisationId, JalsavoDemoSeed.UserId, header.LocalOwnerRole, OrganisationMembershipStatus.Active);
        var client = new LocalAccountingClient(
            new SqliteJalsavoStore(Demo, new Organisation(organisationId, header.CompanyName), membership),
            header.CompanyGuid, JalsavoDemoSeed.UserId.Value, header.CompanyName);
        // Two lines at 10% on account 200: 1 x 100 and 2 x 50, each 100 before tax and 10 tax, so
        // the invoice totals 220.
        var draft = await client.CreateDraftAsync(new CreateDraftAccountingDocumentCommand(client.OrganisationId, client.ActorUserId,
            "SalesInvoice", Customer.ContactId, reference, "AUD", [new("Consulting", "200", 1m, 100m, 10m), new("Support", "200", 2m, 50m, 10m)]));
        // Posting is optional; an unposted invoice stays a draft, which the void test relies on.
        if (post)
        {
            await client.PostDraftAsync(new PostDraftAccountingDocumentCommand(client.OrganisationId, draft.DraftId, client.ActorUserId, draft.Revision));
        }

        // Leaves and re-enters Sales, then selects the new row by reference; Single throws if the
        // list lacks it, so the shell must see the invoice written outside it.
        shell.SetCurrentSection("Dashboard");
        shell.SetCurrentSection("Sales");
        shell.SelectedWorkItemRow = shell.GetSectionRows("Sales").Single(row => row.Reference == reference);
        return client;
    }

    [AvaloniaFact]
    public void J9_EachDocumentListBrowsesAndAnInvoiceOpensWithItsTabs()
    {
        var (window, shell) = OpenDemo();
        var documents = shell.DocumentWorkspace;
        // Every document list shares the document workspace, and each shows the first 12 rows of
        // its section as its first page.
        foreach (var key in new[] { "Sales", "Sales:Quotes", "Sales:Credit Notes", "Sales:Recurring Invoices", "Purchases", "Purchases:Purchase Orders", "Purchases:Supplier Credits", "Purchases:Recurring Bills" })
        {
            shell.SetCurrentSection(key);
            Assert.True(documents.IsVisible, key);
            Assert.Equal(shell.GetSectionRows(key).Take(12), shell.CurrentSectionPageRows);
        }

        shell.SetCurrentSection("Sales");
        Assert.True(window.GetVisualDescendants().OfType<DocumentDetailWorkspaceView>().Single().IsEffectivelyVisible);
        var row = shell.CurrentSectionPageRows[0];
        shell.SelectedWorkItemRow = row;
        // The imported source document is looked up by the same reference, giving expected totals
        // and lines.
        var invoice = DemoAccountingWorkspace.BuildSalesInvoiceSourceDocuments()[row.Reference];
        Assert.Equal(row.Reference, documents.Title);
        Assert.Equal("Imported evidence · Read only", documents.Provenance!.Label);
        Assert.Contains(documents.DetailRows, detail => detail.Label == "Total" && detail.Value == invoice.Total);
        Assert.Equal(invoice.Lines, documents.Lines);

        documents.SelectTabCommand.Execute(documents.Tabs.Single(tab => tab.Name == "Lines"));
        Assert.True(documents.IsLinesVisible);
        Assert.False(documents.IsDetailsVisible);
        Assert.Contains(documents.Tabs, tab => tab.Name == "Lines" && tab.IsSelected);

        shell.SetCurrentSection("Sales:Credit Notes");
        shell.SelectedWorkItemRow = shell.CurrentSectionPageRows[0];
        Assert.Equal("Returned - A4 copy paper (damaged)", Assert.Single(documents.Lines).Description);
        // Expected details of the demo's first credit note, in display order.
        Assert.Equal([("Credit Note Number", "CN-0001"), ("Contact Name", "Tern Harbour Cafe"), ("Date", "08/05/2026"), ("Status", "Paid"), ("Currency Code", "AUD"), ("Sub Total", "$90.00"), ("Total Tax", "$9.00"), ("Total", "$99.00"), ("Remaining Credit", "$0.00")],
            documents.DetailRows.Select(detail => (detail.Label, detail.Value)));
        // On the credit notes list the primary action starts a new credit note draft.
        shell.RunPrimaryActionCommand.Execute(null);
        Assert.StartsWith("New Credit Note: ", shell.DraftWorkflowStatus);
        shell.SetCurrentSection("Sales");
        shell.SelectedDocumentStatusFilter = row.SelectorStatus;
        // The status filter keeps only rows whose status contains the chosen status, ignoring
        // case.
        Assert.All(shell.CurrentSectionPageRows, item => Assert.Contains(row.SelectorStatus, item.Status, StringComparison.OrdinalIgnoreCase));
        shell.SetCurrentSection("Dashboard");
        Assert.False(documents.IsVisible);
    }

    [AvaloniaFact]
    public async Task J11_APostedInvoiceIsVoidedOnceAndItsPostingReversed()
    {
        var (_, shell) = OpenDemo();
        var client = await LocalInvoiceAsync(shell, "INV-L1");
        // Only a posted local document can be voided, and this one is.
        Assert.True(shell.CanVoidSelectedDocument);
        Assert.Equal("Posted in Jalsavo", shell.DocumentWorkspace.Provenance!.Label);
        Assert.Equal("Local", shell.DocumentWorkspace.StatusText);
        Assert.Contains(shell.DocumentWorkspace.TimelineRows, item => item.Description.Contains("Posted"));

        await shell.VoidSelectedDocumentCommand.ExecuteAsync(null);

        // The message names the reversal journal's number, which varies, hence a pattern.
        Assert.Matches(@"^Voided INV-L1 with reversal journal \d+; settlement is Voided\.$", shell.DraftWorkflowStatus);
        Assert.Equal("Voided", shell.GetSectionRows("Sales").Single(row => row.Reference == "INV-L1").Status);
        Assert.Equal("Posted in Jalsavo", shell.DocumentWorkspace.Provenance!.Label);
        // Voiding adds exactly one ledger entry that reverses another.
        Assert.Single(await client.ListLedgerEntriesAsync(), entry => entry.ReversesLedgerEntryId is not null);
        // After the reversal every trial balance row nets to zero.
        Assert.All((await client.BuildTrialBalanceAsync()).Rows, balance => Assert.Equal(0m, balance.NetAmount));
        // A second void is refused because the document is no longer posted.
        await shell.VoidSelectedDocumentCommand.ExecuteAsync(null);
        Assert.Equal("Only a posted local document can be voided.", shell.DraftWorkflowStatus);

        // An unposted draft cannot be voided and keeps its Draft status.
        await LocalInvoiceAsync(shell, "INV-D1", post: false);
        Assert.False(shell.CanVoidSelectedDocument);
        await shell.VoidSelectedDocumentCommand.ExecuteAsync(null);
        Assert.Equal("Only a posted local document can be voided.", shell.DraftWorkflowStatus);
        Assert.Equal("Draft", shell.GetSectionRows("Sales").Single(row => row.Reference == "INV-D1").Status);
    }

    [AvaloniaFact]
    public async Task J11_ACreditNoteAndAWriteOffSettleAnInvoiceAndTheWriteOffsExportAsCsv()
    {
        var (_, shell) = OpenDemo();
        var client = await LocalInvoiceAsync(shell, "INV-L2");
        await shell.CreateCreditNoteForSelectedDocumentCommand.ExecuteAsync(null);
        // Without an amount no credit note is recorded.
        Assert.Equal("Enter the credit note amount.", shell.DraftWorkflowStatus);

        shell.CreditNoteAmountText = "20";
        await shell.CreateCreditNoteForSelectedDocumentCommand.ExecuteAsync(null);
        // A 20 credit leaves 200 of the 220 due, so the invoice is part-settled.
        Assert.Equal("CreditNote of 20.00 recorded on INV-L2; settlement is PartSettled.", shell.DraftWorkflowStatus);

        var row = Assert.Single(shell.DocumentWorkspace.WriteOffRows);
        // The remaining 200 is offered for write-off against the 220 original.
        Assert.Equal(("220.00", "200.00"), (row.OriginalAmountDisplay, row.WriteOffAmount));
        row.IsWrittenOff = true;
        var csv = Path.Combine(_folder, "write-offs.csv");
        shell.SaveWriteOffCsvPickerHandlerAsync = _ => Task.FromResult<string?>(csv);
        // The CSV is exported before the write-off, which empties WriteOffRows as asserted below.
        await shell.WriteOffExportCsvCommand.ExecuteAsync(null);
        await shell.WriteOffSelectedBalancesCommand.ExecuteAsync(null);

        Assert.Equal("WriteOff of 200.00 recorded on INV-L2; settlement is WrittenOff.", shell.DraftWorkflowStatus);
        Assert.Empty(shell.DocumentWorkspace.WriteOffRows);
        // One correction of each type, sorted so the order is fixed.
        Assert.Equal(["CreditNote", "WriteOff"], (await client.ListCorrectionsAsync()).Select(item => item.CorrectionType).Order());
        Assert.Equal(0m, (await client.BuildTrialBalanceAsync()).Variance);
        Assert.Equal("0.00", shell.GetSectionRows("Ledger:Trial Balance").Single(item => item.Reference == "610 (posted)").Amount);
        // Header and one row: number, contact, original 220.00 and written-off 200.00.
        Assert.Equal(["Number,Contact,Original amount,Write-off amount", $"INV-L2,{Customer.Name},220.00,200.00"], File.ReadAllLines(csv));
        shell.CreditNoteAmountText = "5";
        await shell.CreateCreditNoteForSelectedDocumentCommand.ExecuteAsync(null);
        // Nothing remains due, so even a 5 credit is rejected.
        Assert.Equal("Correction amount must be greater than zero and cannot exceed the document amount due.", shell.DraftWorkflowStatus);
        // Reopening from disk shows the local postings persisted as journal entries with Local
        // status.
        shell.OpenCompanyFileAtPath(Demo, true);
        Assert.Equal(3, shell.GetSectionRows("Ledger:Journal Entries").Count(item => item.SourceStatus == "Local"));
        shell.SetCurrentSection("Ledger:Journal Entries");
        shell.SelectedWorkItemRow = shell.GetSectionRows("Ledger:Journal Entries").Single(item => item.Type == "WriteOff");
        // Local corrections open in the ledger as read-only posted entries.
        Assert.Equal("Posted in Jalsavo · Read only", shell.LedgerWorkspace.SelectedAuthority);
    }

    [AvaloniaFact]
    public async Task J11_ACreditNoteRaisedOnAPostedInvoiceIsListedUnderCreditNotes()
    {
        var (_, shell) = OpenDemo();
        await LocalInvoiceAsync(shell, "INV-L3");
        shell.CreditNoteAmountText = "100";
        // A 100 credit against the 220 invoice.
        await shell.CreateCreditNoteForSelectedDocumentCommand.ExecuteAsync(null);

        shell.SetCurrentSection("Sales:Credit Notes");
        // The local credit note appears under sales credit notes as "Credit INV-L3", and not under
        // supplier credits.
        var note = Assert.Single(shell.CurrentSectionPageRows, row => row.RowReferenceDisplay == "Credit INV-L3");
        shell.SelectedWorkItemRow = note;
        Assert.Equal((Customer.Name, "100.00", "Posted in Jalsavo"), (note.Name, note.Amount, shell.DocumentWorkspace.Provenance!.Label));
        // A local credit note shows only these five detail rows.
        Assert.Equal(["Reference", "Contact Name", "Type", "Amount", "Status"], shell.DocumentWorkspace.DetailRows.Select(detail => detail.Label));
        shell.SetCurrentSection("Purchases:Supplier Credits");
        Assert.DoesNotContain(shell.CurrentSectionPageRows, row => row.RowReferenceDisplay == "Credit INV-L3");
    }

    [AvaloniaFact]
    public async Task APostedInvoiceShowsItsCustomerInItsRowHeaderAndDetailsAndItsLineAmountsBeforeTax()
    {
        var (_, shell) = OpenDemo();
        await LocalInvoiceAsync(shell, "INV-L4");

        var documents = shell.DocumentWorkspace;
        Assert.Equal(Customer.Name, documents.Row!.Name);
        Assert.StartsWith(Customer.Name + " · ", documents.Subtitle);
        Assert.Contains(documents.DetailRows, detail => detail.Label == "Contact Name" && detail.Value == Customer.Name);
        // Line amounts are shown before tax: the 2 x 50 line reads 100.00, with 10.00 tax each.
        Assert.Equal([("100.00", "10.00"), ("100.00", "10.00")], documents.Lines.Select(line => (line.LineAmount, line.TaxAmount)));
    }
}
