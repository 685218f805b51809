/*
 * Builds the "Modern" style credit note by turning a credit note render model and its layout
 * template into one ModernDocumentSpec, which the shared modern rendering primitives then draw as
 * HTML or as PDF pages. BuildSpec is the single place where layout settings decide which line-item
 * columns appear, and it fills each row in the same conditional order as the header. Each render
 * call rebuilds the spec from its inputs and keeps no state between calls, so the HTML and PDF
 * outputs for the same inputs carry the same content.
 */
using System.Linq;

namespace Jalsavo.Application.DocumentRendering;

/// <summary>
/// Credit note renderer for the Modern style, exposed through its static Registration and
/// TemplateId.
/// </summary>
internal sealed class CreditNoteModernDocumentTemplate : ICreditNoteDocumentCompositionRenderer
{
    /// <summary>
    /// TemplateId is read back from this static registration, so the two can never disagree.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.CreditNote, DocumentStyle.Modern),
        "Credit Note / Modern",
        1,
        true,
        null);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    /// <summary>
    /// Builds the spec and hands it to the shared HTML renderer.
    /// </summary>
    public string RenderHtml(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
        => ModernDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));

    /// <summary>
    /// Builds the spec in the same way as RenderHtml, so the PDF pages carry the same fields, cards
    /// and table as the HTML.
    /// </summary>
    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
        => ModernDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));

    private static ModernDocumentSpec BuildSpec(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
    {
        var settings = template.Settings;
        // The GST column needs ShowLineItemTax and a TaxDisplayMode other than "summary-only",
        // compared ignoring case; "Summary-Only" hides it, while a null mode does not match and
        // leaves it shown.
        var showTax = settings.ShowLineItemTax && !string.Equals(settings.TaxDisplayMode, "summary-only", StringComparison.OrdinalIgnoreCase);
        // The Discount column appears only if at least one line has a non-null, non-zero discount,
        // so an empty Lines list never shows it.
        var showDiscount = settings.ShowLineItemDiscount && model.Lines.Any(line => line.Discount is not null and not decimal.Zero);

        // Header order is fixed: Description, Qty and Unit Price, then optional GST and Discount,
        // then Credit Amount. With tax shown and no discounts this gives five columns.
        var columns = new List<string> { "Description", "Qty", "Unit Price" };
        if (showTax) columns.Add("GST");
        if (showDiscount) columns.Add("Discount");
        columns.Add("Credit Amount");

        var rows = model.Lines
            .Select(line =>
            {
                // Each row must add its cells under the same showTax and showDiscount conditions
                // as the header, so cell counts match the columns.
                var row = new List<string>
                {
                    line.Description,
                    ModernDocumentRenderingPrimitives.Quantity(line.Quantity),
                    ModernDocumentRenderingPrimitives.Money(line.UnitPrice, model.CurrencyCode)
                };
                if (showTax) row.Add(ModernDocumentRenderingPrimitives.TaxLabel(line.TaxRateName, line.TaxPercent));
                // When the column is shown, lines without a discount get an empty cell, which
                // keeps the row aligned with the header.
                if (showDiscount) row.Add(line.Discount is null or decimal.Zero ? string.Empty : ModernDocumentRenderingPrimitives.Money(line.Discount.Value, model.CurrencyCode));
                // The per-line credit amount is ex tax, while the hero card below shows the
                // tax-inclusive CreditAmountIncTax.
                row.Add(ModernDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode));
                // The cast lets ToArray produce an array of IReadOnlyList<string>, the row type
                // the table takes.
                return (IReadOnlyList<string>)row;
            })
            .ToArray();

        // Arguments are positional: title and metadata fields, the status, the customer and reason
        // cards, the hero total, the line table, the totals card, the allocation, refund and notes
        // cards, a fixed disclaimer, the footer and the watermark. Optional values such as dates
        // and amounts are passed as null instead of being formatted when absent.
        return new ModernDocumentSpec(
            template.DocumentTemplateId.ToString(),
            template.Version,
            "CREDIT NOTE",
            model.CreditNoteNumber,
            model.CurrencyCode,
            model.Company,
            settings,
            new[]
            {
                ModernDocumentRenderingPrimitives.Field("Credit Note Number", model.CreditNoteNumber),
                ModernDocumentRenderingPrimitives.Field("Credit Note Date", ModernDocumentRenderingPrimitives.Date(model.CreditNoteDate)),
                ModernDocumentRenderingPrimitives.Field("Original Invoice", model.OriginalInvoiceNumber),
                ModernDocumentRenderingPrimitives.Field("Original Invoice Date", model.OriginalInvoiceDate is null ? null : ModernDocumentRenderingPrimitives.Date(model.OriginalInvoiceDate.Value)),
                ModernDocumentRenderingPrimitives.Field("Reference", model.Reference),
                ModernDocumentRenderingPrimitives.Field("Prepared By", model.PreparedBy)
            },
            model.Status,
            new[]
            {
                new ModernDocumentCard(
                    "Customer",
                    PartyBody(model.Customer, settings.ShowCustomerAddress),
                    new[]
                    {
                        ModernDocumentRenderingPrimitives.Field("Attention", model.AttentionTo),
                        ModernDocumentRenderingPrimitives.Field("Email", model.CustomerEmail)
                    },
                    model.Customer.Name),
                new ModernDocumentCard(
                    "Reason For Credit",
                    ModernDocumentRenderingPrimitives.Lines(model.ReasonDescription, model.AdjustmentReason),
                    null,
                    model.ReasonTitle)
            },
            new ModernDocumentHeroCard(
                "Credit Amount",
                ModernDocumentRenderingPrimitives.Money(model.CreditAmountIncTax, model.CurrencyCode),
                new[]
                {
                    ModernDocumentRenderingPrimitives.Field("Credit Subtotal", ModernDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                    ModernDocumentRenderingPrimitives.Field("Tax Credit", ModernDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                    ModernDocumentRenderingPrimitives.Field("Credit Total", ModernDocumentRenderingPrimitives.Money(model.Totals.TotalIncTax, model.CurrencyCode))
                }),
            new ModernDocumentTable(columns, rows),
            new ModernDocumentCard(
                "Credit Totals",
                null,
                new[]
                {
                    ModernDocumentRenderingPrimitives.Field("Credit Subtotal", ModernDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                    ModernDocumentRenderingPrimitives.Field("Discount", model.Totals.DiscountTotal is null or decimal.Zero ? null : ModernDocumentRenderingPrimitives.Money(model.Totals.DiscountTotal.Value, model.CurrencyCode)),
                    ModernDocumentRenderingPrimitives.Field("Tax Credit", ModernDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                    ModernDocumentRenderingPrimitives.Field("Credit Total", ModernDocumentRenderingPrimitives.Money(model.Totals.TotalIncTax, model.CurrencyCode))
                },
                null),
            new[]
            {
                new ModernDocumentCard(
                    "Allocation / Applied To",
                    null,
                    new[]
                    {
                        ModernDocumentRenderingPrimitives.Field("Applied To", model.AppliedToInvoiceNumber),
                        ModernDocumentRenderingPrimitives.Field("Applied Date", model.AppliedToInvoiceDate is null ? null : ModernDocumentRenderingPrimitives.Date(model.AppliedToInvoiceDate.Value)),
                        ModernDocumentRenderingPrimitives.Field("Original Amount", model.OriginalInvoiceAmount is null ? null : ModernDocumentRenderingPrimitives.Money(model.OriginalInvoiceAmount.Value, model.CurrencyCode)),
                        ModernDocumentRenderingPrimitives.Field("Remaining Balance", model.RemainingBalance is null ? null : ModernDocumentRenderingPrimitives.Money(model.RemainingBalance.Value, model.CurrencyCode))
                    },
                    null),
                new ModernDocumentCard(
                    "Refund Details",
                    model.RefundInstructions,
                    new[]
                    {
                        ModernDocumentRenderingPrimitives.Field("Allocation", model.AllocationStatus),
                        ModernDocumentRenderingPrimitives.Field("Bank", model.BankDetails?.Bank)
                    },
                    null),
                new ModernDocumentCard("Notes", model.Notes, null, null)
            },
            "This is a credit note and not a tax invoice.",
            settings.FooterText,
            model.Watermark);
    }

    /// <summary>
    /// Passes null to Lines when the address is hidden; otherwise joins the address lines with
    /// newlines into one string.
    /// </summary>
    private static string? PartyBody(RenderParty party, bool showAddress)
        => ModernDocumentRenderingPrimitives.Lines(showAddress ? string.Join("\n", party.AddressLines) : null);
}
