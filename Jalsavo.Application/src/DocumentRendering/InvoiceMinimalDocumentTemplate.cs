/*
 * Renders a tax invoice in the minimal style as HTML or PDF pages. Both render methods build one
 * MinimalDocumentSpec through BuildSpec and hand it to the shared minimal primitives. BuildSpec
 * derives two values the model does not hold directly: the payment terms in days and a payment
 * status word.
 */
namespace Jalsavo.Application.DocumentRendering;

internal sealed class InvoiceMinimalDocumentTemplate : IInvoiceDocumentCompositionRenderer
{
    /// <summary>
    /// Pairs the invoice document type with the minimal style; TemplateId reads this id back.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(new DocumentTemplateId(DocumentType.Invoice, DocumentStyle.Minimal), "Invoice / Minimal", 1, true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(InvoiceRenderModel model, InvoiceLayoutTemplate template)
        => MinimalDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(InvoiceRenderModel model, InvoiceLayoutTemplate template)
        => MinimalDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));

    private static MinimalDocumentSpec BuildSpec(InvoiceRenderModel model, InvoiceLayoutTemplate template)
    {
        // When the layout template has no settings, the value that InvoiceTemplateCatalog.Find
        // returns for its TemplateId is used instead; the other minimal templates pass
        // template.Settings through unchanged.
        var settings = MinimalDocumentRenderingPrimitives.MinimalSettings(template.Settings ?? InvoiceTemplateCatalog.Find(template.TemplateId));
        // Four cells per line, matching the Description, Qty, Unit Price and Amount headers in
        // order.
        var rows = model.Lines.Select(line => (IReadOnlyList<string>)new[] { line.Description, MinimalDocumentRenderingPrimitives.Quantity(line.Quantity), MinimalDocumentRenderingPrimitives.Money(line.UnitAmount, model.CurrencyCode), MinimalDocumentRenderingPrimitives.Money(line.LineAmount, model.CurrencyCode) }).ToArray();
        // The day gap from issue to due date, clamped at zero. Issued on day number 100 and due on
        // 130 gives 30, which prints "30 Days"; a due date before the issue date prints "0 Days".
        var terms = Math.Max(0, model.DueDate.DayNumber - model.IssueDate.DayNumber);
        // The header fields are the unlabelled issue date, due date, terms and status; the
        // watermark is read from the model's State, not from the model itself.
        return new MinimalDocumentSpec(
            template.DocumentTemplateId.ToString(),
            template.Version,
            "TAX INVOICE",
            "Invoice " + model.InvoiceNumber,
            model.CurrencyCode,
            model.Company,
            settings,
            [
                MinimalDocumentRenderingPrimitives.Field(string.Empty, MinimalDocumentRenderingPrimitives.Date(model.IssueDate)),
                MinimalDocumentRenderingPrimitives.Field("Due", MinimalDocumentRenderingPrimitives.Date(model.DueDate)),
                MinimalDocumentRenderingPrimitives.Field("Terms", $"{terms:0} Days"),
                MinimalDocumentRenderingPrimitives.Field("Status", InvoiceStatus(model))
            ],
            [new ModernDocumentCard("Bill to", PartyBody(model.Customer, settings.ShowCustomerAddress), Emphasis: model.Customer.Name)],
            new ModernDocumentTable(["Description", "Qty", "Unit Price", "Amount"], rows),
            [
                MinimalDocumentRenderingPrimitives.Field("Subtotal", MinimalDocumentRenderingPrimitives.Money(model.Totals.Subtotal, model.CurrencyCode)),
                MinimalDocumentRenderingPrimitives.Field("GST", MinimalDocumentRenderingPrimitives.Money(model.Totals.Tax, model.CurrencyCode)),
                MinimalDocumentRenderingPrimitives.Field("Total", MinimalDocumentRenderingPrimitives.Money(model.Totals.Total, model.CurrencyCode)),
                MinimalDocumentRenderingPrimitives.Field("Amount due", MinimalDocumentRenderingPrimitives.Money(model.Totals.Due, model.CurrencyCode))
            ],
            new ModernDocumentCard("Payment", MinimalDocumentRenderingPrimitives.Lines(settings.PaymentInstructions, model.Remittance)),
            "This is a tax invoice issued by Jalsavo.",
            settings.FooterText,
            model.State.Watermark);
    }

    /// <summary>
    /// A Due of exactly zero gives "Paid" whatever Paid holds. Any other Due, negative included,
    /// falls to the Paid check: Due 50 with Paid 20 gives "Part paid", and Due 50 with Paid 0 gives
    /// "Outstanding".
    /// </summary>
    private static string InvoiceStatus(InvoiceRenderModel model)
        => model.Totals.Due == decimal.Zero ? "Paid" : model.Totals.Paid > decimal.Zero ? "Part paid" : "Outstanding";

    /// <summary>
    /// The address body appears only when ShowCustomerAddress is set; the customer name is passed
    /// separately as emphasis.
    /// </summary>
    private static string PartyBody(RenderParty party, bool showAddress)
        => MinimalDocumentRenderingPrimitives.Lines(showAddress ? string.Join('\n', party.AddressLines) : null);
}
