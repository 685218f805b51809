using System.Collections.Concurrent;

namespace Jalsavo.Application.DocumentRendering;

public sealed record DocumentTemplateRegistration(
    DocumentTemplateId TemplateId,
    string DisplayName,
    int Version,
    bool IsImplemented,
    DocumentTemplateId? ReusesRendererOf = null)
{
    public string TemplatePath => TemplateId.ToString();
}

public static class DocumentCompositionCatalog
{
    private static readonly IReadOnlyDictionary<string, DocumentTemplateId> LegacyAliases =
        new Dictionary<string, DocumentTemplateId>(StringComparer.OrdinalIgnoreCase)
        {
            ["jalsavo-classic-invoice"] = new(DocumentType.Invoice, DocumentStyle.Classic),
            ["jalsavo-modern-invoice"] = new(DocumentType.Invoice, DocumentStyle.Modern),
            ["jalsavo-compact-invoice"] = new(DocumentType.Invoice, DocumentStyle.Compact),
            ["jalsavo-formal-invoice"] = new(DocumentType.Invoice, DocumentStyle.Formal),
            ["jalsavo-friendly-invoice"] = new(DocumentType.Invoice, DocumentStyle.Friendly),
            ["jalsavo-ledger-invoice"] = new(DocumentType.Invoice, DocumentStyle.Ledger),
            ["jalsavo-minimal-invoice"] = new(DocumentType.Invoice, DocumentStyle.Minimal)
        };

    public static IReadOnlyList<DocumentTemplateRegistration> BuiltIn { get; } =
    [
        InvoiceClassicDocumentTemplate.Registration,
        InvoiceModernDocumentTemplate.Registration,
        InvoiceCompactDocumentTemplate.Registration,
        InvoiceFormalDocumentTemplate.Registration,
        InvoiceFriendlyDocumentTemplate.Registration,
        InvoiceLedgerDocumentTemplate.Registration,
        InvoiceMinimalDocumentTemplate.Registration,
        QuoteClassicDocumentTemplate.Registration,
        QuoteModernDocumentTemplate.Registration,
        QuoteCompactDocumentTemplate.Registration,
        QuoteFormalDocumentTemplate.Registration,
        QuoteFriendlyDocumentTemplate.Registration,
        QuoteLedgerDocumentTemplate.Registration,
        QuoteMinimalDocumentTemplate.Registration,
        CreditNoteClassicDocumentTemplate.Registration,
        CreditNoteModernDocumentTemplate.Registration,
        CreditNoteCompactDocumentTemplate.Registration,
        CreditNoteFormalDocumentTemplate.Registration,
        CreditNoteFriendlyDocumentTemplate.Registration,
        CreditNoteLedgerDocumentTemplate.Registration,
        CreditNoteMinimalDocumentTemplate.Registration,
        PurchaseRequestClassicDocumentTemplate.Registration,
        PurchaseRequestModernDocumentTemplate.Registration,
        PurchaseRequestCompactDocumentTemplate.Registration,
        PurchaseRequestFormalDocumentTemplate.Registration,
        PurchaseRequestFriendlyDocumentTemplate.Registration,
        PurchaseRequestLedgerDocumentTemplate.Registration,
        PurchaseRequestMinimalDocumentTemplate.Registration,
        PurchaseOrderModernDocumentTemplate.Registration,
        PurchaseOrderCompactDocumentTemplate.Registration,
        PurchaseOrderFormalDocumentTemplate.Registration,
        PurchaseOrderFriendlyDocumentTemplate.Registration,
        PurchaseOrderLedgerDocumentTemplate.Registration,
        PurchaseOrderMinimalDocumentTemplate.Registration
    ];

    public static bool TryResolveLegacyAlias(string value, out DocumentTemplateId templateId) =>
        LegacyAliases.TryGetValue(value, out templateId);

    public static DocumentTemplateRegistration Find(DocumentTemplateId templateId) =>
        BuiltIn.FirstOrDefault(registration => registration.TemplateId == templateId) ?? BuiltIn[0];

    public static DocumentTemplateRegistration Find(string? templateId) =>
        DocumentTemplateId.TryParse(templateId, out var parsed) ? Find(parsed) : BuiltIn[0];
}

internal static class DocumentFontAssets
{
    private const string ResourcePrefix = "Jalsavo.Application.DocumentRendering.Fonts.";
    private static readonly ConcurrentDictionary<string, string> FontFaceCache = new(StringComparer.OrdinalIgnoreCase);

    public static string CssFontFaceFor(string fontFamily)
    {
        var resourceName = ResourceNameFor(fontFamily);
        return resourceName is null ? string.Empty : FontFaceCache.GetOrAdd(fontFamily.Trim(), _ => BuildFontFace(fontFamily.Trim(), resourceName));
    }

    private static string? ResourceNameFor(string fontFamily) =>
        fontFamily.Trim() switch
        {
            "Inter" => ResourcePrefix + "Inter.ttf",
            "Source Sans 3" => ResourcePrefix + "SourceSans3.ttf",
            "Roboto" => ResourcePrefix + "Roboto.ttf",
            "Nunito" => ResourcePrefix + "Nunito.ttf",
            "Montserrat" => ResourcePrefix + "Montserrat.ttf",
            "Outfit" => ResourcePrefix + "Outfit.ttf",
            "Poppins" => ResourcePrefix + "Poppins.ttf",
            "Raleway" => ResourcePrefix + "Raleway.ttf",
            "Oswald" => ResourcePrefix + "Oswald.ttf",
            "Merriweather" => ResourcePrefix + "Merriweather.ttf",
            "Lora" => ResourcePrefix + "Lora.ttf",
            "Libre Baskerville" => ResourcePrefix + "LibreBaskerville.ttf",
            "Playfair Display" => ResourcePrefix + "PlayfairDisplay.ttf",
            "Source Serif 4" => ResourcePrefix + "SourceSerif4.ttf",
            "IBM Plex Mono" => ResourcePrefix + "IBMPlexMono-Regular.ttf",
            "JetBrains Mono" => ResourcePrefix + "JetBrainsMono.ttf",
            _ => null
        };

    private static string BuildFontFace(string fontFamily, string resourceName)
    {
        using var stream = typeof(DocumentFontAssets).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Document font resource '{resourceName}' was not found.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        var base64 = Convert.ToBase64String(memory.ToArray());
        return $"@font-face {{\r\n  font-family: \"{EscapeCssString(fontFamily)}\";\r\n  src: url(\"data:font/truetype;base64,{base64}\") format(\"truetype\");\r\n  font-weight: 100 900;\r\n  font-style: normal;\r\n  font-display: swap;\r\n}}\r\n";
    }

    private static string EscapeCssString(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (character is '"' or '\\')
            {
                builder.Append('\\');
            }

            builder.Append(character);
        }

        return builder.ToString();
    }
}
