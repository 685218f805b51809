/*
 * Builds a compact-style purchase order. BuildSpec turns the order model and layout template into
 * one CompactDocumentSpec, and RenderHtml and RenderPdfPages each build a fresh spec and pass it
 * to the shared compact primitives. Template settings decide whether the tax and account columns
 * show and whether party addresses are printed on the supplier and delivery cards.
 */
namespace Jalsavo.Application.DocumentRendering;

internal sealed class PurchaseOrderCompactDocumentTemplate : IPurchaseOrderDocumentCompositionRenderer
{
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.PurchaseOrder, DocumentStyle.Compact),
        "Purchase Order / Compact",
        1,
        true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(PurchaseOrderRenderModel model, PurchaseOrderLayoutTemplate template) =>
        CompactDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(
        PurchaseOrderRenderModel model,
        PurchaseOrderLayoutTemplate template) =>
            CompactDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));

    /// <summary>
    /// Returns the full spec without rendering it. Headers and row cells are driven by the same
    /// showAccount and showTax flags, so a column added to one list must be added at the same
    /// position in the other.
    /// </summary>
    internal static CompactDocumentSpec BuildSpec(
        PurchaseOrderRenderModel model,
        PurchaseOrderLayoutTemplate template)
    {
        var settings = template.Settings;
        var showTax = CompactDocumentRenderingPrimitives.ShowTax(settings);
        // The account column needs both the setting and at least one line with a non-blank account
        // code. With no lines, or only blank codes, Any is false and the column is dropped even
        // when the setting is on.
        var showAccount = settings.ShowLineItemAccount && model.Lines.Any(static line => !string.IsNullOrWhiteSpace(line.AccountCode));
        var headers = new List<string> { "#", "Description" };
        if (showAccount)
        {
            headers.Add("Account");
        }

        // With both flags true the headers are #, Description, Account, Qty, Unit, Unit Price, GST
        // and Amount, which is eight; with both flags false there are six.
        headers.AddRange(["Qty", "Unit", "Unit Price"]);
        if (showTax)
        {
            headers.Add("GST");
        }

        headers.Add("Amount");

        // Each row is built in header order. The "#" column has no value here, since the renderer
        // numbers the rows, so each row holds one fewer entry than the headers.
        var rows = model.Lines.Select(line =>
        {
            var cells = new List<string> { line.Description };
            if (showAccount)
            {
                // A line without an account code still gets an empty cell, so the later cells stay
                // under their headers when the column is shown.
                cells.Add(line.AccountCode ?? string.Empty);
            }

            cells.AddRange(
            [
                CompactDocumentRenderingPrimitives.Quantity(line.Quantity),
                line.UnitLabel,
                CompactDocumentRenderingPrimitives.Money(line.UnitPriceExTax, model.CurrencyCode)
            ]);
            if (showTax)
            {
                cells.Add(CompactDocumentRenderingPrimitives.TaxLabel(line.TaxRateName, line.TaxPercent));
            }

            cells.Add(CompactDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode));
            // ToArray below builds every row once here, so the renderer receives finished lists
            // rather than a deferred query.
            return (IReadOnlyList<string>)cells;
        }).ToArray();

        // Arguments are positional and must follow the CompactDocumentSpec constructor order:
        // template id string and version, title and number, currency, company, settings, header
        // fields, status, top cards, line table, totals card, closing cards, disclaimer, footer
        // text and watermark. GST and order total appear both in the top Order Total card and in
        // the Order Totals block. An absent ApprovalDate passes null to Field instead of calling
        // Date.
        return new CompactDocumentSpec(
            template.DocumentTemplateId.ToString(),
            template.Version,
            "PURCHASE ORDER",
            model.PurchaseOrderNumber,
            model.CurrencyCode,
            model.Company,
            settings,
            [
                CompactDocumentRenderingPrimitives.Field("Order Date", CompactDocumentRenderingPrimitives.Date(model.OrderDate)),
                CompactDocumentRenderingPrimitives.Field("Required By", CompactDocumentRenderingPrimitives.Date(model.RequiredBy)),
                CompactDocumentRenderingPrimitives.Field("Department", model.Department),
                CompactDocumentRenderingPrimitives.Field("Buyer", model.Buyer),
                CompactDocumentRenderingPrimitives.Field("Payment Terms", model.PaymentTerms),
                CompactDocumentRenderingPrimitives.Field("Reference", model.Reference)
            ],
            model.Status,
            [
                new ModernDocumentCard(
                    "Supplier",
                    PartyBody(model.Supplier, settings.ShowCustomerAddress),
                    Emphasis: model.Supplier.Name),
                new ModernDocumentCard(
                    "Deliver To",
                    PartyBody(model.DeliverTo, settings.ShowCustomerAddress),
                    Emphasis: model.DeliverTo.Name),
                new ModernDocumentCard("Order Summary", model.OrderSummary, Emphasis: model.SummaryTitle),
                new ModernDocumentCard(
                    "Order Total",
                    null,
                    [
                        CompactDocumentRenderingPrimitives.Field("GST", CompactDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                        CompactDocumentRenderingPrimitives.Field("Order Total", CompactDocumentRenderingPrimitives.Money(model.Totals.OrderTotalIncTax, model.CurrencyCode))
                    ],
                    CompactDocumentRenderingPrimitives.Money(model.Totals.OrderTotalIncTax, model.CurrencyCode))
            ],
            new ModernDocumentTable(headers, rows),
            new ModernDocumentCard(
                "Order Totals",
                null,
                [
                    CompactDocumentRenderingPrimitives.Field("Subtotal", CompactDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                    CompactDocumentRenderingPrimitives.Field("GST", CompactDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                    CompactDocumentRenderingPrimitives.Field("Order Total", CompactDocumentRenderingPrimitives.Money(model.Totals.OrderTotalIncTax, model.CurrencyCode))
                ]),
            [
                new ModernDocumentCard("Order Terms", model.OrderTerms),
                new ModernDocumentCard("Supplier Instructions", model.SupplierInstructions),
                new ModernDocumentCard(
                    "Approval",
                    null,
                    [
                        CompactDocumentRenderingPrimitives.Field("Approved By", model.ApprovedBy),
                        CompactDocumentRenderingPrimitives.Field("Position", model.ApproverPosition),
                        CompactDocumentRenderingPrimitives.Field("Date", model.ApprovalDate.HasValue ? CompactDocumentRenderingPrimitives.Date(model.ApprovalDate.Value) : null)
                    ])
            ],
            "This is a purchase order and not a tax invoice.",
            settings.FooterText,
            model.Watermark);
    }

    /// <summary>
    /// Address lines are joined with newlines only when showAddress is true, and the caller takes
    /// that value from ShowCustomerAddress for both parties. Attention text gets an "Attention: "
    /// prefix only when it is non-blank; otherwise null is passed to Lines.
    /// </summary>
    private static string PartyBody(PurchaseRequestParty party, bool showAddress) =>
        CompactDocumentRenderingPrimitives.Lines(
        [
            showAddress ? string.Join("\n", party.AddressLines) : null,
            party.Phone,
            party.Email,
            string.IsNullOrWhiteSpace(party.AttentionTo) ? null : $"Attention: {party.AttentionTo}"
        ]);
}
