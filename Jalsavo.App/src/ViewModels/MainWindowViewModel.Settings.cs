/*
 * Company profile drafts are read from the open company file's header and written back to it. The
 * logo path comes from a picker handler set elsewhere on the view model. The invoice template
 * designer keeps its selections here. A change to the selected style, the accent colour, the
 * preview scenario or the logo path calls RefreshInvoiceTemplatePreview. That method merges the
 * chosen style onto its seed, puts the current company into the scenario and rebuilds the HTML
 * document, the preview text and the designer view model in one pass. The settings workspace is
 * built on first read, and building it seeds the style and scenario selections so the preview has
 * both inputs.
 */
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.Application.DocumentRendering;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Settings: the company profile saved to the company file header, the company logo and the
/// invoice template designer, whose preview renders each scenario through the invoice document
/// renderer.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// Stays null until SettingsWorkspace is first read, which is also when the default style and
    /// scenario get chosen.
    /// </summary>
    private SettingsWorkspaceViewModel? _settingsWorkspace;

    /// <summary>
    /// The three profile drafts are held as editable text so the editor can contain invalid input;
    /// SaveCompanyProfile decides what is kept.
    /// </summary>
    [ObservableProperty] private string _companyCountryRegionDraft = string.Empty;
    [ObservableProperty] private string _companyBaseCurrencyDraft = string.Empty;
    /// <summary>
    /// Holds the month exactly as typed; only a whole number from 1 to 12 replaces the stored month
    /// on save.
    /// </summary>
    [ObservableProperty] private string _companyFinancialYearStartDraft = string.Empty;
    [ObservableProperty] private string _companyLogoPath = string.Empty;
    [ObservableProperty] private InvoiceTemplateOptionViewModel? _selectedInvoiceTemplate;
    /// <summary>
    /// Overwritten with the style's own accent whenever the selected style changes, so an edit
    /// lasts only until another style is picked.
    /// </summary>
    [ObservableProperty] private string _invoiceTemplateAccentColor = string.Empty;
    [ObservableProperty] private InvoiceTemplatePreviewScenarioViewModel? _selectedInvoiceTemplatePreviewScenario;
    [ObservableProperty] private InvoiceTemplateDesignerPreviewViewModel? _invoiceTemplateDesignerPreview;
    /// <summary>
    /// Set together with the preview text and designer preview on a successful render; a failed
    /// render leaves all three at their previous values.
    /// </summary>
    [ObservableProperty] private RenderedDocument? _invoiceTemplatePreviewDocument;
    [ObservableProperty] private string _invoiceTemplatePreviewText = string.Empty;

    /// <summary>
    /// Lazily built and cached, so CreateSettingsWorkspace runs at most once per view model.
    /// </summary>
    public SettingsWorkspaceViewModel SettingsWorkspace => _settingsWorkspace ??= CreateSettingsWorkspace();

    /// <summary>
    /// Built once from the built-in catalog in catalog order; CreateSettingsWorkspace reads index
    /// 0, so the catalog needs at least one entry.
    /// </summary>
    public IReadOnlyList<InvoiceTemplateOptionViewModel> InvoiceTemplateOptions { get; } =
        InvoiceTemplateCatalog.BuiltIn.Select(ToInvoiceTemplateOption).ToArray();

    /// <summary>
    /// Also built once; index 0 becomes the default scenario.
    /// </summary>
    public IReadOnlyList<InvoiceTemplatePreviewScenarioViewModel> InvoiceTemplatePreviewScenarioOptions { get; } =
        InvoiceTemplatePreviewScenarios.BuiltIn.Select(ToInvoiceTemplatePreviewScenario).ToArray();

    /// <summary>
    /// The designer opens on the first style and the first preview scenario.
    /// </summary>
    private SettingsWorkspaceViewModel CreateSettingsWorkspace()
    {
        // The scenario is set before the style. The scenario's change handler refreshes the
        // preview, but that refresh returns early while no style is chosen. Setting the style next
        // then renders once with both inputs. The ??= keeps any selection made earlier.
        SelectedInvoiceTemplatePreviewScenario ??= InvoiceTemplatePreviewScenarioOptions[0];
        SelectedInvoiceTemplate ??= InvoiceTemplateOptions[0];
        return new SettingsWorkspaceViewModel(this);
    }

    /// <summary>
    /// The open company file's header, which holds its saved profile; null with no file open.
    /// </summary>
    internal LocalCompanyFileHeader? CompanyHeader() => _companyFileDatabase?.GetHeader();

    /// <summary>
    /// The Company settings list's profile row names the open company as its header does.
    /// </summary>
    private void ShowCompanyProfileRow()
    {
        // The profile row is found by its "CO-PROFILE" reference. If the section has no such row,
        // nothing changes.
        if (GetSectionRows("Settings:Company").FirstOrDefault(row => row.Reference == "CO-PROFILE") is { } row)
        {
            // The copy carries the company file name in its Amount column and goes back under the
            // same section key.
            InsertOrReplaceWorkItem("Settings:Company", row with { Amount = CompanyFileName });
        }
    }

    /// <summary>
    /// Fills the profile editor from the open company's header.
    /// </summary>
    internal void LoadCompanyProfileDraft()
    {
        // With no file open the drafts keep whatever they held.
        if (_companyFileDatabase is null)
        {
            return;
        }

        var header = _companyFileDatabase.GetHeader();
        CompanyNameDraft = header.CompanyName;
        CompanyCountryRegionDraft = header.CountryRegion;
        CompanyBaseCurrencyDraft = header.BaseCurrency;
        // Written with invariant digits, so a stored month of 7 shows as "7" and parses back to 7
        // on save.
        CompanyFinancialYearStartDraft = header.FinancialYearStartMonth.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes country, currency and financial year start to the header under the file's own slug,
    /// then the name through RenameCompany. Blank or out-of-range values keep the stored ones.
    /// </summary>
    [RelayCommand]
    private void SaveCompanyProfile()
    {
        if (_companyFileDatabase is null)
        {
            return;
        }

        // The header is read first so that the name, slug and tax mode pass through unchanged and
        // blank drafts can fall back to the stored values.
        var header = _companyFileDatabase.GetHeader();
        // Passing the header's own name and slug targets the open file. Example: a currency draft
        // of " aud " saves as "AUD"; a month draft of "13" or "x" keeps the stored month, while
        // "3" saves 3.
        _companyFileDatabase.OpenOrCreate(
            header.CompanyName,
            header.CompanySlug,
            SafeText(CompanyCountryRegionDraft, header.CountryRegion).Trim(),
            SafeText(CompanyBaseCurrencyDraft, header.BaseCurrency).Trim().ToUpperInvariant(),
            int.TryParse(CompanyFinancialYearStartDraft, out var month) && month is >= 1 and <= 12 ? month : header.FinancialYearStartMonth,
            header.TaxModeRegion);
        // The name goes through RenameCompany after the header write, not through this call.
        RenameCompany();
        // Reloading makes the editor show what was stored, such as the upper-cased currency or the
        // kept month.
        LoadCompanyProfileDraft();
    }

    [RelayCommand]
    private async Task PickCompanyLogoAsync()
    {
        // With no picker handler set, the path is null and nothing changes; a cancelled or blank
        // pick is ignored the same way.
        var path = OpenCompanyLogoPickerHandlerAsync is null ? null : await OpenCompanyLogoPickerHandlerAsync();
        if (!string.IsNullOrWhiteSpace(path))
        {
            // Setting the property refreshes the preview through OnCompanyLogoPathChanged. With no
            // file open, the database write is skipped but the preview still shows the new logo.
            CompanyLogoPath = path;
            _companyFileDatabase?.UpdateCompanyLogoPath(path);
        }
    }

    /// <summary>
    /// The logo path flows into CurrentCompanyDocumentProfile, so the preview is rebuilt.
    /// </summary>
    partial void OnCompanyLogoPathChanged(string value) => RefreshInvoiceTemplatePreview();

    partial void OnSelectedInvoiceTemplateChanged(InvoiceTemplateOptionViewModel? value)
    {
        // A newly chosen style brings its own accent, which the user may then change.
        InvoiceTemplateAccentColor = value?.AccentColor ?? string.Empty;
        // This refresh runs even when the new style's accent equals the old one, because the
        // accent setter raises no change for an equal value.
        RefreshInvoiceTemplatePreview();
    }

    partial void OnInvoiceTemplateAccentColorChanged(string value) => RefreshInvoiceTemplatePreview();

    partial void OnSelectedInvoiceTemplatePreviewScenarioChanged(InvoiceTemplatePreviewScenarioViewModel? value) => RefreshInvoiceTemplatePreview();

    /// <summary>
    /// The template being designed: the chosen style with the edited accent and the template
    /// fields, merged onto its built-in seed.
    /// </summary>
    public InvoiceTemplateSettings CurrentInvoiceTemplateSettings() =>
        InvoiceTemplateCatalog.MergeWithSeed(InvoiceTemplateCatalog.Find(SelectedInvoiceTemplate?.TemplateId) with
        {
            AccentColor = InvoiceTemplateAccentColor,
            ShowLineItemDiscount = InvoiceTemplateShowLineItemDiscount,
            TaxDisplayMode = InvoiceTemplateTaxDisplayMode,
            LayoutDensity = InvoiceTemplateLayoutDensity,
            FooterText = InvoiceTemplateFooterText,
            PaymentInstructions = InvoiceTemplatePaymentInstructions,
            ShowDraftWatermark = InvoiceTemplateShowDraftWatermark,
            ShowPaidStamp = InvoiceTemplateShowPaidStamp
        });

    /// <summary>
    /// The company's document profile: the default profile under the open company's name and logo.
    /// </summary>
    public CompanyDocumentProfileSettings CurrentCompanyDocumentProfile() =>
        CompanyDocumentProfileSettings.Default with
        {
            LegalName = string.IsNullOrWhiteSpace(CompanyFileName) ? CompanyDocumentProfileSettings.Default.LegalName : CompanyFileName,
            TradingName = string.IsNullOrWhiteSpace(CompanyFileName) ? CompanyDocumentProfileSettings.Default.TradingName : CompanyFileName,
            LogoPath = CompanyLogoPath
        };

    /// <summary>
    /// The company as its documents name it: the profile's legal name, address, email and tax number.
    /// </summary>
    private RenderParty CompanyRenderParty()
    {
        var profile = CurrentCompanyDocumentProfile();
        // Blank address parts are dropped, so a profile with only a country yields one address
        // line.
        return new RenderParty(
            profile.LegalName,
            new[] { profile.AddressLine1, profile.AddressLine2, profile.CityRegionPostcode, profile.Country }.Where(line => !string.IsNullOrWhiteSpace(line)).ToArray(),
            profile.Email,
            profile.TaxNumber);
    }

    /// <summary>
    /// Rebuilds all preview outputs from the current selections. It returns silently while the
    /// scenario or the style is missing. The scenario is matched by id against the built-in list.
    /// </summary>
    internal void RefreshInvoiceTemplatePreview()
    {
        var scenario = InvoiceTemplatePreviewScenarios.BuiltIn.FirstOrDefault(item => item.ScenarioId == SelectedInvoiceTemplatePreviewScenario?.ScenarioId);
        if (scenario is null || SelectedInvoiceTemplate is null)
        {
            return;
        }

        // Only format, invalid-operation and argument exceptions become an alert message; any
        // other exception propagates to the caller.
        try
        {
            var settings = CurrentInvoiceTemplateSettings();
            var profile = CurrentCompanyDocumentProfile();
            // The scenario's sample company is replaced with the open company, so every scenario
            // previews under its real name and address.
            var model = scenario.Model with { Company = CompanyRenderParty() };
            var template = InvoiceTemplateCatalog.ToLayoutTemplate(settings);
            var renderer = new InvoiceDocumentRenderer();
            InvoiceTemplatePreviewDocument = renderer.RenderHtml(model, template);
            InvoiceTemplatePreviewText = renderer.BuildPreviewText(model, template);
            InvoiceTemplateDesignerPreview = BuildInvoiceTemplateDesignerPreview(settings, profile, model);
            // Cleared only after all three outputs are set, so a message from an earlier failure
            // disappears once a render succeeds.
            InvoiceTemplatePreviewAlertMessage = string.Empty;
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException or ArgumentException)
        {
            InvoiceTemplatePreviewAlertMessage = "The preview could not be rendered: " + ex.Message;
        }
    }

    /// <summary>
    /// Flattens the settings, profile and render model into the values the designer view binds to.
    /// </summary>
    private static InvoiceTemplateDesignerPreviewViewModel BuildInvoiceTemplateDesignerPreview(
        InvoiceTemplateSettings settings,
        CompanyDocumentProfileSettings profile,
        InvoiceRenderModel model)
    {
        // For example, 1234.5 formats as the model's currency code followed by " 1,234.50", with
        // invariant separators.
        string Money(decimal amount) => model.CurrencyCode + " " + amount.ToString("N2", CultureInfo.InvariantCulture);
        // An ordinal, case-sensitive match on the template name. A name outside the seven tested
        // sets every style flag to false.
        bool Is(string name) => string.Equals(settings.TemplateName, name, StringComparison.Ordinal);
        // Takes the first letter of the first two words of the trading name, upper-cased: "north
        // harbour traders" gives "NH". RemoveEmptyEntries means word[0] always exists; an empty
        // name gives "".
        var initials = new StringBuilder();
        foreach (var word in profile.TradingName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2))
        {
            initials.Append(char.ToUpperInvariant(word[0]));
        }

        // The arguments are positional and must stay in the constructor's order. The font size is
        // 11 times FontScale, so a scale of 1.2 gives 13.2.
        return new InvoiceTemplateDesignerPreviewViewModel(
            settings.TemplateName,
            model.State.Watermark,
            settings.PrimaryColor,
            settings.SecondaryColor,
            settings.AccentColor,
            settings.FontFamily,
            (double)(11m * settings.FontScale),
            profile.LogoPath,
            initials.ToString(),
            model.Company.Name,
            string.Join(", ", model.Company.AddressLines),
            profile.TaxNumber,
            model.InvoiceNumber,
            model.IssueDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture),
            model.DueDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture),
            model.Customer.Name,
            string.Join(", ", model.Customer.AddressLines),
            Money(model.Totals.Subtotal),
            Money(model.Totals.Tax),
            Money(model.Totals.Paid),
            Money(model.Totals.Due),
            settings.PaymentInstructions,
            settings.FooterText,
            Is("Classic"),
            Is("Modern"),
            Is("Compact"),
            Is("Formal"),
            Is("Friendly"),
            Is("Ledger"),
            Is("Minimal"),
            settings.PrimaryColor,
            "#FFFFFF",
            settings.AccentColor,
            "Description",
            "Invoice number",
            !Is("Ledger") && !Is("Minimal"),
            Is("Modern") || Is("Friendly"),
            Is("Ledger"),
            Is("Minimal"),
            settings.ShowCompanyDetails,
            Is("Classic") || Is("Formal"),
            model.Lines.Select(line => new InvoiceTemplateDesignerPreviewLineViewModel(
                line.Description,
                line.Quantity.ToString("0.##", CultureInfo.InvariantCulture),
                Money(line.UnitAmount),
                Money(line.TaxAmount),
                Money(line.LineAmount))).ToArray());
    }
}
