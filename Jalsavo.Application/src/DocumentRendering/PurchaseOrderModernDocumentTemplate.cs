/*
 * Produces a modern-style purchase order by turning the render model and the layout settings into
 * one ModernDocumentSpec, which the shared modern primitives then render either as HTML or as PDF
 * pages. Both render methods build the spec again from the same inputs, so the HTML and PDF
 * outputs share the same columns, fields and cards. The columns of the line table depend on the
 * settings and the data, and each row is built in the same order as the headers so that every cell
 * sits under its heading.
 */
using Jalsavo.Domain;

namespace Jalsavo.Application.DocumentRendering;

internal sealed class PurchaseOrderModernDocumentTemplate : IPurchaseOrderDocumentCompositionRenderer
{
    /// <summary>
    /// A static descriptor that holds the id, display name and version 1. TemplateId reads from it,
    /// so the identity is defined in one place.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.PurchaseOrder, DocumentStyle.Modern),
        "Purchase Order / Modern",
        1,
        IsImplemented: true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(PurchaseOrderRenderModel model, PurchaseOrderLayoutTemplate template)
    {
        return ModernDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));
    }

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(PurchaseOrderRenderModel model, PurchaseOrderLayoutTemplate template)
    {
        return ModernDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));
    }

    private static ModernDocumentSpec BuildSpec(PurchaseOrderRenderModel model, PurchaseOrderLayoutTemplate template)
    {
        var settings = template.Settings;
        // The tax column appears only when per-line tax is enabled and the display mode is not
        // "summary-only". The mode is compared without regard to case, so ShowLineItemTax true
        // with "Summary-Only" still hides the column.
        var showTax = settings.ShowLineItemTax && !string.Equals(settings.TaxDisplayMode, "summary-only", StringComparison.OrdinalIgnoreCase);
        // The account column needs the setting and at least one line with a non-blank account
        // code. With no lines at all, Any is false and the column is left out.
        var showAccount = settings.ShowLineItemAccount && model.Lines.Any(line => !string.IsNullOrWhiteSpace(line.AccountCode));
        // The header order is Description, optional Account, Qty, Unit, Unit Price, optional GST,
        // then Order Amount. That gives 7 columns with both options on and 5 with neither, and the
        // row builder below must add its cells in this same order.
        var headers = new List<string> { "Description" };
        if (showAccount)
        {
            headers.Add("Account");
        }

        headers.AddRange(["Qty", "Unit", "Unit Price"]);
        if (showTax)
        {
            headers.Add("GST");
        }

        headers.Add("Order Amount");
        // The lambda captures showAccount and showTax, so every row gets the same column set as
        // the headers. ToArray builds the rows once, here.
        var rows = model.Lines.Select(line =>
        {
            var row = new List<string> { line.Description };
            if (showAccount)
            {
                // A line with no code gets an empty cell, so its row keeps the same cell count as
                // the headers while other lines supply the column.
                row.Add(line.AccountCode ?? string.Empty);
            }

            row.Add(ModernDocumentRenderingPrimitives.Quantity(line.Quantity));
            row.Add(line.UnitLabel);
            row.Add(ModernDocumentRenderingPrimitives.Money(line.UnitPriceExTax, model.CurrencyCode));
            if (showTax)
            {
                row.Add(ModernDocumentRenderingPrimitives.TaxLabel(line.TaxRateName, line.TaxPercent));
            }

            row.Add(ModernDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode));
            return row;
        }).ToArray();

        // The arguments are positional and must follow the record's parameter order. The hero card
        // and the Order Totals card repeat the same subtotal, GST and total values.
        return new ModernDocumentSpec(
            template.DocumentTemplateId.ToString(),
            template.Version,
            "PURCHASE ORDER",
            model.PurchaseOrderNumber,
            model.CurrencyCode,
            model.Company,
            settings,
            [
                ModernDocumentRenderingPrimitives.Field("PO Number", model.PurchaseOrderNumber),
                ModernDocumentRenderingPrimitives.Field("Order Date", ModernDocumentRenderingPrimitives.Date(model.OrderDate)),
                ModernDocumentRenderingPrimitives.Field("Required By", ModernDocumentRenderingPrimitives.Date(model.RequiredBy)),
                ModernDocumentRenderingPrimitives.Field("Department", model.Department),
                ModernDocumentRenderingPrimitives.Field("Buyer", model.Buyer),
                ModernDocumentRenderingPrimitives.Field("Payment Terms", model.PaymentTerms),
                ModernDocumentRenderingPrimitives.Field("Reference", model.Reference)
            ],
            model.Status,
            [
                new ModernDocumentCard("Supplier", PartyBody(model.Supplier, settings.ShowCustomerAddress), Emphasis: model.Supplier.Name),
                new ModernDocumentCard("Deliver To", PartyBody(model.DeliverTo, settings.ShowCustomerAddress), Emphasis: model.DeliverTo.Name)
            ],
            new ModernDocumentHeroCard(
                "Order Total",
                ModernDocumentRenderingPrimitives.Money(model.Totals.OrderTotalIncTax, model.CurrencyCode),
                [
                    ModernDocumentRenderingPrimitives.Field("Subtotal", ModernDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                    ModernDocumentRenderingPrimitives.Field("GST", ModernDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                    ModernDocumentRenderingPrimitives.Field("Order Total", ModernDocumentRenderingPrimitives.Money(model.Totals.OrderTotalIncTax, model.CurrencyCode))
                ]),
            new ModernDocumentTable(headers, rows),
            new ModernDocumentCard("Order Totals",
                Fields: [
                    ModernDocumentRenderingPrimitives.Field("Subtotal", ModernDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                    ModernDocumentRenderingPrimitives.Field("GST", ModernDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                    ModernDocumentRenderingPrimitives.Field("Order Total", ModernDocumentRenderingPrimitives.Money(model.Totals.OrderTotalIncTax, model.CurrencyCode))
                ]),
            [
                new ModernDocumentCard("Order Summary", model.OrderSummary, Emphasis: model.SummaryTitle),
                new ModernDocumentCard("Order Terms", model.OrderTerms),
                new ModernDocumentCard("Supplier Instructions", model.SupplierInstructions),
                new ModernDocumentCard("Approval Evidence", Fields: [
                    ModernDocumentRenderingPrimitives.Field("Approved By", model.ApprovedBy),
                    ModernDocumentRenderingPrimitives.Field("Position", model.ApproverPosition),
                    ModernDocumentRenderingPrimitives.Field("Date", model.ApprovalDate.HasValue ? ModernDocumentRenderingPrimitives.Date(model.ApprovalDate.Value) : null)
                ]),
                new ModernDocumentCard("Notes", model.Notes)
            ],
            "This is a purchase order and not a tax invoice.",
            settings.FooterText,
            model.Watermark);
    }

    /// <summary>
    /// Builds the text of a party card. Address lines are joined with newlines only when
    /// showAddress is true, and the caller passes ShowCustomerAddress for both the supplier and the
    /// delivery party. Phone and email go through unchanged, while AttentionTo gains an "Attention:
    /// " prefix only when it is not blank.
    /// </summary>
    private static string PartyBody(
        PurchaseRequestParty party,
        bool showAddress)
    {
        return ModernDocumentRenderingPrimitives.Lines(
        [
            showAddress ? string.Join("\n", party.AddressLines) : null,
            party.Phone,
            party.Email,
            string.IsNullOrWhiteSpace(party.AttentionTo) ? null : $"Attention: {party.AttentionTo}"
        ]);
    }
}
