/*
 * Renders a purchase request in the minimal style as HTML or PDF pages. BuildSpec maps the request
 * model and layout template onto one MinimalDocumentSpec, and both render methods pass that spec
 * to the shared minimal primitives. The totals are labelled as estimates, and the closing card
 * gathers approval lines rather than payment details.
 */
namespace Jalsavo.Application.DocumentRendering;

internal sealed class PurchaseRequestMinimalDocumentTemplate : IPurchaseRequestDocumentCompositionRenderer
{
    /// <summary>
    /// Pairs the purchase-request document type with the minimal style; TemplateId reads this id
    /// back.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(new DocumentTemplateId(DocumentType.PurchaseRequest, DocumentStyle.Minimal), "Purchase Request / Minimal", 1, true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    /// <summary>
    /// The spec is rebuilt on every call; the HTML and PDF paths share only the BuildSpec logic.
    /// </summary>
    public string RenderHtml(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template)
        => MinimalDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template)
        => MinimalDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));

    private static MinimalDocumentSpec BuildSpec(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template)
    {
        // Settings come straight from the layout template, with no catalogue fallback.
        var settings = MinimalDocumentRenderingPrimitives.MinimalSettings(template.Settings);
        // Five cells per line: description, quantity, the unit label as given, then the ex-tax
        // unit price and line amount. The order must match the five headers passed with the table.
        var rows = model.Lines.Select(line => (IReadOnlyList<string>)new[] { line.Description, MinimalDocumentRenderingPrimitives.Quantity(line.Quantity), line.UnitLabel, MinimalDocumentRenderingPrimitives.Money(line.UnitPriceExTax, model.CurrencyCode), MinimalDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode) }).ToArray();
        // The header fields are the unlabelled request date, the required-by date, department,
        // requester and status. The purpose card shows the summary description without emphasis.
        // The approval card pairs the approval instructions with "Approved by" and "Date" fields
        // taken from the model's prepared lines.
        return new MinimalDocumentSpec(
            template.DocumentTemplateId.ToString(),
            template.Version,
            "PURCHASE REQUEST",
            "Request " + model.RequestNumber,
            model.CurrencyCode,
            model.Company,
            settings,
            [
                MinimalDocumentRenderingPrimitives.Field(string.Empty, MinimalDocumentRenderingPrimitives.Date(model.RequestDate)),
                MinimalDocumentRenderingPrimitives.Field("Required by", MinimalDocumentRenderingPrimitives.Date(model.RequiredBy)),
                MinimalDocumentRenderingPrimitives.Field("Department", model.Department),
                MinimalDocumentRenderingPrimitives.Field("Requested by", model.RequestedBy),
                MinimalDocumentRenderingPrimitives.Field("Status", model.Status)
            ],
            [
                new ModernDocumentCard("Supplier", PartyBody(model.Supplier, settings.ShowCustomerAddress), Emphasis: model.Supplier.Name),
                new ModernDocumentCard("Deliver to", PartyBody(model.DeliveryTo, settings.ShowCustomerAddress), Emphasis: model.DeliveryTo.Name),
                new ModernDocumentCard("Purpose", model.SummaryDescription)
            ],
            new ModernDocumentTable(["Description", "Qty", "Unit", "Unit Price", "Amount"], rows),
            [
                MinimalDocumentRenderingPrimitives.Field("Estimated subtotal", MinimalDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                MinimalDocumentRenderingPrimitives.Field("GST", MinimalDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                MinimalDocumentRenderingPrimitives.Field("Estimated total", MinimalDocumentRenderingPrimitives.Money(model.Totals.EstimatedTotalIncTax, model.CurrencyCode))
            ],
            new ModernDocumentCard("Approval", model.ApprovalInstructions, [MinimalDocumentRenderingPrimitives.Field("Approved by", model.ApprovedByLine), MinimalDocumentRenderingPrimitives.Field("Date", model.DateLine)]),
            "This is a purchase request and not a purchase order.",
            settings.FooterText,
            model.Watermark);
    }

    /// <summary>
    /// A single ShowCustomerAddress setting controls the addresses on both the supplier and the
    /// deliver-to card; when it is cleared, null is passed to Lines, and each party name still
    /// appears as emphasis.
    /// </summary>
    private static string PartyBody(PurchaseRequestParty party, bool showAddress)
        => MinimalDocumentRenderingPrimitives.Lines(showAddress ? string.Join('\n', party.AddressLines) : null);
}
