/*
 * Renders a purchase order as print HTML or as a PDF and wraps the output with checksum, template
 * and page-count metadata. The layout templates reuse invoice template settings, replacing only
 * the template id and name. Each render call falls back to the Modern template, asks the
 * composition registry for a composition matching the template, and turns that composition's HTML
 * string or PDF pages into bytes. CreateDocument then builds the shared RenderedDocument for both
 * output channels.
 */
using Jalsavo.Application.DocumentRendering;
using System.Security.Cryptography;
using System.Text;
using static Jalsavo.Application.DocumentRendering.InvoiceDocumentRenderer;

namespace Jalsavo.Application.DocumentRendering;

// Render-only records.
public sealed record PurchaseOrderRenderModel(
    string PurchaseOrderNumber,
    DateOnly OrderDate,
    DateOnly RequiredBy,
    string Department,
    string Buyer,
    string PaymentTerms,
    string Status,
    string Reference,
    string CurrencyCode,
    RenderParty? Company,
    PurchaseRequestParty? Supplier,
    PurchaseRequestParty? DeliverTo,
    string SummaryTitle,
    string OrderSummary,
    IReadOnlyList<PurchaseOrderRenderLine>? Lines,
    PurchaseOrderRenderTotals? Totals,
    string Notes,
    string OrderTerms,
    string SupplierInstructions,
    string ApprovedBy,
    string ApproverPosition,
    DateOnly? ApprovalDate,
    string FooterText,
    string Watermark);

/// <summary>
/// Pairs a template id, version, display name and footer line with the invoice settings that
/// control the layout.
/// </summary>
public sealed record PurchaseOrderLayoutTemplate(
    string TemplateId,
    int Version,
    string Name,
    string Footer,
    InvoiceTemplateSettings Settings)
{
    /// <summary>
    /// An id that fails to parse falls back to the Purchase Order Modern id, so rendered metadata
    /// always carries a usable template id.
    /// </summary>
    public DocumentTemplateId DocumentTemplateId =>
        DocumentTemplateId.TryParse(TemplateId, out var parsed)
            ? parsed
            : new DocumentTemplateId(DocumentType.PurchaseOrder, DocumentStyle.Modern);

    /// <summary>
    /// The `with` expression copies the invoice Modern settings and replaces only the id and name,
    /// so every other layout setting comes from the invoice template.
    /// </summary>
    public static PurchaseOrderLayoutTemplate Modern { get; } = new(
        "purchase-order/modern",
        1,
        "Purchase Order / Modern",
        "This is a purchase order and not a tax invoice.",
        InvoiceTemplateSettings.Modern with
        {
            TemplateId = "purchase-order/modern",
            TemplateName = "Purchase Order / Modern",
        });
    /// <summary>
    /// Looks up the invoice variant by its catalog id and renames it for purchase orders, the same
    /// way as Modern.
    /// </summary>
    public static PurchaseOrderLayoutTemplate Compact { get; } = new(
        "purchase-order/compact", 1, "Purchase Order / Compact", "This is a purchase order and not a tax invoice.",
        InvoiceTemplateCatalog.Find("invoice/compact") with { TemplateId = "purchase-order/compact", TemplateName = "Purchase Order / Compact" });
    public static PurchaseOrderLayoutTemplate Formal { get; } = new(
        "purchase-order/formal", 1, "Purchase Order / Formal", "This is a purchase order and not a tax invoice.",
        InvoiceTemplateCatalog.Find("invoice/formal") with { TemplateId = "purchase-order/formal", TemplateName = "Purchase Order / Formal" });
    public static PurchaseOrderLayoutTemplate Friendly { get; } = new(
        "purchase-order/friendly", 1, "Purchase Order / Friendly", "This is a purchase order and not a tax invoice.",
        InvoiceTemplateCatalog.Find("invoice/friendly") with { TemplateId = "purchase-order/friendly", TemplateName = "Purchase Order / Friendly" });
    public static PurchaseOrderLayoutTemplate Ledger { get; } = new(
        "purchase-order/ledger", 1, "Purchase Order / Ledger", "This is a purchase order and not a tax invoice.",
        InvoiceTemplateCatalog.Find("invoice/ledger") with { TemplateId = "purchase-order/ledger", TemplateName = "Purchase Order / Ledger" });
    public static PurchaseOrderLayoutTemplate Minimal { get; } = new(
        "purchase-order/minimal", 1, "Purchase Order / Minimal", "This is a purchase order and not a tax invoice.",
        InvoiceTemplateCatalog.Find("invoice/minimal") with { TemplateId = "purchase-order/minimal", TemplateName = "Purchase Order / Minimal" });
}

public sealed class PurchaseOrderDocumentRenderer
{
    public RenderedDocument RenderHtml(
        PurchaseOrderRenderModel model,
        PurchaseOrderLayoutTemplate? template = null,
        DateTimeOffset? renderedAtUtc = null)
    {
        // A null template means Modern, and that template is used both to pick the composition and
        // to fill in the metadata.
        template ??= PurchaseOrderLayoutTemplate.Modern;
        var composition = PurchaseOrderDocumentCompositionRegistry.Resolve(template);
        var html = composition.RenderHtml(model, template);

        // HTML has no real pages, so its page count is estimated from the number of order lines.
        return CreateDocument(
            channel: "PrintHtml",
            contentType: "text/html; charset=utf-8",
            bytes: Encoding.UTF8.GetBytes(html),
            template,
            renderedAtUtc,
            pageCount: EstimatePageCount(model));
    }

    public RenderedDocument RenderPdf(
        PurchaseOrderRenderModel model,
        PurchaseOrderLayoutTemplate? template = null,
        DateTimeOffset? renderedAtUtc = null)
    {
        template ??= PurchaseOrderLayoutTemplate.Modern;
        var composition = PurchaseOrderDocumentCompositionRegistry.Resolve(template);
        // Here the page count is the actual number of pages the composition produced, not an
        // estimate.
        var pages = composition.RenderPdfPages(model, template);
        var pdfBytes = SimplePdfWriter.Write(pages);

        return CreateDocument(
            channel: "Pdf",
            contentType: "application/pdf",
            bytes: pdfBytes,
            template,
            renderedAtUtc,
            pageCount: pages.Count);
    }

    private static RenderedDocument CreateDocument(
        string channel,
        string contentType,
        byte[] bytes,
        PurchaseOrderLayoutTemplate template,
        DateTimeOffset? renderedAtUtc,
        int pageCount)
    {
        // The hash covers the exact bytes returned, which gives a 64-character lowercase hex
        // string for checking stored or sent copies.
        var checksum = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        // Passing renderedAtUtc keeps the metadata reproducible; without it, the current UTC time
        // is used.
        return new RenderedDocument(
            Channel: channel,
            ContentType: contentType,
            Bytes: bytes,
            TemplateId: template.DocumentTemplateId.ToString(),
            TemplateVersion: template.Version,
            RenderedAtUtc: renderedAtUtc ?? DateTimeOffset.UtcNow,
            ChecksumSha256: checksum,
            PageCount: pageCount);
    }

    /// <summary>
    /// Lines must be non-null here, because the count is read through the null-forgiving operator.
    /// </summary>
    private static int EstimatePageCount(PurchaseOrderRenderModel model)
    {
        // Using a decimal makes the division fractional, so Ceiling can round a partly filled page
        // up.
        var rowsPerPage = 18m;
        // For example, 37 lines give 37 / 18 = 2.06, which rounds up to 3 pages; 0 lines give 0,
        // which Max raises to 1.
        return Math.Max(1, (int)Math.Ceiling(model.Lines!.Count / rowsPerPage));
    }
}
