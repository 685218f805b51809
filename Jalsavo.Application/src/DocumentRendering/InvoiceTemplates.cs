/*
 * Describes how an invoice looks as one record of colours, fonts, layout choices and visibility
 * flags, and keeps a fixed list of seven built-in presets. A template id goes through Find, which
 * maps it to a built-in seed and falls back to the first preset when nothing matches.
 * MergeWithSeed lays stored edits over that seed, so blank text or a non-positive font scale is
 * replaced by the seed's value. ToLayoutTemplate then turns the merged settings into the layout
 * object and keeps the full settings on it.
 */
namespace Jalsavo.Application.DocumentRendering;

/// <summary>
/// First-class invoice template settings. Built-in templates are intentionally data based so
/// the presentation can be edited without changing code.
/// </summary>
public sealed record InvoiceTemplateSettings(
    string TemplateId,
    string TemplateName,
    string PrimaryColor,
    string SecondaryColor,
    string AccentColor,
    string FontFamily,
    decimal FontScale,
    string LogoPlacement,
    string LogoSize,
    string HeaderAlignment,
    bool ShowCompanyDetails,
    bool ShowCustomerAddress,
    bool ShowLineItemAccount,
    bool ShowLineItemTax,
    bool ShowLineItemDiscount,
    string TaxDisplayMode,
    string LayoutDensity,
    string FooterText,
    string PaymentInstructions,
    bool ShowDraftWatermark,
    bool ShowPaidStamp)
{
    /// <summary>
    /// Five of the built-in ids are derived from these two constants by ordinal Replace, for
    /// example "invoice/classic" becomes "invoice/ledger", so those ids depend on the "classic" and
    /// "modern" segments here.
    /// </summary>
    public const string ClassicId = "invoice/classic";
    public const string ModernId = "invoice/modern";

    public static InvoiceTemplateSettings Classic { get; } = new(ClassicId, "Classic", "#0B254D", "#E7EEF7", "#0D3B78", "Arial", 1.0m, "top-left", "large", "right", true, true, false, true, false, "exclusive", "standard", "Thank you!", "Please pay by bank transfer to the nominated account.", true, true);

    public static InvoiceTemplateSettings Modern { get; } = new(ModernId, "Modern", "#006B6F", "#DDEFF0", "#009688", "Inter", 1.0m, "top-left", "medium", "right", true, true, false, true, false, "exclusive", "standard", "Thank you for your business.", "Please pay by bank transfer to the nominated account.", true, true);
}

public static class InvoiceTemplateCatalog
{
    /// <summary>
    /// Order matters: Default takes the first entry, and Find returns the first match, so if two
    /// entries share an id only the earlier one can be found. Arguments follow the record's
    /// parameter order.
    /// </summary>
    public static IReadOnlyList<InvoiceTemplateSettings> BuiltIn { get; } =
    [
        InvoiceTemplateSettings.Classic,
        InvoiceTemplateSettings.Modern,
        new(InvoiceTemplateSettings.ModernId.Replace("modern", "compact", StringComparison.Ordinal), "Compact", "#111827", "#F3F4F6", "#374151", "Arial Narrow", 0.92m, "top-left", "small", "right", true, true, false, true, false, "summary-only", "compact", "Thank you.", "Payment by bank transfer.", true, true),
        new(InvoiceTemplateSettings.ClassicId.Replace("classic", "formal", StringComparison.Ordinal), "Formal", "#102A43", "#EFF4F8", "#486581", "Georgia", 1.0m, "top-left", "medium", "right", true, true, false, true, false, "exclusive", "standard", "Thank you for your business.", "Please remit payment by bank transfer.", true, true),
        new(InvoiceTemplateSettings.ModernId.Replace("modern", "friendly", StringComparison.Ordinal), "Friendly", "#3F6048", "#FBF1E3", "#C56D45", "Trebuchet MS", 1.03m, "top-left", "medium", "right", true, true, false, true, false, "exclusive", "spacious", "We appreciate your support.", "Please pay by bank transfer.", true, true),
        new(InvoiceTemplateSettings.ClassicId.Replace("classic", "ledger", StringComparison.Ordinal), "Ledger", "#0F5132", "#F8FAFC", "#198754", "Courier New", 0.96m, "hidden", "small", "centre", true, true, true, true, false, "exclusive", "compact", "Thank you.", "Please pay to the account shown below.", true, true),
        new(InvoiceTemplateSettings.ModernId.Replace("modern", "minimal", StringComparison.Ordinal), "Minimal", "#111111", "#FFFFFF", "#666666", "Helvetica", 0.98m, "top-left", "small", "right", true, true, false, false, false, "summary-only", "spacious", "Thank you.", "Pay by bank transfer.", true, true)
    ];

    /// <summary>
    /// Resolves to Classic because it is listed first in BuiltIn.
    /// </summary>
    public static InvoiceTemplateSettings Default => BuiltIn[0];

    public static InvoiceTemplateSettings Find(string? templateId)
    {
        // An id that TryParse rejects is replaced by DocumentTemplateId.InvoiceClassic before
        // matching.
        var parsed = DocumentTemplateId.TryParse(templateId, out var id) ? id : DocumentTemplateId.InvoiceClassic;
        // Each built-in id is parsed again and compared with ==. When no preset matches, Default
        // is returned, so this method never returns null.
        return BuiltIn.FirstOrDefault(template => DocumentTemplateId.TryParse(template.TemplateId, out var current) && current == parsed) ?? Default;
    }

    /// <summary>
    /// Merges persisted user edits onto the closest built-in seed.
    /// </summary>
    public static InvoiceTemplateSettings MergeWithSeed(InvoiceTemplateSettings settings)
    {
        // Because Find falls back to Default, settings with an unknown id are merged onto the
        // first preset.
        var seed = Find(settings.TemplateId);
        // TemplateId always comes from the seed, so a custom or unknown id is replaced by the
        // seed's id. Null or whitespace text fields take the seed's value, so a PrimaryColor of "
        // " on Classic becomes "#0B254D". A FontScale of 0 or below takes the seed's scale, 1.0
        // for Classic. Boolean flags are copied from settings as they are, since a bool has no
        // blank state, so a false always hides that element even where the seed shows it.
        return seed with
        {
            TemplateId = seed.TemplateId,
            TemplateName = string.IsNullOrWhiteSpace(settings.TemplateName) ? seed.TemplateName : settings.TemplateName,
            PrimaryColor = string.IsNullOrWhiteSpace(settings.PrimaryColor) ? seed.PrimaryColor : settings.PrimaryColor,
            SecondaryColor = string.IsNullOrWhiteSpace(settings.SecondaryColor) ? seed.SecondaryColor : settings.SecondaryColor,
            AccentColor = string.IsNullOrWhiteSpace(settings.AccentColor) ? seed.AccentColor : settings.AccentColor,
            FontFamily = string.IsNullOrWhiteSpace(settings.FontFamily) ? seed.FontFamily : settings.FontFamily,
            FontScale = settings.FontScale <= 0m ? seed.FontScale : settings.FontScale,
            LogoPlacement = string.IsNullOrWhiteSpace(settings.LogoPlacement) ? seed.LogoPlacement : settings.LogoPlacement,
            LogoSize = string.IsNullOrWhiteSpace(settings.LogoSize) ? seed.LogoSize : settings.LogoSize,
            HeaderAlignment = string.IsNullOrWhiteSpace(settings.HeaderAlignment) ? seed.HeaderAlignment : settings.HeaderAlignment,
            ShowCompanyDetails = settings.ShowCompanyDetails,
            ShowCustomerAddress = settings.ShowCustomerAddress,
            ShowLineItemAccount = settings.ShowLineItemAccount,
            ShowLineItemTax = settings.ShowLineItemTax,
            ShowLineItemDiscount = settings.ShowLineItemDiscount,
            TaxDisplayMode = string.IsNullOrWhiteSpace(settings.TaxDisplayMode) ? seed.TaxDisplayMode : settings.TaxDisplayMode,
            LayoutDensity = string.IsNullOrWhiteSpace(settings.LayoutDensity) ? seed.LayoutDensity : settings.LayoutDensity,
            FooterText = string.IsNullOrWhiteSpace(settings.FooterText) ? seed.FooterText : settings.FooterText,
            PaymentInstructions = string.IsNullOrWhiteSpace(settings.PaymentInstructions) ? seed.PaymentInstructions : settings.PaymentInstructions,
            ShowDraftWatermark = settings.ShowDraftWatermark,
            ShowPaidStamp = settings.ShowPaidStamp
        };
    }

    /// <summary>
    /// The compact flag is true only when LayoutDensity equals "compact" ignoring case, so the
    /// Compact and Ledger presets give true while "standard" and "spacious" give false. Version
    /// defaults to 1. The full settings are attached through Settings, so fields the constructor
    /// does not take stay available.
    /// </summary>
    public static InvoiceLayoutTemplate ToLayoutTemplate(InvoiceTemplateSettings settings, int version = 1)
        => new(settings.TemplateId, version, settings.TemplateName, settings.AccentColor, settings.FontFamily, settings.ShowLineItemTax, string.Equals(settings.LayoutDensity, "compact", StringComparison.OrdinalIgnoreCase), settings.FooterText)
        {
            Settings = settings
        };
}

/// <summary>
/// Groups an id, a display name and detail text with the InvoiceRenderModel that the scenario
/// describes.
/// </summary>
public sealed record InvoiceTemplatePreviewScenario(
    string ScenarioId,
    string Name,
    string Detail,
    InvoiceRenderModel Model);
