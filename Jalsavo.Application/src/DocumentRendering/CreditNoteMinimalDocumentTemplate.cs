/*
 * Renders a credit note in the minimal style, either as HTML or as PDF pages. Both render methods
 * pass the model and layout template through BuildSpec, which flattens the credit note into one
 * MinimalDocumentSpec of text, fields, cards and a line table. That spec goes to the shared
 * minimal primitives, so the HTML and PDF output come from the same description and change
 * together.
 */
namespace Jalsavo.Application.DocumentRendering;

internal sealed class CreditNoteMinimalDocumentTemplate : ICreditNoteDocumentCompositionRenderer
{
    /// <summary>
    /// Pairs the credit-note document type with the minimal style; TemplateId reads this id back,
    /// so the instance and the static registration report the same id.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(new DocumentTemplateId(DocumentType.CreditNote, DocumentStyle.Minimal), "Credit Note / Minimal", 1, true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    /// <summary>
    /// The spec is rebuilt on every call, and nothing is shared between the HTML and PDF paths.
    /// </summary>
    public string RenderHtml(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
        => MinimalDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
        => MinimalDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));

    private static MinimalDocumentSpec BuildSpec(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
    {
        // Settings come straight from the layout template, with no catalogue fallback such as the
        // invoice template uses.
        var settings = MinimalDocumentRenderingPrimitives.MinimalSettings(template.Settings);
        // Each line becomes four strings in the same order as the table headers: description,
        // quantity, unit price and ex-tax amount, with money in the credit note's currency. A new
        // column needs this array and the header list changed together.
        var rows = model.Lines.Select(line => (IReadOnlyList<string>)new[] { line.Description, MinimalDocumentRenderingPrimitives.Quantity(line.Quantity), MinimalDocumentRenderingPrimitives.Money(line.UnitPrice, model.CurrencyCode), MinimalDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode) }).ToArray();
        // The header fields are the date, with an empty label, and the invoice being credited; the
        // closing card's body is the refund instructions.
        return new MinimalDocumentSpec(
            template.DocumentTemplateId.ToString(),
            template.Version,
            "CREDIT NOTE",
            "Credit Note " + model.CreditNoteNumber,
            model.CurrencyCode,
            model.Company,
            settings,
            [
                MinimalDocumentRenderingPrimitives.Field(string.Empty, MinimalDocumentRenderingPrimitives.Date(model.CreditNoteDate)),
                MinimalDocumentRenderingPrimitives.Field("Re", model.OriginalInvoiceNumber)
            ],
            [
                new ModernDocumentCard("Issued to", PartyBody(model.Customer, settings.ShowCustomerAddress), Emphasis: model.Customer.Name),
                new ModernDocumentCard("Reason for credit", MinimalDocumentRenderingPrimitives.Lines(model.ReasonDescription, model.AdjustmentReason))
            ],
            new ModernDocumentTable(["Description", "Qty", "Unit Price", "Amount"], rows),
            [
                MinimalDocumentRenderingPrimitives.Field("Subtotal", MinimalDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                MinimalDocumentRenderingPrimitives.Field("GST", MinimalDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                MinimalDocumentRenderingPrimitives.Field("Total credit", MinimalDocumentRenderingPrimitives.Money(model.Totals.TotalIncTax, model.CurrencyCode))
            ],
            new ModernDocumentCard("Applied to", model.RefundInstructions, [MinimalDocumentRenderingPrimitives.Field("Invoice", model.AppliedToInvoiceNumber), MinimalDocumentRenderingPrimitives.Field("Amount applied", MinimalDocumentRenderingPrimitives.Money(model.CreditAmountIncTax, model.CurrencyCode))]),
            "This is a credit note and not a tax invoice.",
            settings.FooterText,
            model.Watermark);
    }

    /// <summary>
    /// Joins the address lines with newlines only when ShowCustomerAddress is set, and passes null
    /// otherwise; the party name goes separately as the card's emphasis.
    /// </summary>
    private static string PartyBody(RenderParty party, bool showAddress)
        => MinimalDocumentRenderingPrimitives.Lines(showAddress ? string.Join('\n', party.AddressLines) : null);
}
