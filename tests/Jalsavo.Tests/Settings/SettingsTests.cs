/*
 * Drives the Settings workspace through the main window view model on a newly created empty
 * company named Acme. Each test creates that company in a temporary folder, with the save dialog
 * replaced by a handler, and shows a separate settings view bound to the shell's settings
 * workspace. The tests check what reaches the screen, the saved company file and the recent list.
 * Later checks either read the file back after closing the company or build a second shell over
 * the same recent list to act as a restart.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Jalsavo.App.ViewModels;
using Jalsavo.App.Views;
using Jalsavo.Persistence.Sqlite;
using Jalsavo.Tests.Persistence;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Tests.Settings;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// This per-instance folder holds the recent list, the company file and the logo, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-settings-").FullName;

    /// <summary>
    /// Sets the company file key in the process environment before any company is created.
    /// </summary>
    public SettingsTests() => Environment.SetEnvironmentVariable("JALSAVO_COMPANY_FILE_KEY", CompanyFileTests.Key);

    public void Dispose()
    {
        // Clearing SQLite pools releases open handles on the company file so the recursive delete
        // can succeed.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The shell on an open company, with the Settings view shown over its Settings workspace.
    /// </summary>
    private async Task<(MainWindowViewModel ViewModel, SettingsWorkspaceView View)> OpenSettings(string page = "Settings:Company")
    {
        var path = Path.Combine(_folder, "acme.jalsavo");
        var viewModel = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        viewModel.SaveCompanyFilePickerHandlerAsync = _ => Task.FromResult<string?>(path);
        viewModel.NewCompanyOrganisationName = "Acme";
        // CreateEmptyCompany asks the save handler for the path, then creates Acme there and opens
        // it.
        await viewModel.CreateEmptyCompanyCommand.ExecuteAsync(null);
        // The view sits in its own shown window so its controls exist for visual-tree searches and
        // button clicks.
        var view = new SettingsWorkspaceView { DataContext = viewModel.SettingsWorkspace };
        new Window { Content = view }.Show();
        viewModel.SetCurrentSection(page);
        return (viewModel, view);
    }

    [AvaloniaFact]
    public async Task J19_SettingsOpensOnTheCompanyPage()
    {
        var (viewModel, _) = await OpenSettings();

        Assert.True(viewModel.SettingsWorkspace.IsVisible && viewModel.SettingsWorkspace.IsCompanyPage);
        Assert.Equal("Company settings", viewModel.SettingsWorkspace.HeaderTitle);
        Assert.Equal("Company identity", viewModel.SettingsWorkspace.Sections[0].Title);
        Assert.Equal("Acme", viewModel.CompanyNameDraft);
    }

    [AvaloniaFact]
    public async Task J19_AProfileSavedInSettingsReachesTheHeaderTheRecentListAndTheReopenedCompany()
    {
        var (viewModel, _) = await OpenSettings();

        viewModel.CompanyNameDraft = "Acme Trading";
        viewModel.CompanyCountryRegionDraft = "NZ";
        // The lower-case currency is stored upper-cased, and the out-of-range year-start month 13
        // is saved as 7, as the header check below expects.
        viewModel.CompanyBaseCurrencyDraft = "nzd";
        viewModel.CompanyFinancialYearStartDraft = "13";
        viewModel.SaveCompanyProfileCommand.Execute(null);
        Assert.Equal("Acme Trading", viewModel.InvoiceTemplateDesignerPreview!.CompanyName);
        // Closing the company lets the header be validated straight from the file.
        viewModel.CloseCompanyCommand.Execute(null);

        var header = LocalCompanyFileDatabase.ValidateCompanyFile(Path.Combine(_folder, "acme.jalsavo")).Header!;
        Assert.Equal(("Acme Trading", "NZ", "NZD", 7), (header.CompanyName, header.CountryRegion, header.BaseCurrency, header.FinancialYearStartMonth));
        Assert.Equal("Acme Trading", viewModel.CompanyFiles.Single().Name);
        viewModel.SelectedCompanyFile = viewModel.CompanyFiles.Single();
        viewModel.OpenSelectedCompanyFileCommand.Execute(null);
        Assert.Equal("Acme Trading", viewModel.CompanyFileName);
    }

    [AvaloniaFact]
    public async Task J19_TheCompanyOverviewShowsTheOpenCompanysSavedProfile()
    {
        var (viewModel, _) = await OpenSettings();

        viewModel.CompanyNameDraft = "Kauri Studio Ltd";
        viewModel.CompanyCountryRegionDraft = "NZ";
        // A year starting in month 4 is shown as a year end on the last day of month 3.
        viewModel.CompanyFinancialYearStartDraft = "4";
        viewModel.SaveCompanyProfileCommand.Execute(null);

        var items = viewModel.SettingsWorkspace.Sections.SelectMany(group => group.Items).ToArray();
        string Value(string label) => items.First(item => item.Label == label).Value;
        // Both name fields show the saved name, and the currency stays AUD because this test saves
        // none.
        Assert.Equal(("Kauri Studio Ltd", "Kauri Studio Ltd", "NZ", "NZ (AU-GST)", "31 March", "AUD"),
            (Value("Legal name"), Value("Trading name"), Value("Country / Jurisdiction"), Value("Jurisdiction"), Value("Financial year end"), Value("Base currency")));
        // Fields with no value show a dash, and the tax basis defaults to Accrual.
        Assert.Equal(("-", "-", "-", "-", "-", "Accrual"), (Value("ABN / GST"), Value("Phone"), Value("Connected tenant"), Value("Last import"), Value("Lock dates"), Value("Tax basis")));
        Assert.Equal(["Jurisdiction: NZ", "Financial year end: 31 March", "Authority mode: Local Authoritative"], viewModel.SettingsWorkspace.StatusBadges.Select(badge => badge.Text));
        Assert.Equal("Kauri Studio Ltd", viewModel.GetSectionRows("Settings:Company").Single(row => row.Reference == "CO-PROFILE").Amount);

        // The demo company carries a connected tenant and a last import time, so those fields show
        // values instead of dashes.
        viewModel.OpenDemoCompanyCommand.Execute(null);
        viewModel.SetCurrentSection("Settings:Company");
        items = viewModel.SettingsWorkspace.Sections.SelectMany(group => group.Items).ToArray();
        Assert.Equal(("Demo Company (AU)", "27 May 2026, 02:04 AM"), (Value("Connected tenant"), Value("Last import")));
    }

    [AvaloniaFact]
    public async Task J19_APickedLogoShowsInThePreviewAndIsKeptWithTheCompanyAfterARestart()
    {
        var (viewModel, view) = await OpenSettings("Settings:Templates");
        var logo = Path.Combine(_folder, "logo.png");
        // Writes the fixed bytes to logo.png so the picker returns a real image file.
        File.WriteAllBytes(logo, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC"));

        viewModel.OpenCompanyLogoPickerHandlerAsync = () => Task.FromResult<string?>(logo);
        await viewModel.PickCompanyLogoCommand.ExecuteAsync(null);
        Assert.Contains(view.GetVisualDescendants().OfType<Image>(), image => image.IsEffectivelyVisible && image.Source is not null);

        // A second shell over the same recent list acts as a restart; its only recent entry is
        // Acme, and reopening it restores the logo path.
        var restarted = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        restarted.SelectedCompanyFile = restarted.CompanyFiles.Single();
        restarted.OpenSelectedCompanyFileCommand.Execute(null);
        Assert.Equal(logo, restarted.SettingsWorkspace.Shell.InvoiceTemplateDesignerPreview!.LogoSource);
    }

    [AvaloniaFact]
    public async Task J19_APickedLogoReachesTheDocumentProfileAndAClosedPickerChangesNothing()
    {
        var (viewModel, _) = await OpenSettings();
        // No file is written at this path; the test checks only how the chosen path is recorded.
        var logo = Path.Combine(_folder, "logo.png");

        viewModel.OpenCompanyLogoPickerHandlerAsync = () => Task.FromResult<string?>(logo);
        await viewModel.PickCompanyLogoCommand.ExecuteAsync(null);
        // A null result, as from a cancelled picker, must leave the logo as it was.
        viewModel.OpenCompanyLogoPickerHandlerAsync = () => Task.FromResult<string?>(null);
        await viewModel.PickCompanyLogoCommand.ExecuteAsync(null);

        Assert.Equal(logo, viewModel.CurrentCompanyDocumentProfile().LogoPath);
        Assert.Equal(logo, viewModel.InvoiceTemplateDesignerPreview!.LogoSource);
    }

    [AvaloniaFact]
    public async Task J19_StyleAndAccentChangeThePreviewOfEveryScenario()
    {
        var (viewModel, _) = await OpenSettings("Settings:Templates");
        Assert.True(viewModel.SettingsWorkspace.IsTemplatesPage);

        // Each scenario resets to the first template option, so the comparison always starts from
        // that template.
        foreach (var scenario in viewModel.InvoiceTemplatePreviewScenarioOptions)
        {
            viewModel.SelectedInvoiceTemplatePreviewScenario = scenario;
            viewModel.SelectedInvoiceTemplate = viewModel.InvoiceTemplateOptions[0];
            var classic = viewModel.InvoiceTemplatePreviewDocument!.ChecksumSha256;
            viewModel.SelectedInvoiceTemplate = viewModel.InvoiceTemplateOptions.Single(option => option.TemplateName == "Modern");
            var modern = viewModel.InvoiceTemplatePreviewDocument!.ChecksumSha256;
            viewModel.InvoiceTemplateAccentColor = "#AA3355";

            // The first option, Modern, and Modern with the accent must give three different
            // checksums, and the accent text must appear in the document bytes, ignoring case.
            Assert.Distinct(new[] { classic, modern, viewModel.InvoiceTemplatePreviewDocument!.ChecksumSha256 });
            Assert.Contains("#AA3355", Encoding.UTF8.GetString(viewModel.InvoiceTemplatePreviewDocument.Bytes), StringComparison.OrdinalIgnoreCase);
            Assert.Equal(("Modern", "#AA3355", "Acme"), (viewModel.InvoiceTemplateDesignerPreview!.TemplateName, viewModel.InvoiceTemplateDesignerPreview.AccentColor, viewModel.InvoiceTemplateDesignerPreview.CompanyName));
        }
    }

    [AvaloniaFact]
    public async Task J19_OpenConnectionsGoesToTheSyncConnectionsPage()
    {
        var (viewModel, view) = await OpenSettings();

        // The button is found by its content and clicked by raising its Click routed event
        // directly.
        view.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "Open connections"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Equal("Sync:Connections", viewModel.CurrentSectionKey);
        Assert.False(viewModel.SettingsWorkspace.IsVisible);
    }
}
