/*
 * Renders a customer statement model into either a print-ready HTML page or a minimal PDF. Each
 * result is wrapped with its channel, content type, template id and version, a timestamp, a
 * SHA-256 hash and a page count. The PDF path lays text out page by page through PdfPageContent,
 * which collects PDF text operators, and SimplePdfWriter then assembles the pages into numbered
 * objects, a cross-reference table and a trailer. The HTML path builds one document from a raw
 * string template and escapes model text with EscapeHtml. Both paths use Money for currency text.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Jalsavo.Application.DocumentRendering;

public sealed class CustomerStatementDocumentRenderer
{
    /// <summary>
    /// Fixed formatting culture for Money, so amounts come out the same whatever the server's
    /// current culture is.
    /// </summary>
    private static readonly CultureInfo AustralianCulture = CultureInfo.GetCultureInfo("en-AU");

    /// <summary>
    /// The template only supplies the id and version recorded on the result, and the PDF layout
    /// ignores it. The page count is the number of pages actually built.
    /// </summary>
    public RenderedDocument RenderPdf(CustomerStatementPdfRenderModel model, CustomerStatementLayoutTemplate? template = null, DateTimeOffset? renderedAtUtc = null)
    {
        template ??= CustomerStatementLayoutTemplate.Default;
        var pages = BuildPdfPages(model);
        var bytes = SimplePdfWriter.Write(pages);
        return CreateDocument("Pdf", "application/pdf", bytes, template, renderedAtUtc, pages.Count);
    }

    public RenderedDocument RenderHtml(CustomerStatementPdfRenderModel model, CustomerStatementLayoutTemplate? template = null, DateTimeOffset? renderedAtUtc = null)
    {
        template ??= CustomerStatementLayoutTemplate.Default;

        var html = BuildHtml(model, template);
        // This page count is an estimate at 24 rows per printed page, with a minimum of 1: 0
        // transactions gives 1, and 50 gives ceiling(2.08) = 3.
        return CreateDocument("PrintHtml", "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html), template, renderedAtUtc, Math.Max(1, (int)Math.Ceiling(model.Transactions.Count / 24m)));
    }

    private static RenderedDocument CreateDocument(string channel, string contentType, byte[] bytes, CustomerStatementLayoutTemplate template, DateTimeOffset? renderedAtUtc, int pageCount)
    {
        // Lowercase hex SHA-256 of the exact bytes returned, so identical output gives an
        // identical hash. renderedAtUtc is not part of what is hashed.
        var contentHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        return new RenderedDocument(channel, contentType, bytes, template.TemplateId, template.Version, renderedAtUtc ?? DateTimeOffset.UtcNow, contentHash, pageCount);
    }

    private static string BuildHtml(CustomerStatementPdfRenderModel model, CustomerStatementLayoutTemplate template)
    {
        // An empty list still yields one row spanning all eight columns, so the table body is
        // never empty.
        var rows = model.Transactions.Count == 0
            ? "<tr><td colspan=\"8\">No statement transactions for this date.</td></tr>"
            : string.Join(Environment.NewLine, model.Transactions.Select(row => $"<tr><td>{row.Date:dd MMM yyyy}</td><td>{EscapeHtml(row.Type)}</td><td>{EscapeHtml(row.Reference)}</td><td>{EscapeHtml(row.Description)}</td><td>{(row.DueDate.HasValue ? row.DueDate.Value.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) : "-")}</td><td class=\"num\">{Money(row.Debit, model.StatementMetadata.CurrencyCode)}</td><td class=\"num\">{Money(row.Credit, model.StatementMetadata.CurrencyCode)}</td><td class=\"num\">{Money(row.Balance, model.StatementMetadata.CurrencyCode)}</td></tr>"));

        var ageing = string.Join(
            "",
            model.AgeingBuckets.Select(bucket => $"<div><span>{EscapeHtml(bucket.Label)}</span><strong>{Money(bucket.Amount, model.StatementMetadata.CurrencyCode)}</strong></div>"));

        // In a double-dollar raw string, single braces in the CSS stay literal and only
        // double-brace holes interpolate. Optional company fields fall back to empty because
        // EscapeHtml calls Replace on its argument and cannot take null. The footer time is
        // converted to the server's local time zone. Giving thead the table-header-group display
        // makes browsers repeat the column headings on each printed page.
        return $$"""
            <!doctype html><html><head><meta charset="utf-8"><title>Customer Statement {{EscapeHtml(model.Customer.AccountNumber)}}</title>
            <style>@page{size:A4;margin:16mm}body{font-family:{{EscapeHtml(template.FontFamily)}},Arial,sans-serif;color:#0F172A}header{display:flex;justify-content:space-between;margin-bottom:24px}h1{font-size:28px;margin:0}h3{color:{{template.AccentColour}};font-size:12px;text-transform:uppercase}.summary{display:grid;grid-template-columns:1fr 1fr 1fr;gap:16px;border:1px solid #CBD5E1;border-radius:6px;padding:12px}.summary div div{display:flex;justify-content:space-between;padding:4px 0}.balance{color:#DC2626;font-size:20px;font-weight:700}table{width:100%;border-collapse:collapse;margin-top:18px}thead{display:table-header-group}th{font-size:11px;text-align:left;color:#475569;border-bottom:1px solid #CBD5E1;padding:7px}td{font-size:12px;border-bottom:1px solid #E2E8F0;padding:7px}.num{text-align:right;white-space:nowrap}footer{margin-top:24px;color:#475569;font-size:11px;display:flex;justify-content:space-between}</style></head>
            <body><header><section><h2>{{EscapeHtml(model.Company.LegalName)}}</h2><p>{{string.Join("<br>", model.Company.AddressLines.Select(EscapeHtml))}}<br>{{EscapeHtml(model.Company.TaxNumber ?? string.Empty)}}<br>{{EscapeHtml(model.Company.Phone ?? string.Empty)}} {{EscapeHtml(model.Company.Email ?? string.Empty)}}</p></section><section><h1>CUSTOMER STATEMENT</h1><p>Statement as at: <strong>{{model.StatementMetadata.AsAtDate:dd MMM yyyy}}</strong><br>Account number: <strong>{{EscapeHtml(model.Customer.AccountNumber)}}</strong><br>Payment terms: <strong>{{EscapeHtml(model.StatementMetadata.PaymentTerms)}}</strong><br>Currency: <strong>{{EscapeHtml(model.StatementMetadata.CurrencyCode)}}</strong></p></section></header>
            <main><section><h3>Bill to</h3><h2>{{EscapeHtml(model.Customer.Name)}}</h2><p>{{string.Join("<br>", model.Customer.BillingAddressLines.Select(EscapeHtml))}}</p></section>
            <section class="summary"><div><h3>Account summary</h3><p>Open balance</p><p class="balance">{{Money(model.Summary.OpenBalance, model.StatementMetadata.CurrencyCode)}}</p><p>Overdue</p><p class="balance">{{Money(model.Summary.OverdueBalance, model.StatementMetadata.CurrencyCode)}}</p></div><div><h3>Summary</h3><div><span>Total invoiced</span><strong>{{Money(model.Summary.TotalInvoiced, model.StatementMetadata.CurrencyCode)}}</strong></div><div><span>Total payments</span><strong>{{Money(model.Summary.TotalPayments, model.StatementMetadata.CurrencyCode)}}</strong></div><div><span>Total credits</span><strong>{{Money(model.Summary.TotalCredits, model.StatementMetadata.CurrencyCode)}}</strong></div><div><span>Closing balance</span><strong>{{Money(model.Summary.ClosingBalance, model.StatementMetadata.CurrencyCode)}}</strong></div></div><div><h3>Ageing summary</h3>{{ageing}}</div></section>
            <h3>Transaction history</h3><table><thead><tr><th>Date</th><th>Type</th><th>Reference</th><th>Description</th><th>Due date</th><th class="num">Debit</th><th class="num">Credit</th><th class="num">Balance</th></tr></thead><tbody>{{rows}}</tbody></table>
            {{string.Join(Environment.NewLine, model.Notes.Select(note => "<p>" + EscapeHtml(note) + "</p>"))}}</main><footer><span>{{EscapeHtml(model.Footer.GeneratedBy)}}. Generated {{model.StatementMetadata.GeneratedAtUtc.ToLocalTime():dd MMM yyyy HH:mm}}</span><span>{{EscapeHtml(model.Footer.BasisNote)}}</span></footer></body></html>
            """;
    }

    private static List<PdfPageContent> BuildPdfPages(CustomerStatementPdfRenderModel model)
    {
        // With no transactions, a single empty chunk is used so that one page still gets the
        // heading, the empty message and the footer. Otherwise rows are split 28 per page; for
        // example, 60 rows give pages of 28, 28 and 4.
        var chunks = model.Transactions.Count == 0
            ? new[] { Array.Empty<CustomerStatementTransaction>() }
            : model.Transactions.Chunk(28).ToArray();
        var pages = new List<PdfPageContent>();
        for (var index = 0; index < chunks.Length; index++)
        {
            var page = new PdfPageContent();
            pages.Add(page);
            // PDF coordinates start at the bottom left of the 595 by 842 point page, so y counts
            // down from near the top. On the first page y goes 800, 780, 756, 738, 714 and reaches
            // 686 for the table heading. Later pages skip the customer block and start the table
            // at 756.
            var y = 800;
            page.DrawText(36, y, 18, model.Company.LegalName);
            page.DrawText(340, y, 21, "CUSTOMER STATEMENT");
            y -= 20;
            page.DrawText(36, y, 9, string.Join(", ", model.Company.AddressLines));
            page.DrawText(340, y, 10, $"As at {model.StatementMetadata.AsAtDate:dd MMM yyyy}");
            y -= 24;

            if (index == 0)
            {
                page.DrawText(36, y, 10, $"Bill to: {model.Customer.Name} ({model.Customer.AccountNumber})");
                y -= 18;
                page.DrawText(36, y, 12, "Open balance " + Money(model.Summary.OpenBalance, model.StatementMetadata.CurrencyCode) + "    Overdue " + Money(model.Summary.OverdueBalance, model.StatementMetadata.CurrencyCode));
                y -= 24;
                page.DrawText(36, y, 9, "Ageing: " + string.Join(" | ", model.AgeingBuckets.Select(bucket => bucket.Label + " " + Money(bucket.Amount, model.StatementMetadata.CurrencyCode))));
                y -= 28;
            }

            // DrawTableHeader moves y down 15 after the headings, and each row takes another 16.
            // On page one, 28 rows therefore start at 671 and the last sits at 671 minus 432,
            // which is y 239, above the footer at 38.
            DrawTableHeader(page, ref y);
            foreach (var row in chunks[index])
            {
                page.DrawText(36, y, 8, row.Date.ToString("dd MMM yyyy", CultureInfo.InvariantCulture));
                page.DrawText(96, y, 8, row.Type);
                page.DrawText(156, y, 8, row.Reference);
                // Descriptions are cut to 24 characters to fit before the Due column, whereas the
                // HTML version shows them in full.
                page.DrawText(236, y, 8, row.Description.Length > 24 ? row.Description[..24] : row.Description);
                page.DrawText(368, y, 8, row.DueDate?.ToString("dd MMM", CultureInfo.InvariantCulture) ?? "-");
                // Zero debits and credits print as a dash, while the balance always prints an
                // amount.
                page.DrawText(420, y, 8, row.Debit == 0 ? "-" : Money(row.Debit, model.StatementMetadata.CurrencyCode));
                page.DrawText(476, y, 8, row.Credit == 0 ? "-" : Money(row.Credit, model.StatementMetadata.CurrencyCode));
                page.DrawText(532, y, 8, Money(row.Balance, model.StatementMetadata.CurrencyCode));
                y -= 16;
            }

            if (model.Transactions.Count == 0)
            {
                page.DrawText(36, y, 9, "No statement transactions for this date.");
            }

            // Footer lines sit at a fixed y of 38 however far the rows reached, and the page total
            // comes from the chunk count.
            page.DrawText(36, 38, 8, $"{model.Footer.GeneratedBy}. Generated {model.StatementMetadata.GeneratedAtUtc.ToLocalTime():dd MMM yyyy HH:mm}");
            page.DrawText(420, 38, 8, $"Page {index + 1} of {chunks.Length}");
        }

        return pages;
    }

    private static void DrawTableHeader(PdfPageContent page, ref int y)
    {
        page.DrawText(36, y, 9, "Date");
        page.DrawText(96, y, 9, "Type");
        page.DrawText(156, y, 9, "Reference");
        page.DrawText(236, y, 9, "Description");
        page.DrawText(368, y, 9, "Due");
        page.DrawText(420, y, 9, "Debit");
        page.DrawText(476, y, 9, "Credit");
        page.DrawText(532, y, 9, "Balance");
        y -= 15;
    }

    /// <summary>
    /// Uses the en-AU currency pattern and appends the code for anything that is not AUD, compared
    /// case-insensitively. For example, 1234.5 with NZD gives "$1,234.50 NZD", while with AUD or
    /// aud it is just "$1,234.50".
    /// </summary>
    private static string Money(decimal amount, string currencyCode)
    {
        var formatted = amount.ToString("C", AustralianCulture);
        return string.Equals(currencyCode, "AUD", StringComparison.OrdinalIgnoreCase) ? formatted : formatted + " " + currencyCode;
    }

    /// <summary>
    /// The ampersand is replaced first so that the entities produced by the later replacements are
    /// not escaped a second time. Single quotes are left as they are.
    /// </summary>
    private static string EscapeHtml(string value) =>
        value.Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;");

    /// <summary>
    /// Accumulates PDF text operators for one page. Each DrawText selects font resource F1 at the
    /// given size, moves to x,y and shows the escaped string.
    /// </summary>
    private sealed class PdfPageContent
    {
        private readonly StringBuilder _commands = new();

        public string Commands => _commands.ToString();

        public void DrawText(int x, int y, int size, string text)
        {
            _commands.Append(
                $"BT /F1 {size.ToString(CultureInfo.InvariantCulture)} Tf {x.ToString(CultureInfo.InvariantCulture)} {y.ToString(CultureInfo.InvariantCulture)} Td ({EscapePdf(text)}) Tj ET\n");
        }

        private static string EscapePdf(string value)
        {
            // The backslash is doubled before parentheses are escaped, so the backslashes added
            // for parentheses are not doubled again. Line breaks become spaces so that each
            // command stays on one line of the content stream.
            return value.Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("(", "\\(", StringComparison.Ordinal)
                .Replace(")", "\\)", StringComparison.Ordinal)
                .Replace("\r", " ", StringComparison.Ordinal)
                .Replace("\n", " ", StringComparison.Ordinal);
        }
    }

    private static class SimplePdfWriter
    {
        public static byte[] Write(IReadOnlyList<PdfPageContent> pages)
        {
            // Holds object bodies in id order, so index i is written as object i + 1.
            var objects = new List<byte[]>();
            // Ids 1 to 3 are the catalog, the page tree and the font. Each page then takes a pair:
            // page object 4 + 2i and its content stream 5 + 2i. Two pages give ids 4 and 6 for
            // pages and 5 and 7 for contents, making seven objects and an xref size of 8.
            var pageIds = pages.Select((_, index) => 4 + index * 2).ToArray();
            var contentIds = pages.Select((_, index) => 5 + index * 2).ToArray();

            AddObject("<< /Type /Catalog /Pages 2 0 R >>");
            AddObject($"<< /Type /Pages /Kids [{string.Join(' ', pageIds.Select(id => $"{id} 0 R"))}] /Count {pages.Count} >>");
            AddObject("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");

            for (var index = 0; index < pages.Count; index++)
            {
                var contentBytes = Encoding.ASCII.GetBytes(pages[index].Commands);
                AddObject($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {contentIds[index]} 0 R >>");
                // The stream is added directly after its page object so that its position matches
                // contentIds. /Length is the byte count of the ASCII content.
                objects.Add(Encoding.ASCII.GetBytes($"<< /Length {contentBytes.Length} >>\nstream\n{pages[index].Commands}endstream"));
            }

            using var stream = new MemoryStream();
            using (var writer = new StreamWriter(stream, Encoding.ASCII, leaveOpen: true) { NewLine = "\n" })
            {
                writer.WriteLine("%PDF-1.4");
                // Starts with a placeholder for object 0, the free entry, which is skipped when
                // the table is written.
                var offsets = new List<long> { 0 };
                for (var index = 0; index < objects.Count; index++)
                {
                    // StreamWriter buffers text, so it is flushed before reading stream.Position
                    // and before writing raw object bytes straight to the stream. Without this,
                    // the recorded offsets and the byte order would both be wrong.
                    writer.Flush();
                    offsets.Add(stream.Position);
                    writer.WriteLine($"{index + 1} 0 obj");
                    writer.Flush();
                    stream.Write(objects[index]);
                    writer.WriteLine();
                    writer.WriteLine("endobj");
                }

                writer.Flush();
                // startxref must give the byte where the xref keyword begins, so the position is
                // taken after a flush.
                var xrefOffset = stream.Position;
                writer.WriteLine("xref");
                writer.WriteLine($"0 {objects.Count + 1}");
                // Each cross-reference entry is 20 bytes: a ten-digit offset, a space, a
                // five-digit generation, a space, a type letter, a space and the newline.
                writer.WriteLine("0000000000 65535 f ");
                foreach (var offset in offsets.Skip(1))
                {
                    writer.WriteLine($"{offset:0000000000} 00000 n ");
                }

                writer.WriteLine("trailer");
                writer.WriteLine($"<< /Size {objects.Count + 1} /Root 1 0 R >>");
                writer.WriteLine("startxref");
                writer.WriteLine(xrefOffset.ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("%%EOF");
                writer.Flush();
                return stream.ToArray();
            }

            void AddObject(string value) => objects.Add(Encoding.ASCII.GetBytes(value));
        }
    }
}
