/*
 * Turns a credit note render model and its layout template into one compact document spec, then
 * hands that spec to the shared compact primitives for either HTML or PDF page output. BuildSpec
 * does all the mapping. It fixes the table columns from the template settings and fills the header
 * fields, three summary cards, the line rows, a totals card and three trailing cards. Both render
 * methods call it afresh, so the HTML and PDF outputs come from the same mapping of the same
 * inputs.
 */
using System.Linq;

namespace Jalsavo.Application.DocumentRendering;

internal sealed class CreditNoteCompactDocumentTemplate : ICreditNoteDocumentCompositionRenderer
{
    /// <summary>
    /// Static, so the template's identity can be read without an instance; the id pairs the credit
    /// note document type with the compact style.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.CreditNote, DocumentStyle.Compact),
        "Credit Note / Compact",
        1,
        true);

    /// <summary>
    /// Reads through to the static registration, so an instance always reports the same id that was
    /// registered.
    /// </summary>
    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
    {
        return CompactDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));
    }

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
    {
        return CompactDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));
    }

    internal static CompactDocumentSpec BuildSpec(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
    {
        var settings = template.Settings;
        // Computed once and shared by the header list and every row, which keeps the GST column
        // either present in both or absent from both.
        var showTax = CompactDocumentRenderingPrimitives.ShowTax(settings);
        // Headers start with "#" but rows carry no matching value. With tax shown there are six
        // headers and five row values; without it there are five headers and four values.
        var headers = new List<string> { "#", "Description", "Qty", "Unit Price" };
        if (showTax) headers.Add("GST");
        headers.Add("Credit Amount");

        // The Credit Amount card's headline comes from CreditAmountIncTax, while its fields and
        // the Credit Totals card come from Totals. The nullable applied date and remaining balance
        // are formatted only when present, and null is passed in their place otherwise.
        return new CompactDocumentSpec(
            template.DocumentTemplateId.ToString(),
            template.Version,
            "CREDIT NOTE",
            model.CreditNoteNumber,
            model.CurrencyCode,
            model.Company,
            settings,
            [
                CompactDocumentRenderingPrimitives.Field("Credit Note Date", CompactDocumentRenderingPrimitives.Date(model.CreditNoteDate)),
                CompactDocumentRenderingPrimitives.Field("Original Invoice", model.OriginalInvoiceNumber),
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
                new ModernDocumentCard("Reason For Credit", CompactDocumentRenderingPrimitives.Lines(model.ReasonDescription, model.AdjustmentReason), null, model.ReasonTitle),
                new ModernDocumentCard("Credit Amount", null,
                [
                    CompactDocumentRenderingPrimitives.Field("Credit Subtotal", CompactDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                    CompactDocumentRenderingPrimitives.Field("Tax Credit", CompactDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                    CompactDocumentRenderingPrimitives.Field("Credit Total", CompactDocumentRenderingPrimitives.Money(model.Totals.TotalIncTax, model.CurrencyCode))
                ],
                CompactDocumentRenderingPrimitives.Money(model.CreditAmountIncTax, model.CurrencyCode))
            ],
            new ModernDocumentTable(
                headers,
                model.Lines.Select(line =>
                {
                    // Row values follow the header order after "#": description, quantity, unit
                    // price, an optional GST label, then the ex-tax line amount under "Credit
                    // Amount".
                    var values = new List<string>
                    {
                        line.Description,
                        CompactDocumentRenderingPrimitives.Quantity(line.Quantity),
                        CompactDocumentRenderingPrimitives.Money(line.UnitPrice, model.CurrencyCode)
                    };
                    // Guarded by the same flag as the GST header; adding it unconditionally would
                    // shift the credit amount under the wrong column.
                    if (showTax) values.Add(CompactDocumentRenderingPrimitives.TaxLabel(line.TaxRateName, line.TaxPercent));
                    values.Add(CompactDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode));
                    // The cast gives each element the read-only list type the table takes, and
                    // ToArray runs the projection right away, inside BuildSpec.
                    return (IReadOnlyList<string>)values;
                }).ToArray()),
            new ModernDocumentCard("Credit Totals", null,
            [
                CompactDocumentRenderingPrimitives.Field("Credit Subtotal", CompactDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                CompactDocumentRenderingPrimitives.Field("Tax Credit", CompactDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                CompactDocumentRenderingPrimitives.Field("Credit Total", CompactDocumentRenderingPrimitives.Money(model.Totals.TotalIncTax, model.CurrencyCode))
            ]),
            [
                new ModernDocumentCard("Applied To", null,
                [
                    CompactDocumentRenderingPrimitives.Field("Applied To", model.AppliedToInvoiceNumber),
                    CompactDocumentRenderingPrimitives.Field("Applied Date", model.AppliedToInvoiceDate is null ? null : CompactDocumentRenderingPrimitives.Date(model.AppliedToInvoiceDate.Value)),
                    CompactDocumentRenderingPrimitives.Field("Remaining Balance", model.RemainingBalance is null ? null : CompactDocumentRenderingPrimitives.Money(model.RemainingBalance.Value, model.CurrencyCode))
                ]),
                new ModernDocumentCard("Refund Details", model.RefundInstructions,
                [
                    CompactDocumentRenderingPrimitives.Field("Allocation", model.AllocationStatus),
                    CompactDocumentRenderingPrimitives.Field("Bank", model.BankDetails?.Bank)
                ]),
                new ModernDocumentCard("Notes", model.Notes)
            ],
            "This is a credit note and not a tax invoice.",
            settings.FooterText,
            model.Watermark);
    }

    /// <summary>
    /// The address lines are joined with newlines only when the setting allows it; otherwise null
    /// goes in their place. The tax number is always passed on.
    /// </summary>
    static string PartyBody(RenderParty party, bool showAddress) =>
        CompactDocumentRenderingPrimitives.Lines(showAddress ? string.Join("\n", party.AddressLines) : null, party.TaxNumber);
}
