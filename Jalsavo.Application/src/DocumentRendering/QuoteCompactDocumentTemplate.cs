/*
 * Builds the compact layout for a quote. BuildSpec turns a quote render model and its layout
 * template into one compact document spec, which the HTML and PDF methods pass to the shared
 * compact primitives. It decides the optional GST and discount columns once, then fills the header
 * fields, the customer, summary and pricing cards, the line table and the totals card. It finishes
 * with acceptance, terms and notes cards and a fixed notice that a quote is not a tax invoice.
 */
using System.Linq;

namespace Jalsavo.Application.DocumentRendering;

internal sealed class QuoteCompactDocumentTemplate : IQuoteDocumentCompositionRenderer
{
    /// <summary>
    /// Pairs the quote document type with the compact style; TemplateId below reads from this
    /// registration.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.Quote, DocumentStyle.Compact),
        "Quote / Compact",
        1,
        true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(QuoteRenderModel model, QuoteLayoutTemplate template)
    {
        return CompactDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));
    }

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(QuoteRenderModel model, QuoteLayoutTemplate template)
    {
        return CompactDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));
    }

    internal static CompactDocumentSpec BuildSpec(QuoteRenderModel model, QuoteLayoutTemplate template)
    {
        var settings = template.Settings;
        var showTax = CompactDocumentRenderingPrimitives.ShowTax(settings);
        // Discounts appear only when the setting is on and at least one line has a non-null,
        // non-zero discount. Discounts of null, 0 and 5 show the column, while all null or zero
        // hide it even with the setting on.
        var showDiscount = settings.ShowLineItemDiscount && model.Lines.Any(line => line.Discount is not (null or 0m));
        // Order is #, Description, Qty, Unit Price, optional GST, optional Discount, Amount. GST
        // comes before Discount here, and the rows must add them in that same order.
        var headers = new List<string> { "#", "Description", "Qty", "Unit Price" };
        if (showTax) headers.Add("GST");
        if (showDiscount) headers.Add("Discount");
        headers.Add("Amount");

        // The Pricing card headline and the Total field both use TotalIncTax. The totals Discount
        // field receives null when the discount total is null or zero. model.Terms feeds the
        // summary card, while payment and deposit terms form the separate Terms card.
        return new CompactDocumentSpec(
            template.DocumentTemplateId.ToString(),
            template.Version,
            "QUOTE",
            model.QuoteNumber,
            model.CurrencyCode,
            model.Company,
            settings,
            [
                CompactDocumentRenderingPrimitives.Field("Quote Date", CompactDocumentRenderingPrimitives.Date(model.QuoteDate)),
                CompactDocumentRenderingPrimitives.Field("Valid Until", CompactDocumentRenderingPrimitives.Date(model.ValidUntil)),
                CompactDocumentRenderingPrimitives.Field("Reference", model.Reference),
                CompactDocumentRenderingPrimitives.Field("Prepared By", model.PreparedBy)
            ],
            model.Status,
            [
                new ModernDocumentCard("Customer", PartyBody(model.Customer, settings.ShowCustomerAddress),
                [
                    CompactDocumentRenderingPrimitives.Field("Attention", model.AttentionTo),
                    CompactDocumentRenderingPrimitives.Field("Email", model.CustomerEmail)
                ],
                model.Customer.Name),
                new ModernDocumentCard("Quote Summary", model.ProjectDescription,
                [
                    CompactDocumentRenderingPrimitives.Field("Project", model.ProjectTitle),
                    CompactDocumentRenderingPrimitives.Field("Terms", model.Terms)
                ]),
                new ModernDocumentCard("Pricing", null,
                [
                    CompactDocumentRenderingPrimitives.Field("Subtotal", CompactDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                    CompactDocumentRenderingPrimitives.Field("GST", CompactDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                    CompactDocumentRenderingPrimitives.Field("Quote Total", CompactDocumentRenderingPrimitives.Money(model.Totals.TotalIncTax, model.CurrencyCode))
                ],
                CompactDocumentRenderingPrimitives.Money(model.Totals.TotalIncTax, model.CurrencyCode))
            ],
            new ModernDocumentTable(
                headers,
                model.Lines.Select(line =>
                {
                    // Row values skip "#", so with both optional columns on there are seven
                    // headers and six values per row.
                    var values = new List<string>
                    {
                        line.Description,
                        CompactDocumentRenderingPrimitives.Quantity(line.Quantity),
                        CompactDocumentRenderingPrimitives.Money(line.UnitPrice, model.CurrencyCode)
                    };
                    if (showTax) values.Add(CompactDocumentRenderingPrimitives.TaxLabel(line.TaxRateName, line.TaxPercent));
                    // Lines without a discount still get an empty cell once the column is shown,
                    // which keeps the amount under the Amount header.
                    if (showDiscount) values.Add(line.Discount is null or 0m ? string.Empty : CompactDocumentRenderingPrimitives.Money(line.Discount.Value, model.CurrencyCode));
                    values.Add(CompactDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode));
                    // ToArray evaluates the projection immediately, so the captured flags apply to
                    // every row while BuildSpec runs.
                    return (IReadOnlyList<string>)values;
                }).ToArray()),
            new ModernDocumentCard("Quote Totals", null,
            [
                CompactDocumentRenderingPrimitives.Field("Subtotal", CompactDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                CompactDocumentRenderingPrimitives.Field("Discount", model.Totals.DiscountTotal is null or 0m ? null : CompactDocumentRenderingPrimitives.Money(model.Totals.DiscountTotal.Value, model.CurrencyCode)),
                CompactDocumentRenderingPrimitives.Field("GST", CompactDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                CompactDocumentRenderingPrimitives.Field("Total", CompactDocumentRenderingPrimitives.Money(model.Totals.TotalIncTax, model.CurrencyCode))
            ]),
            [
                new ModernDocumentCard("Acceptance", model.AcceptanceInstructions,
                [
                    CompactDocumentRenderingPrimitives.Field("Signature", model.SignatureNameLine),
                    CompactDocumentRenderingPrimitives.Field("Date", model.SignatureDateLine)
                ]),
                new ModernDocumentCard("Terms", CompactDocumentRenderingPrimitives.Lines(model.PaymentTerms, model.DepositTerms)),
                new ModernDocumentCard("Notes", model.Notes)
            ],
            "This is a quote only and not a tax invoice.",
            settings.FooterText,
            model.Watermark);
    }

    /// <summary>
    /// Address lines are joined with newlines only when the customer address setting is on; the tax
    /// number is always passed to Lines.
    /// </summary>
    static string PartyBody(RenderParty party, bool showAddress) =>
        CompactDocumentRenderingPrimitives.Lines(showAddress ? string.Join("\n", party.AddressLines) : null, party.TaxNumber);
}
