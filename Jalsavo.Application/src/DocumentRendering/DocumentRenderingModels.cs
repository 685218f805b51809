/*
 * Holds the output of a document render, with its bytes, template identity and version, SHA-256
 * checksum and page count, and the invoice layout template record, which has a built-in classic
 * default.
 */
namespace Jalsavo.Application.DocumentRendering;

public sealed record RenderedDocument(
    string Channel,
    string ContentType,
    byte[] Bytes,
    string TemplateId,
    int TemplateVersion,
    DateTimeOffset RenderedAtUtc,
    string ChecksumSha256,
    int PageCount);

public sealed record InvoiceLayoutTemplate(
    string TemplateId,
    int Version,
    string Name,
    string AccentColour,
    string FontFamily,
    bool ShowTaxColumn,
    bool CompactLines,
    string Footer)
{
    public InvoiceTemplateSettings? Settings { get; init; }
    /// <summary>
    /// Any TemplateId that fails to parse falls back to InvoiceClassic, so an unknown id still
    /// yields a usable template id.
    /// </summary>
    public DocumentTemplateId DocumentTemplateId => DocumentTemplateId.TryParse(TemplateId, out var parsed)
        ? parsed
        : DocumentTemplateId.InvoiceClassic;

    /// <summary>
    /// A single shared instance is built once, with Settings set through the init accessor; use a
    /// with-expression to derive variants.
    /// </summary>
    public static InvoiceLayoutTemplate Default
    {
        get;
    } = new(
        TemplateId: "invoice/classic",
        Version: 1,
        Name: "Classic",
        AccentColour: "#0D3B78",
        FontFamily: "Arial",
        ShowTaxColumn: true,
        CompactLines: false,
        Footer: "Thank you!") { Settings = InvoiceTemplateSettings.Classic };
}
