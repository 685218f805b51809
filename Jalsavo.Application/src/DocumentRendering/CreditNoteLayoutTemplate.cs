/*
 * Defines the credit-note layouts as a fixed set of static instances, each built from an invoice
 * template's settings. Every instance copies an invoice settings record with `with`, replacing
 * only its template id and name, so layout values stay those of the matching invoice style. Each
 * instance also has version 1 and the same footer saying the document is not a tax invoice. A
 * typed document template id is derived on demand from the string id.
 */
namespace Jalsavo.Application.DocumentRendering;

public sealed record CreditNoteLayoutTemplate(
    string TemplateId,
    int Version,
    string Name,
    string Footer,
    InvoiceTemplateSettings Settings)
{
    /// <summary>
    /// The `with` copy leaves the shared invoice Classic settings unchanged and relabels only the
    /// copy. Without it, the settings would still report the invoice id and name.
    /// </summary>
    public static CreditNoteLayoutTemplate Classic { get; } = new(
        "credit-note/classic",
        1,
        "Credit Note / Classic",
        "This is a credit note and not a tax invoice.",
        InvoiceTemplateSettings.Classic with
        {
            TemplateId = "credit-note/classic",
            TemplateName = "Credit Note / Classic"
        });

    public static CreditNoteLayoutTemplate Modern { get; } = new(
        "credit-note/modern",
        1,
        "Credit Note / Modern",
        "This is a credit note and not a tax invoice.",
        InvoiceTemplateSettings.Modern with
        {
            TemplateId = "credit-note/modern",
            TemplateName = "Credit Note / Modern"
        });

    /// <summary>
    /// Classic and Modern start from static settings members. The remaining styles instead look up
    /// an invoice template by id in the catalog, once, while this type's static fields are
    /// initialized.
    /// </summary>
    public static CreditNoteLayoutTemplate Compact { get; } = new(
        "credit-note/compact",
        1,
        "Credit Note / Compact",
        "This is a credit note and not a tax invoice.",
        InvoiceTemplateCatalog.Find("invoice/compact") with
        {
            TemplateId = "credit-note/compact",
            TemplateName = "Credit Note / Compact"
        });

    public static CreditNoteLayoutTemplate Formal { get; } = new(
        "credit-note/formal",
        1,
        "Credit Note / Formal",
        "This is a credit note and not a tax invoice.",
        InvoiceTemplateCatalog.Find("invoice/formal") with
        {
            TemplateId = "credit-note/formal",
            TemplateName = "Credit Note / Formal"
        });

    public static CreditNoteLayoutTemplate Friendly { get; } = new(
        "credit-note/friendly",
        1,
        "Credit Note / Friendly",
        "This is a credit note and not a tax invoice.",
        InvoiceTemplateCatalog.Find("invoice/friendly") with
        {
            TemplateId = "credit-note/friendly",
            TemplateName = "Credit Note / Friendly"
        });

    public static CreditNoteLayoutTemplate Ledger { get; } = new(
        "credit-note/ledger",
        1,
        "Credit Note / Ledger",
        "This is a credit note and not a tax invoice.",
        InvoiceTemplateCatalog.Find("invoice/ledger") with
        {
            TemplateId = "credit-note/ledger",
            TemplateName = "Credit Note / Ledger"
        });

    public static CreditNoteLayoutTemplate Minimal { get; } = new(
        "credit-note/minimal",
        1,
        "Credit Note / Minimal",
        "This is a credit note and not a tax invoice.",
        InvoiceTemplateCatalog.Find("invoice/minimal") with
        {
            TemplateId = "credit-note/minimal",
            TemplateName = "Credit Note / Minimal"
        });

    /// <summary>
    /// The string id is parsed on every read. When parsing fails, the property returns credit note
    /// with the Classic style instead of failing.
    /// </summary>
    public DocumentTemplateId DocumentTemplateId =>
        DocumentTemplateId.TryParse(TemplateId, out var templateId)
            ? templateId
            : new DocumentTemplateId(DocumentType.CreditNote, DocumentStyle.Classic);
}
