/*
 * Builds a compact-style purchase request. BuildSpec assembles a CompactDocumentSpec, and both
 * RenderHtml and RenderPdfPages build a fresh spec and hand it to the compact primitives. Line
 * rows come from PurchaseRows, which must follow the same column order as the headers BuildSpec
 * chooses from the tax and account flags. Addresses on the supplier and delivery cards follow
 * ShowCustomerAddress.
 */
namespace Jalsavo.Application.DocumentRendering;

internal sealed class PurchaseRequestCompactDocumentTemplate : IPurchaseRequestDocumentCompositionRenderer
{
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.PurchaseRequest, DocumentStyle.Compact),
        "Purchase Request / Compact",
        1,
        true);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template) =>
        CompactDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(
        PurchaseRequestRenderModel model,
        PurchaseRequestLayoutTemplate template) =>
            CompactDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));

    internal static CompactDocumentSpec BuildSpec(
        PurchaseRequestRenderModel model,
        PurchaseRequestLayoutTemplate template)
    {
        var settings = template.Settings;
        var showTax = CompactDocumentRenderingPrimitives.ShowTax(settings);
        // The setting alone does not add the account column: at least one line needs a non-blank
        // account code, so a request with no lines never shows it.
        var showAccount = settings.ShowLineItemAccount && model.Lines.Any(static line => !string.IsNullOrWhiteSpace(line.AccountCode));
        var headers = new List<string> { "#", "Description" };
        if (showAccount)
        {
            headers.Add("Account");
        }

        headers.AddRange(["Qty", "Unit", "Unit Price"]);
        if (showTax)
        {
            headers.Add("GST");
        }

        // The last column is headed Estimate but holds each line's LineAmountExTax. With tax and
        // account both hidden, the headers are #, Description, Qty, Unit, Unit Price and Estimate.
        headers.Add("Estimate");

        // These must be the same flags that chose the headers above, or the cells shift under the
        // wrong columns.
        var rows = PurchaseRows(model.Lines, showAccount, showTax, model.CurrencyCode, estimated: true);
        // Positional arguments follow the CompactDocumentSpec constructor. This document passes
        // five header fields and three top cards, and the summary card carries its own Department
        // and Requested By fields. The Approval card's Approved By, Position and Date values are
        // passed as the model holds them, with no date formatting.
        return new CompactDocumentSpec(
            template.DocumentTemplateId.ToString(),
            template.Version,
            "PURCHASE REQUEST",
            model.RequestNumber,
            model.CurrencyCode,
            model.Company,
            settings,
            [
                CompactDocumentRenderingPrimitives.Field("Request Date", CompactDocumentRenderingPrimitives.Date(model.RequestDate)),
                CompactDocumentRenderingPrimitives.Field("Required By", CompactDocumentRenderingPrimitives.Date(model.RequiredBy)),
                CompactDocumentRenderingPrimitives.Field("Department", model.Department),
                CompactDocumentRenderingPrimitives.Field("Requested By", model.RequestedBy),
                CompactDocumentRenderingPrimitives.Field("Reference", model.Reference)
            ],
            model.Status,
            [
                new ModernDocumentCard(
                    "Supplier",
                    PartyBody(model.Supplier, settings.ShowCustomerAddress),
                    Emphasis: model.Supplier.Name),
                new ModernDocumentCard(
                    "Delivery To",
                    PartyBody(model.DeliveryTo, settings.ShowCustomerAddress),
                    Emphasis: model.DeliveryTo.Name),
                new ModernDocumentCard(
                    "Request Summary",
                    model.SummaryDescription,
                    [
                        CompactDocumentRenderingPrimitives.Field("Department", model.Department),
                        CompactDocumentRenderingPrimitives.Field("Requested By", model.RequestedBy)
                    ],
                    model.SummaryTitle)
            ],
            new ModernDocumentTable(headers, rows),
            new ModernDocumentCard(
                "Estimated Totals",
                null,
                [
                    CompactDocumentRenderingPrimitives.Field("Estimated Subtotal", CompactDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                    CompactDocumentRenderingPrimitives.Field("GST", CompactDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                    CompactDocumentRenderingPrimitives.Field("Estimated Total", CompactDocumentRenderingPrimitives.Money(model.Totals.EstimatedTotalIncTax, model.CurrencyCode))
                ]),
            [
                new ModernDocumentCard(
                    "Approval",
                    model.ApprovalInstructions,
                    [
                        CompactDocumentRenderingPrimitives.Field("Approved By", model.ApprovedByLine),
                        CompactDocumentRenderingPrimitives.Field("Position", model.PositionLine),
                        CompactDocumentRenderingPrimitives.Field("Date", model.DateLine)
                    ]),
                new ModernDocumentCard("Notes", model.Notes),
                new ModernDocumentCard("Terms & Conditions", model.TermsAndConditions)
            ],
            "This is a purchase request and not a purchase order.",
            settings.FooterText,
            model.Watermark);
    }

    /// <summary>
    /// Projects each line to its cells in header order, using currencyCode for both money cells,
    /// and builds the result with ToArray so every row is produced once.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<string>> PurchaseRows(
        IEnumerable<PurchaseRequestRenderLine> lines,
        bool showAccount,
        bool showTax,
        string currencyCode,
        bool estimated) =>
            lines.Select(line =>
            {
                var cells = new List<string> { line.Description };
                if (showAccount)
                {
                    // A missing account code becomes an empty cell, so the later cells keep their
                    // positions when the account column is on.
                    cells.Add(line.AccountCode ?? string.Empty);
                }

                cells.AddRange(
                [
                    CompactDocumentRenderingPrimitives.Quantity(line.Quantity),
                    line.UnitLabel,
                    CompactDocumentRenderingPrimitives.Money(line.UnitPriceExTax, currencyCode)
                ]);
                if (showTax)
                {
                    cells.Add(CompactDocumentRenderingPrimitives.TaxLabel(line.TaxRateName, line.TaxPercent));
                }

                // The amount cell is always the ex-tax line amount; when the GST column is shown,
                // tax appears only as the label built from the rate name and percent.
                cells.Add(CompactDocumentRenderingPrimitives.Money(line.LineAmountExTax, currencyCode));
                return (IReadOnlyList<string>)cells;
            }).ToArray();

    /// <summary>
    /// Joins address lines with newlines only when showAddress is true, and adds an "Attention: "
    /// line only for a non-blank AttentionTo. Phone and email are passed to Lines unchanged.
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
