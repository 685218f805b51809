/*
 * Builds the Modern-style quote layout: one BuildSpec call turns a quote model and layout template
 * into a ModernDocumentSpec, and the shared primitives render that same spec to HTML or to PDF
 * pages, so both outputs carry the same fields. BuildSpec chooses which optional table columns
 * appear, formats money, dates and quantities through the primitives, and arranges customer,
 * summary, totals, acceptance and notes cards. The class keeps no state beyond its static
 * registration.
 */
namespace Jalsavo.Application.DocumentRendering;

internal sealed class QuoteModernDocumentTemplate : IQuoteDocumentCompositionRenderer
{
    /// <summary>
    /// Registers under the Quote/Modern template id with the label shown, and TemplateId below
    /// reads back from here so the two cannot drift apart.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.Quote, DocumentStyle.Modern),
        "Quote / Modern",
        1,
        true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(QuoteRenderModel model, QuoteLayoutTemplate template) =>
        ModernDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(
        QuoteRenderModel model,
        QuoteLayoutTemplate template) =>
        ModernDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));

    private static ModernDocumentSpec BuildSpec(QuoteRenderModel model, QuoteLayoutTemplate template)
    {
        var settings = template.Settings;
        // The GST column needs the line-tax setting on and a tax display mode other than
        // "summary-only" in any letter case; for example, ShowLineItemTax true with mode
        // "SUMMARY-ONLY" hides it.
        var showTax = settings.ShowLineItemTax && !string.Equals(settings.TaxDisplayMode, "summary-only", StringComparison.OrdinalIgnoreCase);
        // The Discount column also needs at least one line with a non-null, non-zero discount, so
        // a quote where every discount is null or 0 shows no empty column even when the setting is
        // on.
        var showDiscount = settings.ShowLineItemDiscount && model.Lines.Any(line => line.Discount is not null and not 0);
        var columns = new List<string> { "Description", "Qty", "Unit Price" };
        if (showTax)
        {
            columns.Add("GST");
        }

        if (showDiscount)
        {
            columns.Add("Discount");
        }

        // Column order is fixed as Description, Qty, Unit Price, optional GST, optional Discount
        // and Amount, giving 4 to 6 columns; for example, tax shown and discount hidden gives 5.
        columns.Add("Amount");
        var rows = model.Lines.Select(line =>
        {
            // Cells are added in the same order and under the same two flags as the headers, so
            // every row has exactly as many cells as there are columns.
            var cells = new List<string>
            {
                line.Description,
                ModernDocumentRenderingPrimitives.Quantity(line.Quantity),
                ModernDocumentRenderingPrimitives.Money(line.UnitPrice, model.CurrencyCode)
            };
            if (showTax)
            {
                cells.Add(ModernDocumentRenderingPrimitives.TaxLabel(line.TaxRateName, line.TaxPercent));
            }

            if (showDiscount)
            {
                // When the column is shown, a line without a discount gets an empty cell rather
                // than a zero amount, which keeps the later cells in position.
                cells.Add(line.Discount is null or 0 ? string.Empty : ModernDocumentRenderingPrimitives.Money(line.Discount.Value, model.CurrencyCode));
            }

            // Amount is the line amount excluding tax.
            cells.Add(ModernDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode));
            return (IReadOnlyList<string>)cells;
        }).ToArray();

        // The hero card repeats subtotal, GST and total beside the Valid Until date. The Totals
        // card adds a Discount field that receives null instead of a money string when the
        // discount total is null or 0. The disclaimer text is fixed for every quote.
        return new ModernDocumentSpec(
            TemplateId: template.DocumentTemplateId.ToString(),
            TemplateVersion: template.Version,
            Title: DocumentType.Quote.ToString().ToUpperInvariant(),
            DocumentNumber: model.QuoteNumber,
            CurrencyCode: model.CurrencyCode,
            Company: model.Company,
            Settings: settings,
            Metadata:
            [
                ModernDocumentRenderingPrimitives.Field("Quote Number", model.QuoteNumber),
                ModernDocumentRenderingPrimitives.Field("Quote Date", ModernDocumentRenderingPrimitives.Date(model.QuoteDate)),
                ModernDocumentRenderingPrimitives.Field("Valid Until", ModernDocumentRenderingPrimitives.Date(model.ValidUntil)),
                ModernDocumentRenderingPrimitives.Field("Reference", model.Reference),
                ModernDocumentRenderingPrimitives.Field("Prepared By", model.PreparedBy)
            ],
            Status: model.Status,
            LeadCards:
            [
                new ModernDocumentCard(
                    "Customer",
                    PartyBody(model.Customer, settings.ShowCustomerAddress),
                    [
                        ModernDocumentRenderingPrimitives.Field("Attention", model.AttentionTo),
                        ModernDocumentRenderingPrimitives.Field("Email", model.CustomerEmail)
                    ],
                    Emphasis: model.Customer.Name),
                new ModernDocumentCard(
                    "Quote Summary",
                    model.ProjectDescription,
                    [
                        ModernDocumentRenderingPrimitives.Field("Project", model.ProjectTitle),
                        ModernDocumentRenderingPrimitives.Field("Terms", model.Terms)
                    ])
            ],
            Hero: new ModernDocumentHeroCard(
                "Valid Until",
                ModernDocumentRenderingPrimitives.Date(model.ValidUntil),
                [
                    ModernDocumentRenderingPrimitives.Field("Subtotal", ModernDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                    ModernDocumentRenderingPrimitives.Field("GST", ModernDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                    ModernDocumentRenderingPrimitives.Field("Quote Total", ModernDocumentRenderingPrimitives.Money(model.Totals.TotalIncTax, model.CurrencyCode))
                ]),
            Table: new ModernDocumentTable(columns, rows),
            Totals: new ModernDocumentCard(
                "Quote Totals",
                null,
                [
                    ModernDocumentRenderingPrimitives.Field("Subtotal", ModernDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                    ModernDocumentRenderingPrimitives.Field("Discount", model.Totals.DiscountTotal is null or 0 ? null : ModernDocumentRenderingPrimitives.Money(model.Totals.DiscountTotal.Value, model.CurrencyCode)),
                    ModernDocumentRenderingPrimitives.Field("GST", ModernDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                    ModernDocumentRenderingPrimitives.Field("Total", ModernDocumentRenderingPrimitives.Money(model.Totals.TotalIncTax, model.CurrencyCode))
                ]),
            FooterCards:
            [
                new ModernDocumentCard(
                    "Acceptance",
                    model.AcceptanceInstructions,
                    [
                        ModernDocumentRenderingPrimitives.Field("Signature", model.SignatureNameLine),
                        ModernDocumentRenderingPrimitives.Field("Date", model.SignatureDateLine)
                    ]),
                new ModernDocumentCard("Deposit / Payment Terms", ModernDocumentRenderingPrimitives.Lines(model.PaymentTerms, model.DepositTerms)),
                new ModernDocumentCard("Notes", model.Notes)
            ],
            Disclaimer: "This is a quote only and not a tax invoice.",
            FooterText: settings.FooterText,
            Watermark: model.Watermark);
    }

    /// <summary>
    /// Customer address lines are joined with newlines only when the setting allows; otherwise null
    /// goes to Lines and no address reaches the card body.
    /// </summary>
    private static string PartyBody(RenderParty party, bool showAddress) =>
        ModernDocumentRenderingPrimitives.Lines(showAddress ? string.Join('\n', party.AddressLines) : null);
}
