/*
 * Builds the modern-style purchase request document by turning a render model and a layout
 * template into one ModernDocumentSpec. RenderHtml and RenderPdfPages both pass that spec to the
 * shared modern rendering primitives, so both formats get the same columns, fields and cards.
 * Which table columns appear is decided once, from the settings and the line data. Each row is
 * then built with the same checks in the same order, so its cells match the headers. The totals
 * appear twice, in the hero card and in a separate totals card, and both read from model.Totals.
 */
namespace Jalsavo.Application.DocumentRendering;

internal sealed class PurchaseRequestModernDocumentTemplate : IPurchaseRequestDocumentCompositionRenderer
{
    /// <summary>
    /// The registration is created once for the type, and TemplateId reads its id from it, so every
    /// instance reports the same id as the registration.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.PurchaseRequest, DocumentStyle.Modern),
        "Purchase Request / Modern",
        1,
        true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    /// <summary>
    /// The spec is rebuilt on every call, so producing both HTML and PDF builds it twice from the
    /// same inputs.
    /// </summary>
    public string RenderHtml(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template) =>
        ModernDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template) =>
        ModernDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));

    private static ModernDocumentSpec BuildSpec(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template)
    {
        var settings = template.Settings;
        // The per-line GST column needs line tax turned on and a display mode other than
        // "summary-only", compared case-insensitively. For example, ShowLineItemTax true with mode
        // "Summary-Only" hides the column, while the GST totals fields are still added below.
        var showTax = settings.ShowLineItemTax && !string.Equals(settings.TaxDisplayMode, "summary-only", StringComparison.OrdinalIgnoreCase);
        // The Account column needs the setting turned on and at least one line with a non-blank
        // account code. With no lines, Any is false and the column is left out.
        var showAccount = settings.ShowLineItemAccount && model.Lines.Any(line => !string.IsNullOrWhiteSpace(line.AccountCode));
        var columns = new List<string> { "Description" };
        if (showAccount)
        {
            columns.Add("Account");
        }

        // The header order is Description, optional Account, Qty, Unit, Unit Price, optional GST,
        // then Estimate. The row builder below must add cells in exactly this order and use the
        // same two flags.
        columns.AddRange(["Qty", "Unit", "Unit Price"]);
        if (showTax)
        {
            columns.Add("GST");
        }

        columns.Add("Estimate");
        var rows = model.Lines.Select(line =>
        {
            var row = new List<string> { line.Description };
            if (showAccount)
            {
                // When the column is shown, a line without an account code gets an empty cell so
                // the later cells stay under the right headers.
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
            // The cast makes the array element type IReadOnlyList<string> rather than
            // List<string>, so the array can be passed as the table rows.
            return (IReadOnlyList<string>)row;
        }).ToArray();

        // The arguments are positional, so the order below must follow the ModernDocumentSpec
        // constructor. The supplier and delivery cards both use ShowCustomerAddress to decide
        // whether addresses appear, and the disclaimer text is fixed for every request.
        return new ModernDocumentSpec(
            template.DocumentTemplateId.ToString(),
            template.Version,
            "PURCHASE REQUEST",
            model.RequestNumber,
            model.CurrencyCode,
            model.Company,
            settings,
            [
                ModernDocumentRenderingPrimitives.Field("Request Number", model.RequestNumber),
                ModernDocumentRenderingPrimitives.Field("Request Date", ModernDocumentRenderingPrimitives.Date(model.RequestDate)),
                ModernDocumentRenderingPrimitives.Field("Required By", ModernDocumentRenderingPrimitives.Date(model.RequiredBy)),
                ModernDocumentRenderingPrimitives.Field("Department", model.Department),
                ModernDocumentRenderingPrimitives.Field("Requested By", model.RequestedBy),
                ModernDocumentRenderingPrimitives.Field("Reference", model.Reference)
            ],
            model.Status,
            [
                new ModernDocumentCard("Supplier", PartyBody(model.Supplier, settings.ShowCustomerAddress), Emphasis: model.Supplier.Name),
                new ModernDocumentCard("Delivery To", PartyBody(model.DeliveryTo, settings.ShowCustomerAddress), Emphasis: model.DeliveryTo.Name)
            ],
            new ModernDocumentHeroCard("Estimated Total", ModernDocumentRenderingPrimitives.Money(model.Totals.EstimatedTotalIncTax, model.CurrencyCode), [
                ModernDocumentRenderingPrimitives.Field("Estimated Subtotal", ModernDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                ModernDocumentRenderingPrimitives.Field("GST", ModernDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                ModernDocumentRenderingPrimitives.Field("Estimated Total", ModernDocumentRenderingPrimitives.Money(model.Totals.EstimatedTotalIncTax, model.CurrencyCode))
            ]),
            new ModernDocumentTable(columns, rows),
            new ModernDocumentCard("Estimated Totals",
                Fields: [
                    ModernDocumentRenderingPrimitives.Field("Estimated Subtotal", ModernDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                    ModernDocumentRenderingPrimitives.Field("GST", ModernDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                    ModernDocumentRenderingPrimitives.Field("Estimated Total", ModernDocumentRenderingPrimitives.Money(model.Totals.EstimatedTotalIncTax, model.CurrencyCode))
                ]),
            [
                new ModernDocumentCard("Request Summary", model.SummaryDescription, Emphasis: model.SummaryTitle),
                new ModernDocumentCard("Requested By / Department", Fields: [
                    ModernDocumentRenderingPrimitives.Field("Requested By", model.RequestedBy),
                    ModernDocumentRenderingPrimitives.Field("Department", model.Department),
                    ModernDocumentRenderingPrimitives.Field("Required By", ModernDocumentRenderingPrimitives.Date(model.RequiredBy))
                ]),
                new ModernDocumentCard("Approval", model.ApprovalInstructions, Fields: [
                    ModernDocumentRenderingPrimitives.Field("Approved By", model.ApprovedByLine),
                    ModernDocumentRenderingPrimitives.Field("Position", model.PositionLine),
                    ModernDocumentRenderingPrimitives.Field("Date", model.DateLine)
                ]),
                new ModernDocumentCard("Notes", model.Notes),
                new ModernDocumentCard("Terms & Conditions", model.TermsAndConditions)
            ],
            "This is a purchase request and not a purchase order.",
            settings.FooterText,
            model.Watermark);
    }

    /// <summary>
    /// Builds a party's text block. The address lines are joined with newlines only when
    /// showAddress is true, and null is passed instead when it is false. A blank AttentionTo also
    /// becomes null, and a present one becomes, for example, "Attention: Stores".
    /// </summary>
    private static string PartyBody(PurchaseRequestParty party, bool showAddress) =>
        ModernDocumentRenderingPrimitives.Lines(
            showAddress ? string.Join("\n", party.AddressLines) : null,
            party.Phone,
            party.Email,
            string.IsNullOrWhiteSpace(party.AttentionTo) ? null : $"Attention: {party.AttentionTo}");
}
