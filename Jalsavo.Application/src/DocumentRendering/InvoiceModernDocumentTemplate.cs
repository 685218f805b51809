/*
 * Turns an invoice render model and its layout template into one ModernDocumentSpec, then passes
 * that spec to the shared modern primitives for HTML or PDF-page output. RenderHtml and
 * RenderPdfPages each rebuild the spec from the same inputs, so both outputs share one
 * construction path. The spec holds header fields, a status label, bill-to and summary cards, an
 * amount-due hero card, a line-item table, a totals card and closing cards. Settings come from the
 * template, or from a catalog lookup by template id when the template has none. Some columns and
 * address text depend on those settings.
 */
using System.Linq;
using Jalsavo.Domain;

namespace Jalsavo.Application.DocumentRendering;

internal sealed class InvoiceModernDocumentTemplate : IInvoiceDocumentCompositionRenderer
{
    /// <summary>
    /// Static registration for the invoice/modern pairing. TemplateId forwards its id, so the
    /// registration and the renderer cannot report different ids.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.Invoice, DocumentStyle.Modern),
        "Invoice / Modern",
        1,
        true,
        null);

    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(InvoiceRenderModel model, InvoiceLayoutTemplate template)
        => ModernDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(InvoiceRenderModel model, InvoiceLayoutTemplate template)
        => ModernDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));

    /// <summary>
    /// Builds every block of the spec in one pass. It does not read the template beyond its
    /// settings, id and version.
    /// </summary>
    private static ModernDocumentSpec BuildSpec(InvoiceRenderModel model, InvoiceLayoutTemplate template)
    {
        // A template without its own settings falls back to the catalog entry for its TemplateId.
        var settings = template.Settings ?? InvoiceTemplateCatalog.Find(template.TemplateId);
        // The GST column needs line tax turned on and a display mode other than "summary-only",
        // compared ignoring case, so "Summary-Only" also hides it.
        var showTax = settings.ShowLineItemTax && !string.Equals(settings.TaxDisplayMode, "summary-only", StringComparison.OrdinalIgnoreCase);
        var showAccount = settings.ShowLineItemAccount;
        // Headers are added under the same conditions and in the same order as each row's cells
        // below. Change both together or the cells shift columns. With both flags off this gives
        // four columns: Description, Qty, Unit Price, Amount.
        var headers = new List<string> { "Description" };
        if (showAccount) headers.Add("Account");
        headers.AddRange(["Qty", "Unit Price"]);
        if (showTax) headers.Add("GST");
        headers.Add("Amount");
        var rows = model.Lines.Select(line =>
        {
            var row = new List<string> { line.Description };
            if (showAccount) row.Add(line.Account);
            row.Add(ModernDocumentRenderingPrimitives.Quantity(line.Quantity));
            row.Add(ModernDocumentRenderingPrimitives.Money(line.UnitAmount, model.CurrencyCode));
            if (showTax) row.Add(line.TaxType);
            row.Add(ModernDocumentRenderingPrimitives.Money(line.LineAmount, model.CurrencyCode));
            return (IReadOnlyList<string>)row;
        }).ToArray();
        var status = InvoiceStatus(model);
        // Whole days from issue to due date, clamped at zero. Issue day 10 and due day 40 give "30
        // Days", and a due date before the issue date gives "0 Days".
        var daysToPay = $"{Math.Max(0, model.DueDate.DayNumber - model.IssueDate.DayNumber):0} Days";
        // Payment text joins the instructions, the remittance and one line per payment in the form
        // "reference: amount - note". With no payments the third part is null rather than an empty
        // string.
        var paymentBody = ModernDocumentRenderingPrimitives.Lines(
            settings.PaymentInstructions,
            model.Remittance,
            model.Payments.Count == 0 ? null : string.Join("\n", model.Payments.Select(payment => $"{payment.Reference}: {ModernDocumentRenderingPrimitives.Money(payment.Amount, model.CurrencyCode)} - {payment.Note}")));

        // Arguments are positional. Notes feed both the Invoice Summary card and the Notes card,
        // and the watermark is passed through unchanged.
        return new ModernDocumentSpec(
            template.DocumentTemplateId.ToString(), template.Version, "INVOICE", model.InvoiceNumber, model.CurrencyCode,
            model.Company, settings,
            [ModernDocumentRenderingPrimitives.Field("Invoice Number", model.InvoiceNumber), ModernDocumentRenderingPrimitives.Field("Invoice Date", ModernDocumentRenderingPrimitives.Date(model.IssueDate)), ModernDocumentRenderingPrimitives.Field("Payment Terms", daysToPay), ModernDocumentRenderingPrimitives.Field("Due Date", ModernDocumentRenderingPrimitives.Date(model.DueDate))],
            status,
            [
                new ModernDocumentCard("Bill To", PartyBody(model.Customer, settings.ShowCustomerAddress), [ModernDocumentRenderingPrimitives.Field("Email", model.Customer.Email), ModernDocumentRenderingPrimitives.Field("Tax Number", model.Customer.TaxNumber)], model.Customer.Name),
                new ModernDocumentCard("Invoice Summary", model.Notes, [ModernDocumentRenderingPrimitives.Field("Currency", model.CurrencyCode), ModernDocumentRenderingPrimitives.Field("Line Amounts", model.LineAmountType)], null)
            ],
            new ModernDocumentHeroCard("Amount Due", ModernDocumentRenderingPrimitives.Money(model.Totals.Due, model.CurrencyCode),
                [ModernDocumentRenderingPrimitives.Field("Subtotal", ModernDocumentRenderingPrimitives.Money(model.Totals.Subtotal, model.CurrencyCode)), ModernDocumentRenderingPrimitives.Field("GST", ModernDocumentRenderingPrimitives.Money(model.Totals.Tax, model.CurrencyCode)), ModernDocumentRenderingPrimitives.Field("Total", ModernDocumentRenderingPrimitives.Money(model.Totals.Total, model.CurrencyCode))]),
            new ModernDocumentTable(headers, rows),
            new ModernDocumentCard("Totals", null,
                [ModernDocumentRenderingPrimitives.Field("Subtotal", ModernDocumentRenderingPrimitives.Money(model.Totals.Subtotal, model.CurrencyCode)), ModernDocumentRenderingPrimitives.Field("GST", ModernDocumentRenderingPrimitives.Money(model.Totals.Tax, model.CurrencyCode)), ModernDocumentRenderingPrimitives.Field("Total", ModernDocumentRenderingPrimitives.Money(model.Totals.Total, model.CurrencyCode)), ModernDocumentRenderingPrimitives.Field("Paid", ModernDocumentRenderingPrimitives.Money(model.Totals.Paid, model.CurrencyCode)), ModernDocumentRenderingPrimitives.Field("Amount Due", ModernDocumentRenderingPrimitives.Money(model.Totals.Due, model.CurrencyCode))], null),
            [new ModernDocumentCard("Notes", model.Notes, null, null), new ModernDocumentCard("Payment Details", paymentBody, null, null), new ModernDocumentCard("Balance Due", null, [ModernDocumentRenderingPrimitives.Field("Due Date", ModernDocumentRenderingPrimitives.Date(model.DueDate)), ModernDocumentRenderingPrimitives.Field("Amount Due", ModernDocumentRenderingPrimitives.Money(model.Totals.Due, model.CurrencyCode))], null)],
            "This is a tax invoice generated by Jalsavo.", settings.FooterText, model.State.Watermark);
    }

    /// <summary>
    /// Precedence is Void, then Draft, then the payment state. Each keyword is matched as a
    /// case-insensitive substring of either the watermark or the source status. A "DRAFT" watermark
    /// with Due 0 gives "Draft". Otherwise Due 0 gives "Paid" and any other balance gives
    /// "Outstanding".
    /// </summary>
    private static string InvoiceStatus(InvoiceRenderModel model)
        => model.State.Watermark.Contains("VOID", StringComparison.OrdinalIgnoreCase) || model.State.SourceStatus.Contains("VOID", StringComparison.OrdinalIgnoreCase)
            ? "Voided"
            : model.State.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase) || model.State.SourceStatus.Contains("DRAFT", StringComparison.OrdinalIgnoreCase)
                ? "Draft"
                : model.Totals.Due == 0 ? "Paid" : model.Totals.Paid > 0 ? "Outstanding" : "Outstanding";

    /// <summary>
    /// Address lines are joined with newlines only when showAddress is set. Otherwise null is
    /// passed, and the customer name stays in the card's last argument.
    /// </summary>
    private static string PartyBody(RenderParty party, bool showAddress)
        => ModernDocumentRenderingPrimitives.Lines(
            showAddress ? string.Join("\n", party.AddressLines) : null);
}
