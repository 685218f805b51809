/*
 * Parses and prints document template ids as a lowercase type/style pair such as
 * "credit-note/modern". Legacy aliases from DocumentCompositionCatalog are checked before the pair
 * format. For the types and styles listed here, ToString produces the same slugs that TryParse
 * accepts.
 */
namespace Jalsavo.Application.DocumentRendering;

/// <summary>
/// Identifies an active A101 document template as a semantic document intent and a visual
/// style.
/// </summary>
public sealed record DocumentTemplateId(DocumentType DocumentType, DocumentStyle Style)
{
    public static DocumentTemplateId InvoiceClassic { get; } = new(DocumentType.Invoice, DocumentStyle.Classic);

    public static bool TryParse(string? value, out DocumentTemplateId templateId)
    {
        // The out value is InvoiceClassic on every failure path, so callers must check the return
        // value rather than the id.
        templateId = InvoiceClassic;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        if (DocumentCompositionCatalog.TryResolveLegacyAlias(normalized, out var alias))
        {
            templateId = alias;
            return true;
        }

        // Empty entries are dropped and parts are trimmed, so " Quote / Modern " and
        // "quote//modern" both give two parts. Matching is case-insensitive through
        // ToLowerInvariant.
        var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || !TryParseDocumentType(parts[0], out var documentType) || !TryParseStyle(parts[1], out var documentStyle))
        {
            return false;
        }

        templateId = new DocumentTemplateId(documentType, documentStyle);
        return true;
    }

    /// <summary>
    /// Throws ArgumentException for null, blank or unrecognised input.
    /// </summary>
    public static DocumentTemplateId Parse(string value) =>
        TryParse(value, out var templateId)
            ? templateId
            : throw new ArgumentException($"'{value}' is not a valid document template id.", nameof(value));

    public override string ToString() => Slug(DocumentType) + "/" + Slug(Style);

    private static bool TryParseDocumentType(string value, out DocumentType documentType)
    {
        var parsed = true;
        documentType = value.ToLowerInvariant() switch
        {
            "invoice" => DocumentType.Invoice,
            "quote" => DocumentType.Quote,
            "credit-note" => DocumentType.CreditNote,
            "purchase-request" => DocumentType.PurchaseRequest,
            "purchase-order" => DocumentType.PurchaseOrder,
            "statement" => DocumentType.Statement,
            "remittance" => DocumentType.Remittance,
            _ => ParseFailed<DocumentType>(out parsed)
        };
        return parsed;
    }

    private static bool TryParseStyle(string value, out DocumentStyle style)
    {
        var parsed = true;
        style = value.ToLowerInvariant() switch
        {
            "classic" => DocumentStyle.Classic,
            "modern" => DocumentStyle.Modern,
            "compact" => DocumentStyle.Compact,
            "friendly" => DocumentStyle.Friendly,
            "formal" => DocumentStyle.Formal,
            "ledger" => DocumentStyle.Ledger,
            "minimal" => DocumentStyle.Minimal,
            _ => ParseFailed<DocumentStyle>(out parsed)
        };
        return parsed;
    }

    /// <summary>
    /// Lets a switch arm report failure through the flag while still yielding a value of that arm's
    /// type.
    /// </summary>
    private static T ParseFailed<T>(out bool parsed) where T : struct
    {
        parsed = false;
        return default;
    }

    /// <summary>
    /// Multi-word types need explicit hyphenated slugs; other names are simply lowercased, so
    /// Invoice becomes "invoice".
    /// </summary>
    private static string Slug(DocumentType documentType) => documentType switch
    {
        DocumentType.CreditNote => "credit-note",
        DocumentType.PurchaseRequest => "purchase-request",
        DocumentType.PurchaseOrder => "purchase-order",
        _ => documentType.ToString().ToLowerInvariant()
    };

    private static string Slug(DocumentStyle style) => style.ToString().ToLowerInvariant();
}
