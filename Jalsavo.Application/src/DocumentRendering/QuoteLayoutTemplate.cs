/*
 * Quote layout presets are built by copying an existing invoice template's settings and overriding
 * only its id and name, so each quote style inherits the invoice's styling. Every preset shares
 * version 1 and the same footer disclaimer. The record pairs these settings with a typed template
 * id that is derived from the string id on demand.
 */
namespace Jalsavo.Application.DocumentRendering;

public sealed record QuoteLayoutTemplate(
    string TemplateId,
    int Version,
    string Name,
    string? Footer,
    InvoiceTemplateSettings Settings)
{
    /// <summary>
    /// Classic and Modern take their settings directly from InvoiceTemplateSettings. The `with`
    /// copy replaces only TemplateId and TemplateName, so the quote reports its own identity while
    /// keeping the invoice layout values.
    /// </summary>
    public static QuoteLayoutTemplate Classic { get; } = new(
        "quote/classic",
        1,
        "Quote / Classic",
        "This is a quote only and not a tax invoice.",
        InvoiceTemplateSettings.Classic with { TemplateId = "quote/classic", TemplateName = "Quote / Classic" });
    public static QuoteLayoutTemplate Modern { get; } = new(
        "quote/modern",
        1,
        "Quote / Modern",
        "This is a quote only and not a tax invoice.",
        InvoiceTemplateSettings.Modern with { TemplateId = "quote/modern", TemplateName = "Quote / Modern" });
    /// <summary>
    /// This preset and the ones after it look up their invoice counterpart by id through
    /// InvoiceTemplateCatalog.Find when the type's static properties are initialised. They then
    /// apply the same id and name override.
    /// </summary>
    public static QuoteLayoutTemplate Compact { get; } = new(
        "quote/compact",
        1,
        "Quote / Compact",
        "This is a quote only and not a tax invoice.",
        InvoiceTemplateCatalog.Find("invoice/compact") with { TemplateId = "quote/compact", TemplateName = "Quote / Compact" });
    public static QuoteLayoutTemplate Formal { get; } = new(
        "quote/formal",
        1,
        "Quote / Formal",
        "This is a quote only and not a tax invoice.",
        InvoiceTemplateCatalog.Find("invoice/formal") with { TemplateId = "quote/formal", TemplateName = "Quote / Formal" });
    public static QuoteLayoutTemplate Friendly { get; } = new(
        "quote/friendly",
        1,
        "Quote / Friendly",
        "This is a quote only and not a tax invoice.",
        InvoiceTemplateCatalog.Find("invoice/friendly") with { TemplateId = "quote/friendly", TemplateName = "Quote / Friendly" });
    public static QuoteLayoutTemplate Ledger { get; } = new(
        "quote/ledger",
        1,
        "Quote / Ledger",
        "This is a quote only and not a tax invoice.",
        InvoiceTemplateCatalog.Find("invoice/ledger") with { TemplateId = "quote/ledger", TemplateName = "Quote / Ledger" });
    public static QuoteLayoutTemplate Minimal { get; } = new(
        "quote/minimal",
        1,
        "Quote / Minimal",
        "This is a quote only and not a tax invoice.",
        InvoiceTemplateCatalog.Find("invoice/minimal") with { TemplateId = "quote/minimal", TemplateName = "Quote / Minimal" });

    /// <summary>
    /// This is recomputed on each read. If TryParse rejects TemplateId, the property does not fail
    /// but resolves to a Quote/Classic id.
    /// </summary>
    public DocumentTemplateId DocumentTemplateId =>
        Jalsavo.Application.DocumentRendering.DocumentTemplateId.TryParse(TemplateId, out var parsed)
            ? parsed
            : new DocumentTemplateId(DocumentType.Quote, DocumentStyle.Classic);
}
