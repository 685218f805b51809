/*
 * Drives the payroll workspace of the main window view model: the employee register, the employee
 * detail and its editor, notes and review, masked values with their audit events, and payslip, pay
 * run and bank account details. Most tests run over the demo company, and some over a company file
 * built from payroll snapshots. Some tests also render PayrollWorkspaceView in a headless window
 * to check what the bound controls show. Saved overlays and audit events are read back straight
 * from the company file through LocalCompanyFileDatabase. The constructor puts the company file
 * key in the environment, and Dispose clears SQLite pools before deleting the temporary folder.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Jalsavo.App.ViewModels;
using Jalsavo.App.Views;
using Jalsavo.Application;
using Jalsavo.Persistence.Sqlite;
using Jalsavo.Tests.Persistence;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Tests.Payroll;

public sealed class PayrollWorkspaceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-payroll-").FullName;

    public PayrollWorkspaceTests() => Environment.SetEnvironmentVariable("JALSAVO_COMPANY_FILE_KEY", CompanyFileTests.Key);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Each call uses the same demo file path in the test folder, so a second call sees what an
    /// earlier one saved.
    /// </summary>
    private MainWindowViewModel OpenDemo(string section)
    {
        var viewModel = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        viewModel.OpenDemoCompanyCommand.Execute(null);
        viewModel.SetCurrentSection(section);
        return viewModel;
    }

    /// <summary>
    /// Opens the first row of the current register page through the view model alone, with no view
    /// shown.
    /// </summary>
    private static WorkItemRowViewModel OpenFirstRow(MainWindowViewModel viewModel)
    {
        var row = viewModel.Payroll.RegisterPageRows[0];
        viewModel.OpenPayrollReferenceCommand.Execute(row);
        return row;
    }

    /// <summary>
    /// Opens the first register row as the window does: the register list selects it, then it opens.
    /// </summary>
    private static (Window Window, WorkItemRowViewModel Row) OpenFirstRowInTheView(MainWindowViewModel viewModel)
    {
        var window = new Window { Content = new PayrollWorkspaceView { DataContext = viewModel.Payroll } };
        window.Show();
        var row = viewModel.Payroll.RegisterPageRows[0];
        viewModel.Payroll.RegisterSelectedRow = row;
        viewModel.OpenPayrollReferenceCommand.Execute(row);
        window.UpdateLayout();
        return (window, row);
    }

    /// <summary>
    /// Returns the display text of the current section's detail metric with this label; Single
    /// throws when none or several match.
    /// </summary>
    private static string Metric(MainWindowViewModel viewModel, string label) =>
        viewModel.CurrentSection!.DetailMetrics.Single(metric => metric.Label == label).DisplayValue;

    /// <summary>
    /// Reads the demo organisation's employee overlays straight from the company file, bypassing
    /// the view model.
    /// </summary>
    private IReadOnlyList<LocalPayrollEmployeeOverlayRecord> SavedOverlays()
    {
        using var database = new LocalCompanyFileDatabase(Path.Combine(_folder, "demo.jalsavo"));
        return database.LoadPayrollEmployeeOverlays(JalsavoDemoSeed.OrganisationId.Value);
    }

    [AvaloniaFact]
    public void J17_TheRegisterListsSearchesAndPagesEmployees()
    {
        var viewModel = OpenDemo("Payroll:Employees");
        var payroll = viewModel.Payroll;

        Assert.True(payroll.IsRegisterVisible);
        Assert.NotEmpty(payroll.RegisterPageRows);
        var name = payroll.RegisterPageRows[0].Name;
        payroll.RegisterSearchText = name;
        // Searching by an employee's name keeps only rows that match it under the main window's
        // own search rule.
        Assert.All(payroll.RegisterPageRows, row => Assert.True(MainWindowViewModel.RowMatchesSearchText(row, name)));
        payroll.RegisterSearchText = "no employee has this name";
        Assert.Empty(payroll.RegisterPageRows);
        payroll.RegisterSearchText = string.Empty;
        // Paging is checked only when the register has more than one page; otherwise the test ends
        // after the search checks.
        if (payroll.CanNextRegisterPage)
        {
            var first = payroll.RegisterPageRows[0];
            payroll.NextRegisterPageCommand.Execute(null);
            Assert.NotEqual(first, payroll.RegisterPageRows[0]);
        }
    }

    [AvaloniaFact]
    public void J17_AnEmployeeOpensIsEditedValidatedSavedAndStillThereAfterReopening()
    {
        var viewModel = OpenDemo("Payroll:Employees");
        var payroll = viewModel.Payroll;
        var row = OpenFirstRow(viewModel);
        // Opening an employee row shows the employee detail modal under that row's name.
        Assert.True(payroll.IsPayrollEmployeeDetailModalOpen);
        Assert.Equal(row.Name, payroll.PayrollEmployeeDisplayName);

        payroll.EditPayrollEmployeeCommand.Execute(null);
        Assert.True(payroll.IsPayrollEmployeeEditMode);
        payroll.PayrollEmployeeNumber = "E-100";
        payroll.PayrollEmployeeEmail = "not-an-address";
        // An invalid email blocks the save and leaves the editor open.
        payroll.SavePayrollEmployeeChangesCommand.Execute(null);
        Assert.Equal("Enter a valid employee email address.", payroll.PayrollEmployeeValidationStatus);
        Assert.True(payroll.IsPayrollEmployeeEditMode);
        payroll.PayrollEmployeeEmail = "staff@example.com";
        payroll.PayrollEmployeeDepartment = "Warehouse";
        payroll.ValidatePayrollEmployeeCommand.Execute(null);
        Assert.Equal("Payroll employee fields validated.", payroll.PayrollEmployeeValidationStatus);
        payroll.SavePayrollEmployeeChangesCommand.Execute(null);
        Assert.False(payroll.IsPayrollEmployeeEditMode);
        // After a valid save, the row records a local overlay.
        Assert.Equal(("Template recorded", "Local overlay"), (viewModel.SelectedReferenceDetailRow.LocalOperationalStatus, viewModel.SelectedReferenceDetailRow.CapabilityState));
        payroll.ClosePayrollEmployeeDetailModalCommand.Execute(null);

        // Releases pooled connections before a second view model opens the same file.
        SqliteConnection.ClearAllPools();
        var reopened = OpenDemo("Payroll:Employees");
        // The row is looked up again by reference, because the earlier row belongs to the first
        // view model.
        reopened.OpenPayrollReferenceCommand.Execute(reopened.GetSectionRows("Payroll:Employees").Single(item => item.Reference == row.Reference));
        Assert.Equal("Warehouse", reopened.Payroll.PayrollEmployeeDepartment);
        Assert.Equal("staff@example.com", reopened.Payroll.PayrollEmployeeEmail);
        Assert.True(reopened.HasPayrollEmployeeOverlay(row.Reference));
    }

    [AvaloniaFact]
    public void J17_ANoteAndReviewAreSavedAndADiscardRestoresTheImportedFields()
    {
        var viewModel = OpenDemo("Payroll:Employees");
        var payroll = viewModel.Payroll;
        var row = OpenFirstRow(viewModel);

        payroll.PayrollEmployeeNoteText = "Check leave balance";
        payroll.AddPayrollEmployeeNoteCommand.Execute(null);
        payroll.MarkPayrollEmployeeReviewedCommand.Execute(null);
        payroll.EditPayrollEmployeeCommand.Execute(null);
        payroll.PayrollEmployeeDepartment = "Sales floor";
        payroll.SavePayrollEmployeeChangesCommand.Execute(null);
        // Discarding after the save marks the saved field overlay Discarded instead of removing
        // it, while the note and review overlays stay.
        payroll.DiscardPayrollEmployeeChangesCommand.Execute(null);

        var saved = SavedOverlays();
        Assert.Contains(saved, overlay => overlay.OverlayType == "note" && overlay.PayloadJson.Contains("Check leave balance"));
        Assert.Contains(saved, overlay => overlay.OverlayType == "reviewState");
        Assert.Contains(saved, overlay => overlay.OverlayType == "editableFields" && overlay.Status == "Discarded");
        // The department shown is back to its imported value after the discard.
        Assert.NotEqual("Sales floor", payroll.PayrollEmployeeDepartment);
        Assert.Equal(row.Reference, viewModel.SelectedReferenceDetailRow.Reference);
    }

    [AvaloniaFact]
    public void J17_RevealingAMaskedValueIsAuditedAndTheEmployeeJumpsToPayslipsAndPayRuns()
    {
        var viewModel = OpenDemo("Payroll:Employees");
        var payroll = viewModel.Payroll;
        var row = OpenFirstRow(viewModel);
        // Worked reveal: the metric starts masked; after the reveal, creating the same metric
        // again shows the raw value, so the revealed state outlives the metric object.
        var metric = viewModel.CreatePayrollSensitiveMetric("Account number", "Masked", "BankPayment", "062-000 12345678");

        viewModel.RevealPayrollSensitiveMetricCommand.Execute(metric);

        // Exactly one audit event is recorded, tied to the open employee's reference.
        var reveal = Assert.Single(viewModel.PayrollSensitiveRevealEvents);
        Assert.Equal(row.Reference, reveal.Reference);
        Assert.Equal("062-000 12345678", viewModel.CreatePayrollSensitiveMetric("Account number", "Masked", "BankPayment", "062-000 12345678").DisplayValue);

        // A reveal whose audit event cannot be saved stays masked.
        using (var connection = new SqliteConnection($"Data Source={Path.Combine(_folder, "demo.jalsavo")};Pooling=False;Password={CompanyFileTests.CompanyKeyPassword()}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "create trigger RefuseAudit before insert on LocalPayrollAuditEvent begin select raise(abort, 'audit refused'); end;";
            command.ExecuteNonQuery();
        }
        var taxId = viewModel.CreatePayrollSensitiveMetric("Tax file number", "Masked", "TaxId", "123 456 789");
        // The failing audit insert surfaces as a SqliteException, and the tax id stays masked.
        Assert.Throws<SqliteException>(() => viewModel.RevealPayrollSensitiveMetricCommand.Execute(taxId));
        Assert.Equal("Masked", viewModel.CreatePayrollSensitiveMetric("Tax file number", "Masked", "TaxId", "123 456 789").DisplayValue);
        using (var database = new LocalCompanyFileDatabase(Path.Combine(_folder, "demo.jalsavo")))
        {
            // Only the first reveal's audit event is in the file.
            Assert.Single(database.LoadPayrollAuditEvents(JalsavoDemoSeed.OrganisationId.Value));
        }

        // Jumping to payslips also closes the employee detail.
        payroll.ViewPayrollEmployeePayslipsCommand.Execute(null);
        Assert.Equal("Payroll:Payslips", viewModel.CurrentSectionKey);
        Assert.False(payroll.IsPayrollEmployeeDetailModalOpen);
        payroll.ViewPayrollEmployeePayRunsCommand.Execute(null);
        Assert.Equal("Payroll:Pay Runs", viewModel.CurrentSectionKey);
    }

    [AvaloniaFact]
    public void J17_AReferenceOpensItsDetail()
    {
        var viewModel = OpenDemo("Payroll:Pay Runs");

        var row = OpenFirstRow(viewModel);

        // A pay run opens the general reference detail, not the employee detail.
        Assert.True(viewModel.IsReferenceDetailModalOpen);
        Assert.Equal(row, viewModel.SelectedReferenceDetailRow);
        Assert.NotEmpty(viewModel.CurrentSection!.DetailMetrics);
        Assert.False(viewModel.Payroll.IsPayrollEmployeeDetailModalOpen);
    }

    [AvaloniaFact]
    public void J17_ThePayrollViewsShowTheRegisterAndTheEmployee()
    {
        var viewModel = OpenDemo("Payroll:Employees");
        var window = new Window { Content = new PayrollWorkspaceView { DataContext = viewModel.Payroll } };
        window.Show();
        // Single also checks that the view holds exactly one list named PayrollRecordListBox.
        var list = window.GetVisualDescendants().OfType<ListBox>().Single(box => box.Name == "PayrollRecordListBox");
        Assert.Equal(viewModel.Payroll.RegisterPageRows.Count, list.ItemCount);

        OpenFirstRow(viewModel);
        window.UpdateLayout();

        // After opening, the employee detail view is rendered and visible.
        Assert.True(window.GetVisualDescendants().OfType<PayrollEmployeeDetailView>().Single().IsEffectivelyVisible);
    }

    /// <summary>
    /// A company file holding these payroll snapshots (entity type, id, source XML), open on its
    /// employees.
    /// </summary>
    private MainWindowViewModel OpenPayrollSnapshotCompany(params (string Type, string Id, string RawXml)[] snapshots)
    {
        // A separate company file beside the demo one, so its snapshots are the only payroll data
        // it holds.
        var path = Path.Combine(_folder, "payroll.jalsavo");
        using (var database = new LocalCompanyFileDatabase(path))
        {
            database.OpenOrCreate("Pay Co", "pay-co");
            foreach (var (type, id, rawXml) in snapshots)
            {
                // Each payload names its section as the entity type plus "s" and carries the
                // source key and the raw XML.
                var payload = System.Text.Json.JsonSerializer.Serialize(new { SectionName = type + "s", SourceKey = id, RawXml = rawXml });
                // Each snapshot gets a fresh id and a hash built from its entity id.
                database.UpsertEntitySnapshot(new(Guid.NewGuid(), "pay-co", type, id, "GardeVo/Xero", id,
                    null, DateTime.UtcNow, DateTime.UtcNow, null, "hash-" + id, payload, null, null, null));
            }
        }

        var viewModel = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        // The view model starts with the demo paths but opens the snapshot file instead, and the
        // call must report success.
        Assert.True(viewModel.OpenCompanyFileAtPath(path, false));
        viewModel.SetCurrentSection("Payroll:Employees");
        return viewModel;
    }

    [AvaloniaFact]
    public void J17_EmployeesComeFromTheCompanyFilesPayrollSnapshots()
    {
        // The root and id element names here differ from those in the other snapshot tests, and
        // the employee is still read.
        var viewModel = OpenPayrollSnapshotCompany(("PayrollEmployee", "e7",
            "<XeroPayrollEmployee><EmployeeId>e7</EmployeeId><FirstName>Zoe</FirstName><LastName>Young</LastName><EmailAddress>zoe@example.test</EmailAddress><Status>ACTIVE</Status></XeroPayrollEmployee>"));
        // The file holds one employee, so the register has exactly one row, named from its first
        // and last names.
        var row = Assert.Single(viewModel.Payroll.RegisterPageRows);
        Assert.Equal("Zoe Young", row.Name);
        viewModel.OpenPayrollReferenceCommand.Execute(row);
        // The email comes from the snapshot's EmailAddress element.
        Assert.Equal("zoe@example.test", viewModel.Payroll.PayrollEmployeeEmail);
    }

    [AvaloniaFact]
    public void J17_ADateOfBirthShowsMaskedUntilItIsRevealed()
    {
        var viewModel = OpenPayrollSnapshotCompany(("PayrollEmployee", "e7",
            "<PayrollEmployee><EmployeeID>e7</EmployeeID><FirstName>Zoe</FirstName><LastName>Young</LastName><DateOfBirth>1990-03-04T00:00:00</DateOfBirth></PayrollEmployee>"));
        OpenFirstRow(viewModel);
        DetailMetricViewModel DateOfBirth() =>
            viewModel.Payroll.PayrollEmployeeSummaryTabCards.SelectMany(card => card.Metrics).Single(metric => metric.Label == "Date of birth");

        // The date of birth shows masked until revealed, and its year appears afterwards.
        Assert.Equal("Masked by default", DateOfBirth().DisplayValue);
        viewModel.RevealPayrollSensitiveMetricCommand.Execute(DateOfBirth());
        Assert.Contains("1990", DateOfBirth().DisplayValue);
    }

    [AvaloniaFact]
    public void J17_DiscardingAnEditKeepsTheEmployeeOpen()
    {
        var viewModel = OpenDemo("Payroll:Employees");
        var payroll = viewModel.Payroll;
        var (_, row) = OpenFirstRowInTheView(viewModel);

        payroll.EditPayrollEmployeeCommand.Execute(null);
        payroll.PayrollEmployeeRole = "Temp role";
        payroll.DiscardPayrollEmployeeChangesCommand.Execute(null);

        Assert.Equal(row.Reference, viewModel.SelectedReferenceDetailRow?.Reference);
        // The discard clears the unsaved role back to the imported empty value.
        Assert.Equal(string.Empty, payroll.PayrollEmployeeRole);
        Assert.Equal(("Template recorded", row.Name), (payroll.PayrollEmployeePayTemplate, payroll.PayrollEmployeeEditorTitle));

        // Discarding the only saved edit brings the listed row back to its imported name.
        payroll.EditPayrollEmployeeCommand.Execute(null);
        payroll.PayrollEmployeeFirstName = "Morgana";
        // Worked: one saved change of first name followed by a discard leaves the listed row with
        // its imported name and zero local overlays.
        payroll.SavePayrollEmployeeChangesCommand.Execute(null);
        payroll.EditPayrollEmployeeCommand.Execute(null);
        payroll.DiscardPayrollEmployeeChangesCommand.Execute(null);
        Assert.Equal((row.Name, 0), (viewModel.GetSectionRows("Payroll:Employees")[0].Name, viewModel.GetSectionRows("Payroll:Employees")[0].LocalOverlayCount));
    }

    [AvaloniaFact]
    public void J17_AnAddedNoteShowsWithTheEmployeesActivityAndTheBoxEmpties()
    {
        var viewModel = OpenDemo("Payroll:Employees");
        var (window, _) = OpenFirstRowInTheView(viewModel);
        viewModel.Payroll.PayrollEmployeeNoteText = "Check leave balance";

        viewModel.Payroll.AddPayrollEmployeeNoteCommand.Execute(null);
        window.UpdateLayout();

        // The note box empties once the note is added, and the note text appears in a rendered
        // TextBlock.
        Assert.Equal(string.Empty, viewModel.Payroll.PayrollEmployeeNoteText);
        Assert.Contains("Check leave balance", window.GetVisualDescendants().OfType<TextBlock>().Select(block => block.Text));
    }

    [AvaloniaFact]
    public void J17_AfterSavingAnEmployeeTheNextActionIsTaken()
    {
        var viewModel = OpenDemo("Payroll:Employees");
        var payroll = viewModel.Payroll;
        OpenFirstRowInTheView(viewModel);
        payroll.EditPayrollEmployeeCommand.Execute(null);
        payroll.PayrollEmployeeDepartment = "Warehouse";
        payroll.SavePayrollEmployeeChangesCommand.Execute(null);

        payroll.PayrollEmployeeNoteText = "Check leave balance";
        // Adding a note right after a save still writes a note overlay.
        payroll.AddPayrollEmployeeNoteCommand.Execute(null);

        Assert.Contains(SavedOverlays(), overlay => overlay.OverlayType == "note");
    }

    [AvaloniaFact]
    public void J17_ARevealedAccountNumberAndItsAuditEventShowInTheEmployeeDetail()
    {
        var viewModel = OpenPayrollSnapshotCompany(
            ("PayrollEmployee", "e7", "<PayrollEmployee><EmployeeID>e7</EmployeeID><FirstName>Zoe</FirstName><LastName>Young</LastName></PayrollEmployee>"),
            ("PayrollEmployeeBankAccount", "b7", "<PayrollEmployeeBankAccount><EmployeeID>e7</EmployeeID><AccountName>Zoe Young</AccountName><BSB>062000</BSB><AccountNumber>10458821</AccountNumber></PayrollEmployeeBankAccount>"));
        var (window, _) = OpenFirstRowInTheView(viewModel);
        // Finds the reveal button bound to the account number metric; IsEffectivelyVisible skips
        // copies in hidden parts of the view.
        var reveal = window.GetVisualDescendants().OfType<Button>()
            .Single(button => button.IsEffectivelyVisible && button.CommandParameter is DetailMetricViewModel { Label: "Account number" });

        // Runs the button's command with its own parameter, as a click would.
        reveal.Command!.Execute(reveal.CommandParameter);
        window.UpdateLayout();

        var shown = window.GetVisualDescendants().OfType<TextBlock>().Select(block => block.Text ?? string.Empty).ToList();
        Assert.Contains("10458821", shown);
        // The audit event shows in the detail as a line starting with its type and field name.
        Assert.Contains(shown, text => text.StartsWith("PayrollSensitiveFieldReveal: Account number for "));
    }

    [AvaloniaFact]
    public void J17_ABankAccountShowsItsSplitAndPaymentMethodApartFromItsBsb()
    {
        var viewModel = OpenDemo("Payroll:Bank Accounts");
        var row = OpenFirstRow(viewModel);

        // The BSB metric reads the row's SentState and the split reads its Status, while the
        // payment method here is Bank transfer.
        Assert.Equal((row.SentState, row.Status, "Bank transfer"), (Metric(viewModel, "BSB"), Metric(viewModel, "Payment split"), Metric(viewModel, "Payment method")));
    }

    [Fact]
    public void J17_WholeUnitsPerWeekKeepTheirZeros()
    {
        // Swaps the demo's units per week of 38.00 for a whole 40 in the raw XML before importing
        // it.
        var raw = DemoAccountingWorkspace.ReadDemoBackupRawXml().Replace("<NumberOfUnitsPerWeek>38.00</NumberOfUnitsPerWeek>", "<NumberOfUnitsPerWeek>40</NumberOfUnitsPerWeek>");
        var sections = DemoAccountingWorkspace.BuildSections(DemoAccountingWorkspace.LoadImportResultFromRawXml(raw, "units.xml", "x"));

        // Every salary and wages row must show 40 intact, with its trailing zero kept.
        Assert.All(sections["Payroll:Salary & Wages"].Rows, row => Assert.Equal("40 units/week", row.LocalOperationalStatus));
    }

    [AvaloniaFact]
    public void J17_PayslipAndPayRunDetailsShowEachValueUnderItsName()
    {
        var viewModel = OpenDemo("Payroll:Payslips");
        // Picks the payslip row whose Type holds the employee name used here, and checks its pay
        // run and super metrics.
        viewModel.OpenPayrollReferenceCommand.Execute(viewModel.Payroll.RegisterPageRows.Single(row => row.Type == "Morgan Hale"));
        Assert.Equal(("9b577afb", "$402.50"), (Metric(viewModel, "Pay run"), Metric(viewModel, "Super")));

        viewModel.SetCurrentSection("Payroll:Pay Runs");
        // Opens the first pay run and checks its tax and payment date metrics.
        viewModel.OpenPayrollReferenceCommand.Execute(viewModel.Payroll.RegisterPageRows[0]);
        Assert.Equal(("$1,100.00", "15/05/2026"), (Metric(viewModel, "Tax"), Metric(viewModel, "Payment date")));
    }
}
