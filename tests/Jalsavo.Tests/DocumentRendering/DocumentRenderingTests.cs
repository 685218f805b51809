using System.Text;
using Jalsavo.Application.DocumentRendering;

namespace Jalsavo.Tests.DocumentRendering;

public class DocumentRenderingTests
{
    // Three lines: 10 x 150 + 5 x 120 + 1 x 45 = 2,145.00 ex tax, 214.50 GST, 2,359.50 total.
    private static readonly (string Description, decimal Quantity, decimal Unit)[] Lines =
        [("Site survey", 10m, 150m), ("Design work", 5m, 120m), ("Courier fee", 1m, 45m)];
    private const decimal Subtotal = 2145m, Tax = 214.5m, Total = 2359.5m;
    private static readonly DateOnly Day = new(2026, 5, 24);
    private static readonly RenderParty Company = new("Summit Solutions Pty Ltd", ["123 Business Road", "Melbourne VIC 3000"], "hello@summit.example", "ABN 12 345 678 901");
    private static readonly RenderParty Customer = new("ABC Furniture", ["45 Timber Street", "South Melbourne VIC 3205"], "ap@abc.example");
    private static readonly PurchaseRequestParty Supplier = new("Timber Wholesale", ["9 Mill Lane", "Geelong VIC 3220"]);

    private static void AssertRendered(RenderedDocument html, RenderedDocument pdf, string number, string style)
    {
        var text = Encoding.UTF8.GetString(html.Bytes);
        var pdfText = Encoding.ASCII.GetString(pdf.Bytes);
        Assert.True(text.Contains(number) && text.Contains("$2,359.50"), $"{style} HTML lacks number or total");
        Assert.All(Lines, line => Assert.True(text.Contains(line.Description), $"{style} HTML lacks {line.Description}"));
        Assert.StartsWith("%PDF-", pdfText);
        Assert.True(pdfText.Contains(number) && pdfText.Contains("$2,359.50"), $"{style} PDF lacks number or total");
        Assert.All(Lines, line => Assert.True(pdfText.Contains(line.Description), $"{style} PDF lacks {line.Description}"));
        Assert.Contains($"/Type /Pages /Kids [", pdfText);
        Assert.Contains($"/Count {pdf.PageCount} >>", pdfText);
    }

    private static InvoiceRenderModel Invoice() => new(
        "INV-4711", Day, Day.AddDays(14), "AUD", "Tax exclusive", Company, Customer,
        Lines.Select(l => new InvoiceRenderLine(l.Description, "200 - Sales", l.Quantity, l.Unit, "GST", l.Quantity * l.Unit * .1m, l.Quantity * l.Unit * 1.1m, "")).ToList(),
        new InvoiceRenderTotals(Subtotal, Tax, Total, 0m, Total), [], "Thanks.", "BSB 123-456",
        new InvoiceRenderState("AUTHORISED", "NoLocalOverride", "NotMapped", "Unpaid", "NotSent", "TAX INVOICE"));

    [Fact]
    public void Invoice_renders_html_and_pdf_in_every_style()
    {
        var renderer = new InvoiceDocumentRenderer();
        foreach (var template in InvoiceTemplateCatalog.BuiltIn.Select(s => InvoiceTemplateCatalog.ToLayoutTemplate(s)))
        {
            AssertRendered(renderer.RenderHtml(Invoice(), template), renderer.RenderPdf(Invoice(), template), "INV-4711", template.TemplateId);
        }
    }

    [Fact]
    public void Quote_renders_html_and_pdf_in_every_style()
    {
        var model = new QuoteRenderModel("QU-0815", Day, Day.AddDays(30), "REF-1", "Net 14", "Jane Doe", "Sent", "AUD", Company, Customer,
            "John Smith", "ap@abc.example", "Showroom fit-out", "Fit-out of the new showroom.",
            Lines.Select(l => new QuoteRenderLine(l.Description, l.Quantity, l.Unit, "GST", 10m, l.Quantity * l.Unit)).ToList(),
            new QuoteRenderTotals(Subtotal, null, Tax, Total), "Notes.", "Sign and return.", "Name", "Date", "14 days", "50% deposit",
            new QuoteBankDetails("Bank", "123-456", "12345678", "Summit Solutions"), null, "");
        var renderer = new QuoteDocumentRenderer();
        foreach (var template in new[] { QuoteLayoutTemplate.Classic, QuoteLayoutTemplate.Modern, QuoteLayoutTemplate.Compact, QuoteLayoutTemplate.Formal, QuoteLayoutTemplate.Friendly, QuoteLayoutTemplate.Ledger, QuoteLayoutTemplate.Minimal })
        {
            AssertRendered(renderer.RenderHtml(model, template), renderer.RenderPdf(model, template), "QU-0815", template.TemplateId);
        }
    }

    [Fact]
    public void Credit_note_renders_html_and_pdf_in_every_style()
    {
        var model = new CreditNoteRenderModel("CN-0042", Day, "INV-4711", Day.AddDays(-7), "REF-1", "Jane Doe", "Authorised", "AUD", Company, Customer,
            "John Smith", "ap@abc.example", "Returned goods", "Goods returned unused.", "Return",
            Lines.Select(l => new CreditNoteRenderLine(l.Description, l.Quantity, l.Unit, "GST", 10m, l.Quantity * l.Unit)).ToList(),
            new CreditNoteRenderTotals(Subtotal, null, Tax, Total), "Notes.", "INV-4711", Day.AddDays(-7), 3000m, Total, 640.5m,
            "Refund to account.", new CreditNoteBankDetails("Bank", "123-456", "12345678", "ABC Furniture"), "Applied", null, "");
        var renderer = new CreditNoteDocumentRenderer();
        foreach (var template in new[] { CreditNoteLayoutTemplate.Classic, CreditNoteLayoutTemplate.Modern, CreditNoteLayoutTemplate.Compact, CreditNoteLayoutTemplate.Formal, CreditNoteLayoutTemplate.Friendly, CreditNoteLayoutTemplate.Ledger, CreditNoteLayoutTemplate.Minimal })
        {
            AssertRendered(renderer.RenderHtml(model, template), renderer.RenderPdf(model, template), "CN-0042", template.TemplateId);
        }
    }

    private static PurchaseOrderRenderModel PurchaseOrder() => new("PO-0100", Day, Day.AddDays(10), "Operations", "Jane Doe", "30 days", "Approved", "REF-1", "AUD",
        Company, Supplier, new PurchaseRequestParty("Summit Warehouse", ["1 Dock Road", "Melbourne VIC 3000"]), "Showroom stock", "Timber for the showroom.",
        Lines.Select(l => new PurchaseOrderRenderLine(l.Description, l.Quantity, "ea", l.Unit, "GST", 10m, l.Quantity * l.Unit)).ToList(),
        new PurchaseOrderRenderTotals(Subtotal, Tax, Total), "Notes.", "Terms.", "Quote the PO number.", "John Smith", "Manager", Day, "Footer", "");

    [Fact]
    public void Purchase_order_renders_html_and_pdf_in_every_style()
    {
        var renderer = new PurchaseOrderDocumentRenderer();
        foreach (var template in new[] { PurchaseOrderLayoutTemplate.Modern, PurchaseOrderLayoutTemplate.Compact, PurchaseOrderLayoutTemplate.Formal, PurchaseOrderLayoutTemplate.Friendly, PurchaseOrderLayoutTemplate.Ledger, PurchaseOrderLayoutTemplate.Minimal })
        {
            AssertRendered(renderer.RenderHtml(PurchaseOrder(), template), renderer.RenderPdf(PurchaseOrder(), template), "PO-0100", template.TemplateId);
        }
    }

    [Fact]
    public void Purchase_request_renders_html_and_pdf_in_every_style()
    {
        var model = new PurchaseRequestRenderModel("PR-0200", Day, Day.AddDays(10), "Operations", "Jane Doe", "Submitted", "REF-1", "AUD", Company,
            Supplier, new PurchaseRequestParty("Summit Warehouse", ["1 Dock Road", "Melbourne VIC 3000"]), "Showroom stock", "Timber for the showroom.",
            Lines.Select(l => new PurchaseRequestRenderLine(l.Description, l.Quantity, "ea", l.Unit, "GST", 10m, l.Quantity * l.Unit)).ToList(),
            new PurchaseRequestRenderTotals(Subtotal, Tax, Total), "Notes.", "Approve by Friday.", "Approved by", "Position", "Date", "Terms.", null, "");
        var renderer = new PurchaseRequestDocumentRenderer();
        foreach (var template in new[] { PurchaseRequestLayoutTemplate.Classic, PurchaseRequestLayoutTemplate.Modern, PurchaseRequestLayoutTemplate.Compact, PurchaseRequestLayoutTemplate.Formal, PurchaseRequestLayoutTemplate.Friendly, PurchaseRequestLayoutTemplate.Ledger, PurchaseRequestLayoutTemplate.Minimal })
        {
            AssertRendered(renderer.RenderHtml(model, template), renderer.RenderPdf(model, template), "PR-0200", template.TemplateId);
        }
    }

    [Fact]
    public void Customer_statement_renders_html_and_pdf()
    {
        var model = new CustomerStatementPdfRenderModel(
            new CustomerStatementCompany("Summit Solutions Pty Ltd", ["123 Business Road"], "ABN 12 345 678 901", null, null, null),
            new CustomerStatementCustomer("ABC Furniture", "ST-0300", ["45 Timber Street"], "John Smith", "ap@abc.example", "03 9000 0000"),
            new CustomerStatementMetadata(Day, Day.AddDays(-30), Day, "14 days", "AUD", DateTimeOffset.UnixEpoch),
            new CustomerStatementSummary(Total, 0m, 0m, Total, 0m, Total), [new CustomerStatementAgeingBucket("Current", Total)],
            Lines.Select((l, i) => new CustomerStatementTransaction(Day, "Invoice", $"INV-{i}", l.Description, Day.AddDays(14), "Current", l.Quantity * l.Unit * 1.1m, 0m, 0m)).ToList(),
            new CustomerStatementPaymentInstructions("Summit Solutions", "BSB 123-456", "ST-0300", "14 days", "Please pay by the due date."),
            ["Thank you."], new CustomerStatementBranding("SS", "#2563EB"), new CustomerStatementFooter("Jalsavo", "Accrual basis"));
        var renderer = new CustomerStatementDocumentRenderer();
        AssertRendered(renderer.RenderHtml(model), renderer.RenderPdf(model), "ST-0300", "statement");
    }

    [Fact]
    public void Every_template_font_is_embedded_in_the_html()
    {
        string[] fonts = ["Inter", "Source Sans 3", "Roboto", "Nunito", "Montserrat", "Outfit", "Poppins", "Raleway", "Oswald", "Merriweather",
            "Lora", "Libre Baskerville", "Playfair Display", "Source Serif 4", "IBM Plex Mono", "JetBrains Mono"];
        foreach (var font in fonts)
        {
            var template = InvoiceTemplateCatalog.ToLayoutTemplate(InvoiceTemplateSettings.Modern with { FontFamily = font });
            var html = Encoding.UTF8.GetString(new InvoiceDocumentRenderer().RenderHtml(Invoice(), template).Bytes);
            Assert.Contains($"@font-face {{\r\n  font-family: \"{font}\";\r\n  src: url(\"data:font/truetype;base64,", html);
        }
    }

    [Fact]
    public void The_paid_preview_invoice_owes_nothing()
    {
        var paid = InvoiceTemplatePreviewScenarios.BuiltIn.Single(scenario => scenario.ScenarioId == "paid").Model;

        Assert.Equal((0m, "Paid"), (paid.Totals.Due, paid.State.PaymentState));
    }

    [Fact]
    public void Unknown_template_falls_back_to_the_registry_default()
    {
        // An invoice id that does not parse renders as Classic; a purchase order style with no renderer renders as Modern.
        var invoice = new InvoiceDocumentRenderer();
        var unknownInvoice = invoice.RenderHtml(Invoice(), InvoiceLayoutTemplate.Default with { TemplateId = "invoice/unknown" });
        Assert.Equal(Encoding.UTF8.GetString(invoice.RenderHtml(Invoice(), InvoiceLayoutTemplate.Default).Bytes),
            Encoding.UTF8.GetString(unknownInvoice.Bytes).Replace("invoice/unknown", "invoice/classic"));
        var order = new PurchaseOrderDocumentRenderer();
        var unknownOrder = order.RenderHtml(PurchaseOrder(), PurchaseOrderLayoutTemplate.Modern with { TemplateId = "purchase-order/classic" });
        Assert.Equal(Encoding.UTF8.GetString(order.RenderHtml(PurchaseOrder(), PurchaseOrderLayoutTemplate.Modern).Bytes),
            Encoding.UTF8.GetString(unknownOrder.Bytes).Replace("purchase-order/classic", "purchase-order/modern"));
    }
}
