/*
 * Drives the invoice and bill draft editor through `MainWindowViewModel` in a headless Avalonia
 * window, starting from the demo company. `OpenEditor` shows the window, opens the demo company,
 * picks a section and runs its primary action to open the draft modal. Each test then fills the
 * draft through the shell's selection and `Draft*` properties, adds lines and checks the totals.
 * Depending on the test, it then checks the preview, the saved PDF, the posted journal and the
 * trial balance rows, or the refusal messages. The constructor sets the company file key
 * environment variable before any company is opened, and `Dispose` removes the temporary folder.
 */
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.App.ViewModels;
using Jalsavo.App.Views;
using Jalsavo.Tests.Persistence;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Tests.DraftEditor;

public sealed class DraftEditorTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-editor-").FullName;

    /// <summary>
    /// The key must be in the environment before `OpenDemoCompanyCommand` opens the company file,
    /// so it is set per test instance in the constructor.
    /// </summary>
    public DraftEditorTests() => Environment.SetEnvironmentVariable("JALSAVO_COMPANY_FILE_KEY", CompanyFileTests.Key);

    public void Dispose()
    {
        // Pooled SQLite connections are released before the recursive delete, so they no longer
        // hold the company files inside the folder.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The demo company in the shown window, with the editor opened by the section's primary action.
    /// </summary>
    private MainWindowViewModel OpenEditor(string section)
    {
        var shell = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        // The commands below run against a window that has been shown with the shell as its
        // `DataContext`.
        new MainWindow { DataContext = shell }.Show();
        shell.OpenDemoCompanyCommand.Execute(null);
        shell.SetCurrentSection(section);
        shell.RunPrimaryActionCommand.Execute(null);
        // Every test depends on the primary action opening the draft modal, so the helper fails
        // here if it does not.
        Assert.True(shell.IsInvoiceDraftModalOpen);
        return shell;
    }

    /// <summary>
    /// Sets the three draft fields as text, as the UI would, then runs the add command, which reads
    /// them into a new line.
    /// </summary>
    private static void AddLine(MainWindowViewModel shell, string description, string quantity, string unit)
    {
        (shell.DraftDescription, shell.DraftQuantity, shell.DraftUnitAmount) = (description, quantity, unit);
        shell.AddInvoiceDraftLineCommand.Execute(null);
    }

    /// <summary>
    /// The casts make the test await the command's completion; a command that is not an
    /// `IAsyncRelayCommand` throws `InvalidCastException` here.
    /// </summary>
    private static Task Run(IRelayCommand command) => ((IAsyncRelayCommand)command).ExecuteAsync(null);

    /// <summary>
    /// Finds the one trial balance row whose `Reference` is the account code followed by "
    /// (posted)"; `Assert.Single` fails if there is no such row or more than one.
    /// </summary>
    private static WorkItemRowViewModel Balance(MainWindowViewModel shell, string account) =>
        Assert.Single(shell.GetSectionRows("Ledger:Trial Balance"), row => row.Reference == account + " (posted)");

    [AvaloniaFact]
    public async Task J10_AnInvoiceWithTwoLinesIsTotalledPreviewedSavedAsPdfAndPostedIntoTheLedger()
    {
        var shell = OpenEditor("Sales:Invoices");
        Assert.Equal(("New invoice", "200", "OUTPUT"), (shell.InvoiceEditorTitle, shell.SelectedInvoiceAccount?.Code, shell.SelectedInvoiceTaxRate?.TaxType));
        shell.SelectedInvoiceCustomer = shell.InvoiceDraftCatalog.Customers[0];
        shell.DraftReference = "Site visit";
        AddLine(shell, "Site survey", "2", "150");
        AddLine(shell, "Courier fee", "1", "45");
        // Worked through: 2 × 150 + 1 × 45 = 345.00 subtotal, tax 34.50 (10% of 345.00) and total
        // 379.50.
        Assert.Equal(("345.00", "34.50", "379.50"), (shell.InvoiceDraftSubtotal, shell.InvoiceDraftTaxTotal, shell.InvoiceDraftTotal));

        shell.PreviewInvoiceDraftCommand.Execute(null);
        var preview = shell.SelectedInvoiceRenderPreview!;
        Assert.True(shell.IsInvoiceRenderPreviewOpen);
        Assert.Equal(("Site visit", shell.InvoiceDraftCatalog.Customers[0].Name, "379.50", 2), (preview.InvoiceNumber, preview.CustomerName, preview.Total, preview.Lines.Count));

        var path = Path.Combine(_folder, "invoice.pdf");
        // Replaces the save dialog: the handler writes the rendered bytes to a known path and
        // reports success, so the status joins that path with the handler's message.
        shell.SaveRenderedInvoiceFileHandlerAsync = async request =>
        {
            await File.WriteAllBytesAsync(path, request.Bytes);
            return new RenderedInvoiceFileResult(true, false, path, "Saved.");
        };
        await Run(shell.SaveRenderedInvoiceFileCommand);
        // A PDF file starts with the ASCII header "%PDF", which confirms that the saved bytes are
        // a rendered PDF.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path)));
        Assert.Equal($"Saved {path}. Saved.", shell.InvoiceRenderStatus);

        await Run(shell.PostInvoiceDraftCommand);
        Assert.False(shell.IsInvoiceEditorEditable);
        var journal = Assert.Single(shell.GetSectionRows("Ledger:Journal Entries"), row => row.Reference.StartsWith("JNL-"));
        Assert.Equal(("Sales Invoice", "379.50"), (journal.Type, journal.Amount));
        Assert.Equal($"Posted {journal.Name} as {journal.Reference}.", shell.InvoiceDraftValidationStatus);
        // In these rows the debit shows in `AmountPaid` and the credit in `AmountDue`: receivable
        // 610 takes 379.50 as a debit, sales 200 takes 345.00 as a credit and tax 820 takes 34.50
        // as a credit.
        Assert.Equal("379.50", Balance(shell, "610").AmountPaid);
        Assert.Equal("345.00", Balance(shell, "200").AmountDue);
        Assert.Equal("34.50", Balance(shell, "820").AmountDue);
        Assert.Contains(shell.GetSectionRows("Sales"), row => row.Reference == "Site visit" && row.Status == "Posted");
    }

    [AvaloniaFact]
    public async Task ABillWithTaxInclusivePricesPostsToPayablesAndInputTax()
    {
        var shell = OpenEditor("Purchases:Bills");
        Assert.Equal(("New bill", "Supplier", "INPUT"), (shell.InvoiceEditorTitle, shell.InvoiceContactLabel, shell.SelectedInvoiceTaxRate?.TaxType));
        shell.SelectedInvoiceCustomer = shell.InvoiceDraftCatalog.Customers[^1];
        shell.SelectedInvoiceAccount = shell.InvoiceDraftCatalog.Accounts[0];
        // Option index 1 makes line amounts tax-inclusive: 2 × 55 = 110.00 gross splits into
        // 100.00 net and 10.00 tax.
        shell.SelectedLineAmountType = shell.LineAmountTypeOptions[1];
        AddLine(shell, "Stationery", "2", "55");
        Assert.Equal(("100.00", "10.00", "110.00"), (shell.InvoiceDraftSubtotal, shell.InvoiceDraftTaxTotal, shell.InvoiceDraftTotal));

        await Run(shell.PostInvoiceDraftCommand);
        // The bill credits payables 800 with 110.00 and debits input tax 820 with 10.00 and the
        // chosen account with the 100.00 net.
        Assert.Equal("110.00", Balance(shell, "800").AmountDue);
        Assert.Equal("10.00", Balance(shell, "820").AmountPaid);
        Assert.Equal("100.00", Balance(shell, shell.InvoiceDraftCatalog.Accounts[0].Code).AmountPaid);
    }

    [AvaloniaFact]
    public async Task AnInvoiceWithoutContactOrLinesIsRefusedAndNothingPosts()
    {
        var shell = OpenEditor("Sales");
        // A line with an empty description is refused when it is added, so the draft stays with no
        // lines.
        AddLine(shell, "", "1", "10");
        Assert.Equal("A line needs a description, an account and a quantity.", shell.InvoiceDraftValidationStatus);

        // Posting checks the customer before the lines. Once a customer is set, saving the PDF and
        // posting both stop at the missing lines.
        await Run(shell.PostInvoiceDraftCommand);
        Assert.Equal("Select the customer for this invoice.", shell.InvoiceDraftValidationStatus);
        shell.SelectedInvoiceCustomer = shell.InvoiceDraftCatalog.Customers[0];
        await Run(shell.SaveRenderedInvoiceFileCommand);
        Assert.Equal("Add at least one line to this invoice.", shell.InvoiceDraftValidationStatus);
        await Run(shell.PostInvoiceDraftCommand);
        Assert.Equal("Add at least one line to this invoice.", shell.InvoiceDraftValidationStatus);
        Assert.True(shell.IsInvoiceEditorEditable);
        // The refused attempts leave the editor editable and add no `JNL-` journal.
        Assert.DoesNotContain(shell.GetSectionRows("Ledger:Journal Entries"), row => row.Reference.StartsWith("JNL-"));
    }
}
