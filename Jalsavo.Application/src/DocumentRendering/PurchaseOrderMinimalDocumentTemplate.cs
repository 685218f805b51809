/*
 * Renders a purchase order in the minimal style as HTML or PDF pages. BuildSpec turns the order
 * model and layout template into one MinimalDocumentSpec, which both render methods pass to the
 * shared minimal primitives. The layout differs from the sales documents: it has a unit column,
 * supplier and delivery cards, and an order-terms closing card.
 */
namespace Jalsavo.Application.DocumentRendering;

internal sealed class PurchaseOrderMinimalDocumentTemplate : IPurchaseOrderDocumentCompositionRenderer
{
    /// <summary>
    /// Pairs the purchase-order document type with the minimal style; TemplateId reads this id
    /// back.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(new DocumentTemplateId(DocumentType.PurchaseOrder, DocumentStyle.Minimal), "Purchase Order / Minimal", 1, true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    /// <summary>
    /// Both outputs rebuild the spec on each call, so HTML and PDF reflect the same model state.
    /// </summary>
    public string RenderHtml(PurchaseOrderRenderModel model, PurchaseOrderLayoutTemplate template)
        => MinimalDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(PurchaseOrderRenderModel model, PurchaseOrderLayoutTemplate template)
        => MinimalDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));

    private static MinimalDocumentSpec BuildSpec(PurchaseOrderRenderModel model, PurchaseOrderLayoutTemplate template)
    {
        // Settings come straight from the layout template, with no catalogue fallback.
        var settings = MinimalDocumentRenderingPrimitives.MinimalSettings(template.Settings);
        // Five cells per line: description, quantity, the unit label as given, then the ex-tax
        // unit price and line amount in the order's currency. The order must match the five
        // headers passed with the table.
        var rows = model.Lines.Select(line => (IReadOnlyList<string>)new[] { line.Description, MinimalDocumentRenderingPrimitives.Quantity(line.Quantity), line.UnitLabel, MinimalDocumentRenderingPrimitives.Money(line.UnitPriceExTax, model.CurrencyCode), MinimalDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode) }).ToArray();
        // The header fields are the unlabelled order date, the required-by date, and payment terms
        // and status shown as supplied. The order-contact card's body is built from the buyer and
        // department.
        return new MinimalDocumentSpec(
            template.DocumentTemplateId.ToString(),
            template.Version,
            "PURCHASE ORDER",
            "PO " + model.PurchaseOrderNumber,
            model.CurrencyCode,
            model.Company,
            settings,
            [
                MinimalDocumentRenderingPrimitives.Field(string.Empty, MinimalDocumentRenderingPrimitives.Date(model.OrderDate)),
                MinimalDocumentRenderingPrimitives.Field("Required by", MinimalDocumentRenderingPrimitives.Date(model.RequiredBy)),
                MinimalDocumentRenderingPrimitives.Field("Payment terms", model.PaymentTerms),
                MinimalDocumentRenderingPrimitives.Field("Status", model.Status)
            ],
            [
                new ModernDocumentCard("Supplier", PartyBody(model.Supplier, settings.ShowCustomerAddress), Emphasis: model.Supplier.Name),
                new ModernDocumentCard("Deliver to", PartyBody(model.DeliverTo, settings.ShowCustomerAddress), Emphasis: model.DeliverTo.Name),
                new ModernDocumentCard("Order contact", MinimalDocumentRenderingPrimitives.Lines(model.Buyer, model.Department))
            ],
            new ModernDocumentTable(["Description", "Qty", "Unit", "Unit Price", "Amount"], rows),
            [
                MinimalDocumentRenderingPrimitives.Field("Subtotal", MinimalDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                MinimalDocumentRenderingPrimitives.Field("GST", MinimalDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                MinimalDocumentRenderingPrimitives.Field("Order total", MinimalDocumentRenderingPrimitives.Money(model.Totals.OrderTotalIncTax, model.CurrencyCode))
            ],
            new ModernDocumentCard("Order terms", MinimalDocumentRenderingPrimitives.Lines(model.OrderTerms, model.SupplierInstructions)),
            "This is a purchase order and not a tax invoice.",
            settings.FooterText,
            model.Watermark);
    }

    /// <summary>
    /// ShowCustomerAddress governs both the supplier and the deliver-to card, so clearing it hides
    /// both addresses while both party names still show as emphasis.
    /// </summary>
    private static string PartyBody(PurchaseRequestParty party, bool showAddress)
        => MinimalDocumentRenderingPrimitives.Lines(showAddress ? string.Join('\n', party.AddressLines) : null);
}
