/*
 * Builds the compact layout for a tax invoice. BuildSpec maps an invoice render model and its
 * layout template into one compact document spec, and the HTML and PDF methods each pass a freshly
 * built spec to the shared compact primitives. Along the way it settles which settings apply and
 * which optional table columns appear. It also works out the payment terms in days and a status
 * label derived from the watermark, the source status and the totals.
 */
using System.Linq;

namespace Jalsavo.Application.DocumentRendering;

internal sealed class InvoiceCompactDocumentTemplate : IInvoiceDocumentCompositionRenderer
{
    /// <summary>
    /// Pairs the invoice document type with the compact style; the instance TemplateId reads from
    /// here.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.Invoice, DocumentStyle.Compact),
        "Invoice / Compact",
        1,
        true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(InvoiceRenderModel model, InvoiceLayoutTemplate template)
    {
        return CompactDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));
    }

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(InvoiceRenderModel model, InvoiceLayoutTemplate template)
    {
        return CompactDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));
    }

    internal static CompactDocumentSpec BuildSpec(InvoiceRenderModel model, InvoiceLayoutTemplate template)
    {
        // When the layout template carries no settings, they are looked up in the invoice template
        // catalog by template id, so every later read of settings uses that catalog entry.
        var settings = template.Settings ?? InvoiceTemplateCatalog.Find(template.TemplateId);
        var showTax = CompactDocumentRenderingPrimitives.ShowTax(settings);
        // Both optional flags are read once and reused for the headers and the rows, so the two
        // stay in step.
        var showAccount = settings.ShowLineItemAccount;
        // Column order is #, Description, optional Account, Qty, Unit Price, optional GST, Amount.
        // With both options on that is seven headers, with both off five, and rows never fill the
        // "#" column.
        var headers = new List<string> { "#", "Description" };
        if (showAccount) headers.Add("Account");
        headers.AddRange(["Qty", "Unit Price"]);
        if (showTax) headers.Add("GST");
        headers.Add("Amount");

        // Payment terms count the days between the issue and due dates, clamped at zero: day
        // numbers 100 and 130 give "30 Days", and a due date before the issue date gives "0 Days".
        // Notes feed both the summary card body and the Notes card, and the Amount Due card's
        // headline repeats Totals.Due.
        return new CompactDocumentSpec(
            template.DocumentTemplateId.ToString(),
            template.Version,
            "TAX INVOICE",
            model.InvoiceNumber,
            model.CurrencyCode,
            model.Company,
            settings,
            [
                CompactDocumentRenderingPrimitives.Field("Invoice Date", CompactDocumentRenderingPrimitives.Date(model.IssueDate)),
                CompactDocumentRenderingPrimitives.Field("Due Date", CompactDocumentRenderingPrimitives.Date(model.DueDate)),
                CompactDocumentRenderingPrimitives.Field("Payment Terms", $"{Math.Max(0, model.DueDate.DayNumber - model.IssueDate.DayNumber):0} Days")
            ],
            InvoiceStatus(model),
            [
                new ModernDocumentCard("Bill To", PartyBody(model.Customer, settings.ShowCustomerAddress),
                [CompactDocumentRenderingPrimitives.Field("Email", model.Customer.Email)],
                model.Customer.Name),
                new ModernDocumentCard("Invoice Summary", model.Notes,
                [
                    CompactDocumentRenderingPrimitives.Field("Currency", model.CurrencyCode),
                    CompactDocumentRenderingPrimitives.Field("Line Amounts", model.LineAmountType)
                ]),
                new ModernDocumentCard("Amount Due", null,
                [
                    CompactDocumentRenderingPrimitives.Field("Subtotal", CompactDocumentRenderingPrimitives.Money(model.Totals.Subtotal, model.CurrencyCode)),
                    CompactDocumentRenderingPrimitives.Field("GST", CompactDocumentRenderingPrimitives.Money(model.Totals.Tax, model.CurrencyCode)),
                    CompactDocumentRenderingPrimitives.Field("Amount Due", CompactDocumentRenderingPrimitives.Money(model.Totals.Due, model.CurrencyCode))
                ],
                CompactDocumentRenderingPrimitives.Money(model.Totals.Due, model.CurrencyCode))
            ],
            new ModernDocumentTable(
                headers,
                model.Lines.Select(line =>
                {
                    // Values are appended under the same flags and in the same order as the
                    // headers, so each value lands under its own column.
                    var values = new List<string> { line.Description };
                    if (showAccount) values.Add(line.Account);
                    values.Add(CompactDocumentRenderingPrimitives.Quantity(line.Quantity));
                    values.Add(CompactDocumentRenderingPrimitives.Money(line.UnitAmount, model.CurrencyCode));
                    // Unlike the credit note and quote templates, the GST cell shows the line's
                    // raw tax type rather than a label built from a rate name and percent.
                    if (showTax) values.Add(line.TaxType);
                    values.Add(CompactDocumentRenderingPrimitives.Money(line.LineAmount, model.CurrencyCode));
                    return (IReadOnlyList<string>)values;
                }).ToArray()),
            new ModernDocumentCard("Totals", null,
            [
                CompactDocumentRenderingPrimitives.Field("Subtotal", CompactDocumentRenderingPrimitives.Money(model.Totals.Subtotal, model.CurrencyCode)),
                CompactDocumentRenderingPrimitives.Field("GST", CompactDocumentRenderingPrimitives.Money(model.Totals.Tax, model.CurrencyCode)),
                CompactDocumentRenderingPrimitives.Field("Total", CompactDocumentRenderingPrimitives.Money(model.Totals.Total, model.CurrencyCode)),
                CompactDocumentRenderingPrimitives.Field("Paid", CompactDocumentRenderingPrimitives.Money(model.Totals.Paid, model.CurrencyCode)),
                CompactDocumentRenderingPrimitives.Field("Amount Due", CompactDocumentRenderingPrimitives.Money(model.Totals.Due, model.CurrencyCode))
            ]),
            [
                new ModernDocumentCard("Payment Details", CompactDocumentRenderingPrimitives.Lines(settings.PaymentInstructions, model.Remittance)),
                new ModernDocumentCard("Notes", model.Notes),
                new ModernDocumentCard("Balance Due", null,
                [
                    CompactDocumentRenderingPrimitives.Field("Due Date", CompactDocumentRenderingPrimitives.Date(model.DueDate)),
                    CompactDocumentRenderingPrimitives.Field("Amount Due", CompactDocumentRenderingPrimitives.Money(model.Totals.Due, model.CurrencyCode))
                ])
            ],
            "This is a tax invoice generated by Jalsavo.",
            settings.FooterText,
            model.State.Watermark);
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: draft, then void, then fully paid,
    /// then part paid or outstanding. A watermark of "VOID DRAFT" therefore yields "Draft", and a
    /// zero Due yields "Paid" even when nothing was paid.
    /// </summary>
    static string InvoiceStatus(InvoiceRenderModel model)
    {
        // Matching is a case-insensitive substring test on both the watermark and the source
        // status, so a match in either one is enough.
        if (model.State.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase) || model.State.SourceStatus.Contains("DRAFT", StringComparison.OrdinalIgnoreCase)) return "Draft";
        if (model.State.Watermark.Contains("VOID", StringComparison.OrdinalIgnoreCase) || model.State.SourceStatus.Contains("VOID", StringComparison.OrdinalIgnoreCase)) return "Voided";
        if (model.Totals.Due == 0) return "Paid";
        // Any non-zero Due reaches this line, including a negative one. Paid 40 gives "Part Paid",
        // and Paid 0 gives "Outstanding".
        return model.Totals.Paid > 0 ? "Part Paid" : "Outstanding";
    }

    /// <summary>
    /// Same party formatting as the other compact templates: address lines are joined with newlines
    /// only when shown, and the tax number is always passed.
    /// </summary>
    static string PartyBody(RenderParty party, bool showAddress) =>
        CompactDocumentRenderingPrimitives.Lines(showAddress ? string.Join("\n", party.AddressLines) : null, party.TaxNumber);
}
