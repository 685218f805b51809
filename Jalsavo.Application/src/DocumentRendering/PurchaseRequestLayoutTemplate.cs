/*
 * Defines seven fixed purchase-request layouts. Each one pairs a purchase-request id, name and
 * footer with a copy of an invoice layout's settings, in which TemplateId and TemplateName are
 * overwritten to match. Callers use one of the static instances and read its Settings for
 * rendering. DocumentTemplateId turns the string id into a typed id and falls back to the classic
 * purchase-request id when parsing fails.
 */
namespace Jalsavo.Application.DocumentRendering;

/// <summary>
/// A purchase-request renderer layout. Purchase requests reuse the invoice layout
/// settings (Classic .. Minimal), re-keyed with purchase-request ids and names.
/// </summary>
public sealed record PurchaseRequestLayoutTemplate(
    string TemplateId,
    int Version,
    string Name,
    string Footer,
    InvoiceTemplateSettings Settings)
{
    /// <summary>The bundled layouts, all backed by the shared invoice layout settings.</summary>
    public static PurchaseRequestLayoutTemplate Classic { get; } = new(
        "purchase-request/classic",
        1,
        "Purchase Request / Classic",
        "This is a purchase request and not a purchase order.",
        InvoiceTemplateSettings.Classic with { TemplateId = "purchase-request/classic", TemplateName = "Purchase Request / Classic" });

    /// <summary>
    /// Like Classic, this takes its settings from a static on InvoiceTemplateSettings rather than
    /// from the catalog. The with expression yields a new record, so the shared invoice Modern
    /// settings keep their own id and name.
    /// </summary>
    public static PurchaseRequestLayoutTemplate Modern { get; } = new(
        "purchase-request/modern",
        1,
        "Purchase Request / Modern",
        "This is a purchase request and not a purchase order.",
        InvoiceTemplateSettings.Modern with { TemplateId = "purchase-request/modern", TemplateName = "Purchase Request / Modern" });

    /// <summary>
    /// From here on, settings come from InvoiceTemplateCatalog.Find, called once when this type's
    /// statics initialize. The invoice id passed must name the intended layout, because only the id
    /// and name are replaced afterwards.
    /// </summary>
    public static PurchaseRequestLayoutTemplate Compact { get; } = new(
        "purchase-request/compact",
        1,
        "Purchase Request / Compact",
        "This is a purchase request and not a purchase order.",
        InvoiceTemplateCatalog.Find("invoice/compact") with { TemplateId = "purchase-request/compact", TemplateName = "Purchase Request / Compact" });

    /// <summary>
    /// Version 1 and the same footer text are repeated in every layout, so editing one entry leaves
    /// the others unchanged.
    /// </summary>
    public static PurchaseRequestLayoutTemplate Formal { get; } = new(
        "purchase-request/formal",
        1,
        "Purchase Request / Formal",
        "This is a purchase request and not a purchase order.",
        InvoiceTemplateCatalog.Find("invoice/formal") with { TemplateId = "purchase-request/formal", TemplateName = "Purchase Request / Formal" });

    public static PurchaseRequestLayoutTemplate Friendly { get; } = new(
        "purchase-request/friendly",
        1,
        "Purchase Request / Friendly",
        "This is a purchase request and not a purchase order.",
        InvoiceTemplateCatalog.Find("invoice/friendly") with { TemplateId = "purchase-request/friendly", TemplateName = "Purchase Request / Friendly" });

    /// <summary>
    /// The record's TemplateId and the settings' TemplateId hold the same string, so code reading
    /// either one sees the purchase-request id.
    /// </summary>
    public static PurchaseRequestLayoutTemplate Ledger { get; } = new(
        "purchase-request/ledger",
        1,
        "Purchase Request / Ledger",
        "This is a purchase request and not a purchase order.",
        InvoiceTemplateCatalog.Find("invoice/ledger") with { TemplateId = "purchase-request/ledger", TemplateName = "Purchase Request / Ledger" });

    /// <summary>
    /// Minimal is the last bundled layout. Nothing in this type enumerates the statics, so a new
    /// layout needs its own static here with its own invoice id.
    /// </summary>
    public static PurchaseRequestLayoutTemplate Minimal { get; } = new(
        "purchase-request/minimal",
        1,
        "Purchase Request / Minimal",
        "This is a purchase request and not a purchase order.",
        InvoiceTemplateCatalog.Find("invoice/minimal") with { TemplateId = "purchase-request/minimal", TemplateName = "Purchase Request / Minimal" });

    /// <summary>The Document Template id parsed from TemplateId, or the classic purchase-request id when it cannot be parsed.</summary>
    public DocumentTemplateId DocumentTemplateId =>
        DocumentRendering.DocumentTemplateId.TryParse(TemplateId, out var parsed)
            ? parsed
            : new DocumentTemplateId(DocumentType.PurchaseRequest, DocumentStyle.Classic);
}
