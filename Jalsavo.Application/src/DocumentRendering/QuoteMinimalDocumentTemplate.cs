/*
 * Renders a quote in the minimal style as HTML or PDF pages. BuildSpec converts the quote model
 * and layout template into one MinimalDocumentSpec, and both render methods hand that spec to the
 * shared minimal primitives. The header carries the quote date and a valid-until date, and the
 * closing card collects acceptance signature lines.
 */
namespace Jalsavo.Application.DocumentRendering;

internal sealed class QuoteMinimalDocumentTemplate : IQuoteDocumentCompositionRenderer
{
    /// <summary>
    /// Pairs the quote document type with the minimal style; TemplateId reads this id back.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(new DocumentTemplateId(DocumentType.Quote, DocumentStyle.Minimal), "Quote / Minimal", 1, true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(QuoteRenderModel model, QuoteLayoutTemplate template)
        => MinimalDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(QuoteRenderModel model, QuoteLayoutTemplate template)
        => MinimalDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));

    private static MinimalDocumentSpec BuildSpec(QuoteRenderModel model, QuoteLayoutTemplate template)
    {
        // Settings come straight from the layout template, with no catalogue fallback.
        var settings = MinimalDocumentRenderingPrimitives.MinimalSettings(template.Settings);
        // Four cells per line, matching the Description, Qty, Unit Price and Amount headers in
        // order.
        var rows = model.Lines.Select(line => (IReadOnlyList<string>)new[] { line.Description, MinimalDocumentRenderingPrimitives.Quantity(line.Quantity), MinimalDocumentRenderingPrimitives.Money(line.UnitPrice, model.CurrencyCode), MinimalDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode) }).ToArray();
        // The prepared-for card adds an Attention field beneath the customer address, and the
        // project card shows the description with the project title as emphasis.
        return new MinimalDocumentSpec(
            template.DocumentTemplateId.ToString(),
            template.Version,
            "QUOTE",
            "Quote " + model.QuoteNumber,
            model.CurrencyCode,
            model.Company,
            settings,
            [
                MinimalDocumentRenderingPrimitives.Field(string.Empty, MinimalDocumentRenderingPrimitives.Date(model.QuoteDate)),
                MinimalDocumentRenderingPrimitives.Field("Valid until", MinimalDocumentRenderingPrimitives.Date(model.ValidUntil))
            ],
            [new ModernDocumentCard("Prepared for", PartyBody(model.Customer, settings.ShowCustomerAddress), [MinimalDocumentRenderingPrimitives.Field("Attention", model.AttentionTo)], model.Customer.Name), new ModernDocumentCard("Project", model.ProjectDescription, Emphasis: model.ProjectTitle)],
            new ModernDocumentTable(["Description", "Qty", "Unit Price", "Amount"], rows),
            [
                MinimalDocumentRenderingPrimitives.Field("Subtotal", MinimalDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                MinimalDocumentRenderingPrimitives.Field("GST", MinimalDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                MinimalDocumentRenderingPrimitives.Field("Total", MinimalDocumentRenderingPrimitives.Money(model.Totals.TotalIncTax, model.CurrencyCode))
            ],
            new ModernDocumentCard("Next steps", model.AcceptanceInstructions, [MinimalDocumentRenderingPrimitives.Field("Signed", model.SignatureNameLine), MinimalDocumentRenderingPrimitives.Field("Date", model.SignatureDateLine)]),
            "This is a quote only and not a tax invoice.",
            settings.FooterText,
            model.Watermark);
    }

    /// <summary>
    /// Includes the customer's address lines only when ShowCustomerAddress is set.
    /// </summary>
    private static string PartyBody(RenderParty party, bool showAddress)
        => MinimalDocumentRenderingPrimitives.Lines(showAddress ? string.Join('\n', party.AddressLines) : null);
}
