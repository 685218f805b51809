/*
 * Turns a purchase request model into either a printable HTML page or a PDF, and wraps the bytes
 * in a RenderedDocument that carries the template id and version, a render time, a lowercase
 * SHA-256 hex hash and a page count. Both public entry points fall back to the Classic template
 * and ask PurchaseRequestDocumentCompositionRegistry for a composition, which produces the HTML
 * string or the PDF page list. The internal BuildClassicHtml and BuildClassicPdfPages methods
 * build the classic layout. The PDF builder draws each page top-down, passing an integer y cursor
 * by ref through the Draw helpers and starting a new page when the cursor runs low. Shared helpers
 * format money in en-AU, wrap text by character count, and escape HTML.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Jalsavo.Application.DocumentRendering;

public sealed class PurchaseRequestDocumentRenderer
{
    /// <summary>
    /// Used only by Money, so every amount gets en-AU currency formatting whatever the thread
    /// culture is; for example 1234.5 becomes "$1,234.50".
    /// </summary>
    private static readonly CultureInfo AustralianCulture = CultureInfo.GetCultureInfo("en-AU");

    /// <summary>
    /// The HTML channel has no real pages, so the page count comes from EstimatePageCount rather
    /// than from the composed output.
    /// </summary>
    public RenderedDocument RenderHtml(
        PurchaseRequestRenderModel model,
        PurchaseRequestLayoutTemplate? template = null,
        DateTimeOffset? renderedAtUtc = null)
    {
        // The null default has to be replaced before Resolve and CreateDocument run, because both
        // read the template, and CreateDocument reads DocumentTemplateId and Version from it.
        template ??= PurchaseRequestLayoutTemplate.Classic;
        var composition = PurchaseRequestDocumentCompositionRegistry.Resolve(template);
        var html = composition.RenderHtml(model, template);
        return CreateDocument(
            "PrintHtml",
            "text/html; charset=utf-8",
            Encoding.UTF8.GetBytes(html),
            template,
            renderedAtUtc,
            EstimatePageCount(model));
    }

    /// <summary>
    /// Unlike RenderHtml, the page count recorded here is the actual number of composed pages
    /// handed to the writer.
    /// </summary>
    public RenderedDocument RenderPdf(
        PurchaseRequestRenderModel model,
        PurchaseRequestLayoutTemplate? template = null,
        DateTimeOffset? renderedAtUtc = null)
    {
        template ??= PurchaseRequestLayoutTemplate.Classic;
        var pages = PurchaseRequestDocumentCompositionRegistry
            .Resolve(template)
            .RenderPdfPages(model, template);

        // The page objects are InvoiceDocumentRenderer.PdfPageContent, so the invoice renderer's
        // writer serialises them and this class never emits PDF syntax itself.
        var bytes = InvoiceDocumentRenderer.SimplePdfWriter.Write(pages);
        return CreateDocument(
            "Pdf",
            "application/pdf",
            bytes,
            template,
            renderedAtUtc,
            pages.Count);
    }

    /// <summary>
    /// The hash covers exactly the bytes returned, as 64 lowercase hex characters, so identical
    /// output always hashes the same. The timestamp falls back to the current UTC time, so callers
    /// that need repeatable metadata must pass renderedAtUtc.
    /// </summary>
    private static RenderedDocument CreateDocument(
        string channel,
        string contentType,
        byte[] bytes,
        PurchaseRequestLayoutTemplate template,
        DateTimeOffset? renderedAtUtc,
        int pageCount)
        => new(
            channel,
            contentType,
            bytes,
            template.DocumentTemplateId.ToString(),
            template.Version,
            renderedAtUtc ?? DateTimeOffset.UtcNow,
            Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            pageCount);

    /// <summary>
    /// Returns a complete A4 HTML document. Optional table columns are decided once up front, and
    /// both the header cells and every row use the same flags, so the column counts stay aligned.
    /// </summary>
    internal static string BuildClassicHtml(
        PurchaseRequestRenderModel model,
        PurchaseRequestLayoutTemplate template)
    {
        var settings = template.Settings;
        var c = settings.PrimaryColor;
        // The per-line GST column needs the setting on and a TaxDisplayMode other than
        // "summary-only", compared without case; with "Summary-Only" the column is hidden even
        // when ShowLineItemTax is true.
        var showTax = settings.ShowLineItemTax &&
            !string.Equals(settings.TaxDisplayMode, "summary-only", StringComparison.OrdinalIgnoreCase);
        // The account column also needs at least one line with a non-blank code. The project
        // column below has no setting and appears whenever any line has a project code.
        var showAccount = settings.ShowLineItemAccount &&
            model.Lines.Any(line => !string.IsNullOrWhiteSpace(line.AccountCode));
        var showProject = model.Lines.Any(line => !string.IsNullOrWhiteSpace(line.ProjectCode));
        var linesHtml = string.Join(
            Environment.NewLine,
            model.Lines.Select(line =>
            {
                // When a column is shown, lines with a null code still get an empty cell, which
                // keeps every row the same width as the header.
                var account = showAccount ? $"<td>{EscapeHtml(line.AccountCode ?? string.Empty)}</td>" : string.Empty;
                var project = showProject ? $"<td>{EscapeHtml(line.ProjectCode ?? string.Empty)}</td>" : string.Empty;
                var taxCell = showTax ? $"<td class=\"num\">{EscapeHtml(TaxLabel(line))}</td>" : string.Empty;

                // Interpolation here uses the current culture for the quantity, tax percent and
                // dates, whereas the PDF formats quantities and dates with the invariant culture.
                return $"""
                <tr>
                  <td><strong>{EscapeHtml(line.Description)}</strong></td>
                  {account}
                  {project}
                  <td class="num">{line.Quantity:0.##}</td>
                  <td>{EscapeHtml(line.UnitLabel)}</td>
                  <td class="num">{Money(line.UnitPriceExTax, model.CurrencyCode)}</td>
                  {taxCell}
                  <td class="num">{Money(line.LineAmountExTax, model.CurrencyCode)}</td>
                </tr>
                """;
            }));

        var accountHeader = showAccount ? "<th>Account</th>" : string.Empty;
        var projectHeader = showProject ? "<th>Project</th>" : string.Empty;
        var taxHeader = showTax ? "<th class=\"num\">GST</th>" : string.Empty;
        // Returns an empty string when the logo is hidden. Otherwise it returns either an img
        // built from the data URI or a bordered box holding the company initials.
        var logoHtml = BuildLogoHtml(model.Company, settings);
        // When details are off, only the company name remains in the header identity block. Blank
        // tax numbers and emails are skipped along with their line breaks.
        var companyDetailHtml = settings.ShowCompanyDetails
            ? $"""
            <div class="company-detail">
              <strong>{EscapeHtml(model.Company.Name)}</strong><br>
              {string.Join("<br>", model.Company.AddressLines.Select(EscapeHtml))}
              {(string.IsNullOrWhiteSpace(model.Company.TaxNumber) ? string.Empty : "<br>" + EscapeHtml(model.Company.TaxNumber))}
              {(string.IsNullOrWhiteSpace(model.Company.Email) ? string.Empty : "<br>" + EscapeHtml(model.Company.Email))}
            </div>
            """
            : string.Empty;
        // Any watermark text containing "DRAFT" in any case qualifies, such as "Draft copy", but
        // the overlay text is always the fixed word DRAFT. The PDF uses the same test.
        var watermarkHtml = settings.ShowDraftWatermark && model.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase)
            ? "<div class=\"draft-watermark\">DRAFT</div>"
            : string.Empty;

        // A $$ raw string makes single braces literal CSS and double braces interpolation.
        // FontScale is formatted with the invariant culture so the calc() value always uses a dot
        // decimal, e.g. 1.1 gives calc(12px * 1.1).
        return $$"""
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <title>Purchase Request {{EscapeHtml(model.RequestNumber)}}</title>
  <style>
    @page { size: A4; margin: 14mm; }
    * { box-sizing: border-box; }
    {{DocumentFontAssets.CssFontFaceFor(settings.FontFamily)}}
    body { margin: 0; font-family: {{CssFontStack(settings.FontFamily)}}; color: #050B18; background: #FFFFFF; font-size: calc(12px * {{settings.FontScale.ToString("0.##", CultureInfo.InvariantCulture)}}); }
    .page { position: relative; min-height: 1010px; padding: 32px 34px; border: 1px solid #CBD5E1; overflow: hidden; }
    .header { display: grid; grid-template-columns: 1fr 330px; gap: 34px; align-items: start; }
    .brand { display: grid; grid-template-columns: auto 1fr; gap: 18px; align-items: start; }
    .brand.logo-centre, .brand.logo-center, .brand.logo-right, .brand.logo-hidden { display: block; }
    .logo-slot { display: flex; justify-content: flex-start; }
    .brand.logo-centre .logo-slot, .brand.logo-center .logo-slot { justify-content: center; margin-bottom: 10px; }
    .brand.logo-right .logo-slot { justify-content: flex-end; margin-bottom: 10px; }
    .logo-img { max-width: {{LogoWidth(settings)}}; max-height: 92px; object-fit: contain; }
    .logo-mark { display: grid; place-items: center; width: 92px; height: 92px; border: 1px solid {{c}}; color: {{c}}; font-weight: 900; }
    .company-name { color: {{c}}; font-size: 22px; font-weight: 900; margin-bottom: 10px; }
    .company-detail { line-height: 1.5; }
    .title { color: {{c}}; font-size: 31px; font-weight: 900; text-align: {{TextAlign(settings.HeaderAlignment)}}; margin: 0 0 18px; letter-spacing: 0; }
    .meta-row { display: grid; grid-template-columns: 125px 1fr; gap: 18px; margin-bottom: 9px; }
    .meta-row strong { color: #000000; }
    .rule { border-top: 1px solid {{c}}; margin: 20px 0 18px; }
    .intro { display: grid; grid-template-columns: 1fr 1fr 1fr 290px; gap: 24px; align-items: start; }
    .label { color: {{c}}; font-weight: 900; font-size: 12px; text-transform: uppercase; margin-bottom: 8px; }
    .block { line-height: 1.45; }
    .estimated-total { border: 1px solid {{c}}; }
    .estimated-total h2 { margin: 0; padding: 15px 14px 12px; text-align: center; color: {{c}}; font-size: 13px; text-transform: uppercase; }
    .estimated-total h2 strong { display: block; margin-top: 8px; color: #000000; font-size: 24px; }
    .estimated-total .amount-row { display: flex; justify-content: space-between; border-top: 1px solid #A7B4C5; padding: 11px 14px; }
    .estimated-total .inc { color: {{c}}; font-weight: 900; text-transform: uppercase; }
    table { width: 100%; border-collapse: collapse; margin-top: 26px; }
    th { background: {{c}}; color: #FFFFFF; text-align: left; padding: 10px; font-size: 12px; text-transform: uppercase; }
    td { border-bottom: 1px solid #9AA8BA; padding: 8px 10px; vertical-align: top; }
    .num { text-align: right; white-space: nowrap; }
    .totals { width: 360px; margin: 16px 8px 0 auto; }
    .totals div { display: flex; justify-content: space-between; padding: 7px 0; }
    .totals .total { color: {{c}}; border-top: 1px solid {{c}}; font-weight: 900; font-size: 16px; text-transform: uppercase; }
    .bottom { display: grid; grid-template-columns: 1fr 1fr 1.1fr; gap: 34px; margin-top: 48px; line-height: 1.45; }
    .signature-line { display: grid; grid-template-columns: 78px 1fr; gap: 8px; align-items: end; margin-top: 12px; }
    .signature-line span:last-child { border-bottom: 1px solid #7C8DA3; min-height: 16px; }
    .thank-you { margin: 34px 0 0; display: grid; grid-template-columns: 1fr auto 1fr; gap: 20px; align-items: center; color: {{c}}; font-family: {{CssFontStack(settings.FontFamily)}}; font-style: italic; font-size: 22px; text-align: center; }
    .thank-you::before, .thank-you::after { content: ""; border-top: 1px solid {{c}}; }
    footer { margin-top: 12px; color: #64748B; font-size: 10px; }
    .draft-watermark { position: absolute; inset: 45% auto auto 28%; transform: rotate(-22deg); font-size: 76px; color: #B45309; opacity: .08; font-weight: 900; pointer-events: none; }
  </style>
</head>
<body>
  <div class="page">
    {{watermarkHtml}}
    <header class="header">
      <section class="{{IdentityClass(settings)}}">
        {{logoHtml}}
        <div>
          <div class="company-name">{{EscapeHtml(model.Company.Name)}}</div>
          {{companyDetailHtml}}
        </div>
      </section>
      <section>
        <h1 class="title">PURCHASE REQUEST</h1>
        <div class="meta-row"><span>Request No:</span><strong>{{EscapeHtml(model.RequestNumber)}}</strong></div>
        <div class="meta-row"><span>Request Date:</span><strong>{{model.RequestDate:dd MMM yyyy}}</strong></div>
        <div class="meta-row"><span>Required By:</span><strong>{{model.RequiredBy:dd MMM yyyy}}</strong></div>
        <div class="meta-row"><span>Department:</span><strong>{{EscapeHtml(model.Department)}}</strong></div>
        <div class="meta-row"><span>Requested By:</span><strong>{{EscapeHtml(model.RequestedBy)}}</strong></div>
        <div class="meta-row"><span>Status:</span><strong>{{EscapeHtml(model.Status)}}</strong></div>
        <div class="meta-row"><span>Reference:</span><strong>{{EscapeHtml(model.Reference)}}</strong></div>
      </section>
    </header>
    <div class="rule"></div>
    <section class="intro">
      <div class="block">
        <div class="label">Supplier</div>
        {{PartyHtml(model.Supplier, settings.ShowCustomerAddress)}}
      </div>
      <div class="block">
        <div class="label">Delivery To</div>
        {{PartyHtml(model.DeliveryTo, settings.ShowCustomerAddress)}}
      </div>
      <div class="block">
        <div class="label">Request Summary</div>
        {{(string.IsNullOrWhiteSpace(model.SummaryTitle) ? string.Empty : "<strong>" + EscapeHtml(model.SummaryTitle) + "</strong><br>")}}{{EscapeHtml(model.SummaryDescription)}}
      </div>
      <aside class="estimated-total">
        <h2>Estimated Total (ex GST)<strong>{{Money(model.Totals.SubtotalExTax, model.CurrencyCode)}}</strong></h2>
        <div class="amount-row"><span>GST (10%)</span><strong>{{Money(model.Totals.TaxTotal, model.CurrencyCode)}}</strong></div>
        <div class="amount-row inc"><span>Estimated Total (inc GST)</span><strong>{{Money(model.Totals.EstimatedTotalIncTax, model.CurrencyCode)}}</strong></div>
      </aside>
    </section>
    <table>
      <thead><tr><th>Description</th>{{accountHeader}}{{projectHeader}}<th class="num">Qty</th><th>Unit</th><th class="num">Unit Price (ex GST)</th>{{taxHeader}}<th class="num">Amount (ex GST)</th></tr></thead>
      <tbody>{{linesHtml}}</tbody>
    </table>
    <section class="totals">
      <div><span>Subtotal (Ex GST)</span><strong>{{Money(model.Totals.SubtotalExTax, model.CurrencyCode)}}</strong></div>
      <div><span>GST (10%)</span><strong>{{Money(model.Totals.TaxTotal, model.CurrencyCode)}}</strong></div>
      <div class="total"><span>Estimated Total (Inc GST)</span><strong>{{Money(model.Totals.EstimatedTotalIncTax, model.CurrencyCode)}}</strong></div>
    </section>
    <section class="bottom">
      <div>
        <div class="label">Notes</div>
        {{Paragraphs(model.Notes)}}
      </div>
      <div>
        <div class="label">Approval</div>
        {{Paragraphs(model.ApprovalInstructions)}}
        <div class="signature-line"><span>Approved By:</span><span>{{EscapeHtml(model.ApprovedByLine)}}</span></div>
        <div class="signature-line"><span>Position:</span><span>{{EscapeHtml(model.PositionLine)}}</span></div>
        <div class="signature-line"><span>Date:</span><span>{{EscapeHtml(model.DateLine)}}</span></div>
      </div>
      <div>
        <div class="label">Terms &amp; Conditions</div>
        {{Paragraphs(model.TermsAndConditions)}}
      </div>
    </section>
    <div class="thank-you"><span>{{EscapeHtml(settings.FooterText)}}</span></div>
    <footer>
      {{EscapeHtml(template.Footer)}}<br>
      Rendered from preserved source evidence and local Jalsavo overlays.<br>
      Template {{EscapeHtml(template.TemplateId)}} v{{template.Version}}.
    </footer>
  </div>
</body>
</html>
""";
    }

    /// <summary>
    /// Coordinates are PDF points with the origin at bottom-left, so y falls as content moves down
    /// an A4 page. Every page gets the same border rectangle, from 18,24 and 559 by 792 points.
    /// Only the first page gets the header and intro; later pages start with a repeated table
    /// header.
    /// </summary>
    internal static IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> BuildClassicPdfPages(
        PurchaseRequestRenderModel model,
        PurchaseRequestLayoutTemplate template)
    {
        var settings = template.Settings;
        var gold = settings.PrimaryColor;
        var pages = new List<InvoiceDocumentRenderer.PdfPageContent>();
        var page = new InvoiceDocumentRenderer.PdfPageContent(PdfBaseFontFor(settings.FontFamily));
        pages.Add(page);
        // This single cursor is threaded by ref through the header, intro, table and totals
        // helpers. Each helper leaves it at the next free baseline.
        var y = 802;

        page.StrokeRect(18, 24, 559, 792, "#CBD5E1", 0.6m);
        // The watermark is drawn before everything else, so later text paints over its pale fill.
        if (settings.ShowDraftWatermark && model.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase))
        {
            page.DrawTextCentered(300, 420, 52, "DRAFT", "#F7E9CF");
        }

        // The order matters: the header clamps y to 650 at most, and the intro clamps it to 505 at
        // most, so the table never starts higher than 483 after the 22-point gap.
        DrawPdfHeader(page, model, template, settings, gold, ref y);
        DrawPdfIntro(page, model, settings, gold, ref y);
        y -= 22;
        DrawPdfTableHeader(page, gold, ref y);

        foreach (var line in model.Lines)
        {
            // The test runs before each row and looks only at the row's top baseline. A new page
            // restarts at 770 and redraws the border and column header, but not the company
            // header, intro or watermark.
            if (y < 145)
            {
                page = new InvoiceDocumentRenderer.PdfPageContent(PdfBaseFontFor(settings.FontFamily));
                pages.Add(page);
                y = 770;
                page.StrokeRect(18, 24, 559, 792, "#CBD5E1", 0.6m);
                DrawPdfTableHeader(page, gold, ref y);
            }

            // Descriptions wrap at 60 characters. Row height is at least 22: one line gives
            // max(22, 21) = 22, two lines give 30 and three give 39.
            var descriptionLines = Wrap(line.Description, 60);
            var rowHeight = Math.Max(22, 12 + (descriptionLines.Count * 9));
            // Wrap always returns at least one entry, so index 0 is valid even for a blank
            // description. Continuation lines are drawn one point smaller, 9 points apart.
            page.DrawText(46, y, 7, descriptionLines[0], "#000000");
            for (var i = 1; i < descriptionLines.Count; i++)
            {
                page.DrawText(46, y - (i * 9), 6, descriptionLines[i], "#000000");
            }

            // Quantities are formatted with invariant "0.##": 3 gives "3", 2.5 gives "2.5" and
            // 1.234 gives "1.23". Unlike the HTML table, the PDF has no account or project
            // columns, and the GST column is always drawn.
            page.DrawTextRight(322, y, 7, line.Quantity.ToString("0.##", CultureInfo.InvariantCulture), "#000000");
            page.DrawText(338, y, 7, line.UnitLabel, "#000000");
            page.DrawTextRight(432, y, 7, Money(line.UnitPriceExTax, model.CurrencyCode), "#000000");
            page.DrawTextRight(480, y, 7, TaxLabel(line), "#000000");
            page.DrawTextRight(548, y, 7, Money(line.LineAmountExTax, model.CurrencyCode), "#000000");
            // The separator sits 10 points below the last description line. For a two-line row at
            // y 500 that is 500 - 10 - 9 = 481, just above the next row at 470.
            page.DrawLine(40, y - 10 - ((descriptionLines.Count - 1) * 9), 555, y - 10 - ((descriptionLines.Count - 1) * 9), "#9AA8BA", 0.45m);
            y -= rowHeight;
        }

        // When the totals block (12 points of gap plus 41 points of rows) would come within 22
        // points of the bottom sections at 190, move totals and bottom sections to a new page.
        if (y - 12 - 41 < 190 + 22)
        {
            // For example, y at 265 gives 265 - 53 = 212, which is not below 212, so everything
            // stays on this page; at 264 it moves. The new page gets a border but no table header.
            page = new InvoiceDocumentRenderer.PdfPageContent(PdfBaseFontFor(settings.FontFamily));
            pages.Add(page);
            y = 770;
            page.StrokeRect(18, 24, 559, 792, "#CBD5E1", 0.6m);
        }

        y -= 12;
        // DrawPdfTotals moves y down by 15 + 9 + 17 = 41 points, which is the 41 used in the
        // page-break test above.
        DrawPdfTotals(page, model, gold, ref y);
        // The bottom sections ignore the cursor and always draw at fixed positions from y 190
        // down, on whichever page is last.
        DrawPdfBottomSections(page, model, template, settings, gold);
        return pages;
    }

    /// <summary>
    /// Draws the logo or initials box, the shortened company name, the title, optional company
    /// details and the right-hand meta column. It then draws a rule and leaves y 24 points below
    /// that rule.
    /// </summary>
    private static void DrawPdfHeader(
        InvoiceDocumentRenderer.PdfPageContent page,
        PurchaseRequestRenderModel model,
        PurchaseRequestLayoutTemplate template,
        InvoiceTemplateSettings settings,
        string primary,
        ref int y)
    {
        if (!string.Equals(settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase))
        {
            // These size names, like the placement names below, are matched exactly and with case,
            // while the hidden check above ignores case; "Small" therefore gets the default 48.
            var logoSize = settings.LogoSize switch
            {
                "small" => 34,
                "large" => 58,
                _ => 48,
            };
            // Integer division centres the box: size 48 gives 260 - 24 = 236. At top-right, 330 +
            // size + 12 always exceeds 350, so the company name moves back to x 40, under the logo
            // column.
            var x = settings.LogoPlacement switch
            {
                "top-centre" or "top-center" => 260 - (logoSize / 2),
                "top-right" => 330,
                _ => 40,
            };
            // The image or box is drawn from its bottom-left corner, so its top edge lines up with
            // the incoming y.
            var topY = y - logoSize;
            // If there is no data URI or the image cannot be decoded, the fallback is an outlined
            // square in the primary colour with up to two initials centred in it.
            if (InvoiceDocumentRenderer.TryCreatePdfImage(model.Company.LogoDataUri, out var logo))
            {
                page.DrawImage(logo, x, topY, logoSize, logoSize);
            }
            else
            {
                page.StrokeRect(x, topY, logoSize, logoSize, primary, 0.8m);
                page.DrawTextCentered(x + (logoSize / 2), topY + (logoSize / 2) - 5, 13, CompanyInitials(model.Company.Name), primary);
            }

            // The company name follows the logo when it can start at x 350 or lower, so it stays out
            // of the right-aligned title; otherwise it starts at the left edge.
            page.DrawText(x + logoSize + 12 <= 350 ? x + logoSize + 12 : 40, y - 15, 16, CompanyDisplayName(model.Company.Name), primary);
        }
        else
        {
            // With the logo hidden, the name always starts at the left margin.
            page.DrawText(40, y - 15, 16, CompanyDisplayName(model.Company.Name), primary);
        }

        // The title is right-aligned to the 555 margin at every logo placement.
        page.DrawTextRight(555, y - 10, 23, "PURCHASE REQUEST", primary);

        // This skips a fixed 58-point band under the logo and title before the company details
        // start.
        y -= 58;
        if (settings.ShowCompanyDetails)
        {
            page.DrawText(40, y, 8, model.Company.Name, "#000000");
            y -= 12;
            // At most three address lines are drawn here, while the HTML version shows them all.
            foreach (var line in model.Company.AddressLines.Take(3))
            {
                page.DrawText(40, y, 8, line, "#000000");
                y -= 11;
            }

            if (!string.IsNullOrWhiteSpace(model.Company.TaxNumber))
            {
                page.DrawText(40, y, 8, model.Company.TaxNumber, "#000000");
                y -= 11;
            }

            // The email line does not move y, so y is left at the baseline of the last line drawn,
            // which the meta placement below builds on.
            if (!string.IsNullOrWhiteSpace(model.Company.Email))
            {
                page.DrawText(40, y, 8, model.Company.Email, "#000000");
            }
        }

        // The meta column is anchored 46 points above where the company details ended, and each
        // row then moves down 14. More company lines therefore push the meta rows lower too. With
        // company details off, it is placed as if only the company name line had been drawn.
        var metaY = settings.ShowCompanyDetails ? y + 46 : y + 46 - 12;
        // Worked example from y 802: details on, with three address lines, a tax number and an
        // email, leave y at 688, so metaY is 734 and the seven rows fall at 734, 720 and so on
        // down to 650.
        DrawPdfMeta(page, ref metaY, "Request No:", model.RequestNumber);
        DrawPdfMeta(page, ref metaY, "Request Date:", model.RequestDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture));
        DrawPdfMeta(page, ref metaY, "Required By:", model.RequiredBy.ToString("dd MMM yyyy", CultureInfo.InvariantCulture));
        DrawPdfMeta(page, ref metaY, "Department:", model.Department);
        DrawPdfMeta(page, ref metaY, "Requested By:", model.RequestedBy);
        DrawPdfMeta(page, ref metaY, "Status:", model.Status);
        DrawPdfMeta(page, ref metaY, "Reference:", model.Reference);
        // This template line is drawn on the first page only, at the bottom right. The bottom
        // sections repeat the template id at the bottom left of the last page.
        page.DrawTextRight(555, 24, 6, $"Template {template.TemplateId} v{template.Version}", "#94A3B8");

        // The clamp makes the rule never sit higher than 650, so in the example above y goes from
        // 688 down to 650 and the intro starts at 626.
        y = Math.Min(y, 650);
        page.DrawLine(40, y, 555, y, primary, 0.7m);
        y -= 24;
    }

    /// <summary>
    /// Draws the label at x 382 and right-aligns the value to 555, then steps down one 14-point
    /// row. Callers pass a copy of the cursor, so only the meta column moves.
    /// </summary>
    private static void DrawPdfMeta(InvoiceDocumentRenderer.PdfPageContent page, ref int y, string label, string value)
    {
        page.DrawText(382, y, 8, label, "#000000");
        page.DrawTextRight(555, y, 8, value, "#000000");
        y -= 14;
    }

    /// <summary>
    /// Draws three text columns, then a boxed estimate on the right. It advances y by a fixed
    /// amount, however many lines the columns actually used.
    /// </summary>
    private static void DrawPdfIntro(
        InvoiceDocumentRenderer.PdfPageContent page,
        PurchaseRequestRenderModel model,
        InvoiceTemplateSettings settings,
        string primary,
        ref int y)
    {
        page.DrawText(40, y, 8, "SUPPLIER", primary);
        page.DrawText(180, y, 8, "DELIVERY TO", primary);
        page.DrawText(315, y, 8, "REQUEST SUMMARY", primary);
        y -= 14;

        // Parties take y by value and their lines are not measured, so long address or contact
        // blocks do not push the table down.
        DrawPdfParty(page, model.Supplier, settings.ShowCustomerAddress, 40, y);
        DrawPdfParty(page, model.DeliveryTo, settings.ShowCustomerAddress, 180, y);
        // A null title draws an empty string at this baseline. The description then wraps at 32
        // characters, and only its first four lines are drawn.
        page.DrawText(315, y, 8, model.SummaryTitle ?? string.Empty, "#000000");
        var summaryY = y - 11;
        foreach (var line in Wrap(model.SummaryDescription, 32).Take(4))
        {
            page.DrawText(315, summaryY, 7, line, "#000000");
            summaryY -= 9;
        }

        var x = 405;
        // The 150 by 92 box spans totalsY to totalsY + 92, which is y + 22, so its top sits above
        // the column labels. At y 612 it covers 542 to 634.
        var totalsY = y - 70;
        page.StrokeRect(x, totalsY, 150, 92, primary, 0.8m);
        page.DrawTextCentered(x + 75, totalsY + 72, 8, "ESTIMATED TOTAL (EX GST)", primary);
        page.DrawTextCentered(x + 75, totalsY + 53, 16, Money(model.Totals.SubtotalExTax, model.CurrencyCode), "#000000");
        page.DrawLine(x, totalsY + 40, x + 150, totalsY + 40, "#B8C4D2", 0.5m);
        page.DrawText(x + 10, totalsY + 26, 7, "GST (10%)", "#000000");
        page.DrawTextRight(x + 140, totalsY + 26, 7, Money(model.Totals.TaxTotal, model.CurrencyCode), "#000000");
        page.DrawLine(x, totalsY + 18, x + 150, totalsY + 18, "#B8C4D2", 0.5m);
        page.DrawText(x + 10, totalsY + 6, 8, "ESTIMATED TOTAL (INC GST)", primary);
        page.DrawTextRight(x + 140, totalsY + 6, 8, Money(model.Totals.EstimatedTotalIncTax, model.CurrencyCode), primary);

        // With the usual y of 612, 612 - 88 = 524 is clamped to 505. Lower starting points are
        // kept as they are.
        y = Math.Min(y - 88, 505);
    }

    /// <summary>
    /// Its own cursor starts at the name: 10 points down, then 9 points per address line (up to
    /// three, and only when shown), phone, email and attention line. Blank contact fields are
    /// skipped without leaving a gap.
    /// </summary>
    private static void DrawPdfParty(
        InvoiceDocumentRenderer.PdfPageContent page,
        PurchaseRequestParty party,
        bool showAddress,
        int x,
        int y)
    {
        page.DrawText(x, y, 8, party.Name, "#000000");
        y -= 10;
        if (showAddress)
        {
            foreach (var line in party.AddressLines.Take(3))
            {
                page.DrawText(x, y, 7, line, "#000000");
                y -= 9;
            }
        }

        if (!string.IsNullOrWhiteSpace(party.Phone))
        {
            page.DrawText(x, y, 7, "Phone: " + party.Phone, "#000000");
            y -= 9;
        }

        if (!string.IsNullOrWhiteSpace(party.Email))
        {
            page.DrawText(x, y, 7, "Email: " + party.Email, "#000000");
            y -= 9;
        }

        if (!string.IsNullOrWhiteSpace(party.AttentionTo))
        {
            page.DrawText(x, y, 7, "Attention: " + party.AttentionTo, "#000000");
        }
    }

    /// <summary>
    /// Fills a 17-point bar in the primary colour just below y with white labels at the same x
    /// anchors as the row cells. It then moves y 28 down, which puts the first row baseline 11
    /// points below the bar.
    /// </summary>
    private static void DrawPdfTableHeader(
        InvoiceDocumentRenderer.PdfPageContent page,
        string primary,
        ref int y)
    {
        page.FillRect(40, y - 17, 515, 17, primary);
        page.DrawText(46, y - 12, 7, "DESCRIPTION", "#FFFFFF");
        page.DrawTextRight(322, y - 12, 7, "QTY", "#FFFFFF");
        page.DrawText(338, y - 12, 7, "UNIT", "#FFFFFF");
        page.DrawTextRight(432, y - 12, 7, "UNIT PRICE (EX GST)", "#FFFFFF");
        page.DrawTextRight(480, y - 12, 7, "GST", "#FFFFFF");
        page.DrawTextRight(548, y - 12, 7, "AMOUNT (EX GST)", "#FFFFFF");
        y -= 28;
    }

    /// <summary>
    /// Draws the subtotal, GST, a rule and the inc-GST total, right-aligned to 555. Together they
    /// use the 41 points that the page-break test reserves.
    /// </summary>
    private static void DrawPdfTotals(
        InvoiceDocumentRenderer.PdfPageContent page,
        PurchaseRequestRenderModel model,
        string primary,
        ref int y)
    {
        page.DrawText(385, y, 8, "Subtotal (Ex GST)", "#000000");
        page.DrawTextRight(555, y, 8, Money(model.Totals.SubtotalExTax, model.CurrencyCode), "#000000");
        y -= 15;
        page.DrawText(385, y, 8, "GST (10%)", "#000000");
        page.DrawTextRight(555, y, 8, Money(model.Totals.TaxTotal, model.CurrencyCode), "#000000");
        y -= 9;
        page.DrawLine(385, y, 555, y, primary, 0.8m);
        y -= 17;
        page.DrawText(385, y, 10, "ESTIMATED TOTAL (INC GST)", primary);
        page.DrawTextRight(555, y, 10, Money(model.Totals.EstimatedTotalIncTax, model.CurrencyCode), primary);
    }

    /// <summary>
    /// Lays out three fixed columns from y 190 and a footer band at the bottom of the page. The
    /// wrap widths and line caps (6 note lines at 36 characters, 2 approval lines at 34, 7 terms
    /// lines at 38) keep the text above the footer rules at 57.
    /// </summary>
    private static void DrawPdfBottomSections(
        InvoiceDocumentRenderer.PdfPageContent page,
        PurchaseRequestRenderModel model,
        PurchaseRequestLayoutTemplate template,
        InvoiceTemplateSettings settings,
        string primary)
    {
        var top = 190;
        page.DrawText(40, top, 8, "NOTES", primary);
        page.DrawText(220, top, 8, "APPROVAL", primary);
        page.DrawText(390, top, 8, "TERMS & CONDITIONS", primary);
        top -= 16;

        var notesY = top;
        foreach (var line in Wrap(model.Notes, 36).Take(6))
        {
            page.DrawText(40, notesY, 7, line, "#000000");
            notesY -= 10;
        }

        var approvalY = top;
        foreach (var line in Wrap(model.ApprovalInstructions, 34).Take(2))
        {
            page.DrawText(220, approvalY, 7, line, "#000000");
            approvalY -= 10;
        }

        // The signature rows start 8 points below where the approval text ended. With two
        // instruction lines they sit at 146, 132 and 118; blank instructions still take one empty
        // line, because Wrap returns a single blank entry.
        approvalY -= 8;
        page.DrawText(220, approvalY, 7, "Approved By:", "#000000");
        page.DrawLine(272, approvalY - 1, 360, approvalY - 1, "#7C8DA3", 0.45m);
        approvalY -= 14;
        page.DrawText(220, approvalY, 7, "Position:", "#000000");
        page.DrawLine(258, approvalY - 1, 360, approvalY - 1, "#7C8DA3", 0.45m);
        approvalY -= 14;
        page.DrawText(220, approvalY, 7, "Date:", "#000000");
        page.DrawLine(245, approvalY - 1, 360, approvalY - 1, "#7C8DA3", 0.45m);

        var termsY = top;
        foreach (var line in Wrap(model.TermsAndConditions, 38).Take(7))
        {
            page.DrawText(390, termsY, 7, line, "#000000");
            termsY -= 10;
        }

        // The two rules leave a gap between x 245 and 355 for the footer text centred at 300.
        page.DrawLine(40, 57, 245, 57, primary, 0.5m);
        page.DrawLine(355, 57, 555, 57, primary, 0.5m);
        page.DrawTextCentered(300, 50, 16, settings.FooterText, primary);
        page.DrawText(40, 34, 6, template.Footer, "#64748B");
        page.DrawText(40, 24, 6, $"Template {template.TemplateId} v{template.Version}.", "#94A3B8");
    }

    /// <summary>
    /// Every line counts at least one row, plus extra rows for descriptions that wrap at 58
    /// characters, with 18 rows per page rounded up. For example 20 single-line items give
    /// ceil(20/18) = 2, and no lines give 1.
    /// </summary>
    private static int EstimatePageCount(PurchaseRequestRenderModel model)
        => Math.Max(1, (int)Math.Ceiling(model.Lines.Sum(line => Math.Max(1, Wrap(line.Description, 58).Count)) / 18m));

    /// <summary>
    /// Unlike DrawPdfParty, this shows every address line, and blank contact fields produce no
    /// markup at all.
    /// </summary>
    private static string PartyHtml(PurchaseRequestParty party, bool showAddress)
    {
        var addressHtml = showAddress ? string.Join("<br>", party.AddressLines.Select(EscapeHtml)) : string.Empty;
        return $"""
        <strong>{EscapeHtml(party.Name)}</strong><br>
        {addressHtml}
        {(string.IsNullOrWhiteSpace(party.Phone) ? string.Empty : "<br>Phone: " + EscapeHtml(party.Phone))}
        {(string.IsNullOrWhiteSpace(party.Email) ? string.Empty : "<br>Email: " + EscapeHtml(party.Email))}
        {(string.IsNullOrWhiteSpace(party.AttentionTo) ? string.Empty : "<br><strong>Attention:</strong> " + EscapeHtml(party.AttentionTo))}
        """;
    }

    /// <summary>
    /// Only a blank data URI triggers the initials box here, whereas the PDF also falls back when
    /// the image cannot be decoded. The URI is HTML-escaped before it goes into the src attribute.
    /// </summary>
    private static string BuildLogoHtml(RenderParty company, InvoiceTemplateSettings settings)
    {
        if (string.Equals(settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return string.IsNullOrWhiteSpace(company.LogoDataUri)
            ? $"<div class=\"{LogoSlotClass(settings)}\"><div class=\"logo-mark\">{EscapeHtml(CompanyInitials(company.Name))}</div></div>"
            : $"<div class=\"{LogoSlotClass(settings)}\"><img class=\"logo-img\" src=\"{EscapeHtml(company.LogoDataUri)}\" alt=\"{EscapeHtml(company.Name)} logo\"></div>";
    }

    private static string IdentityClass(InvoiceTemplateSettings settings)
        => "brand " + LogoPlacementClass(settings);

    private static string LogoSlotClass(InvoiceTemplateSettings settings)
        => "logo-slot " + LogoPlacementClass(settings);

    /// <summary>
    /// Both the hyphenated and the Pascal-case spellings are accepted, matched with case. Any other
    /// value, including null, gets logo-left.
    /// </summary>
    private static string LogoPlacementClass(InvoiceTemplateSettings settings)
        => settings.LogoPlacement switch
        {
            "top-centre" or "top-center" or "TopCentre" or "TopCenter" => "logo-centre",
            "top-right" or "TopRight" => "logo-right",
            "hidden" or "Hidden" => "logo-hidden",
            _ => "logo-left",
        };

    /// <summary>
    /// Sets the CSS max-width of the logo. Its height is capped separately at 92px in the
    /// stylesheet.
    /// </summary>
    private static string LogoWidth(InvoiceTemplateSettings settings)
        => settings.LogoSize switch
        {
            "small" => "74px",
            "large" => "132px",
            _ => "96px",
        };

    /// <summary>
    /// Only exact lowercase "centre", "center" and "left" are recognised. Any other value,
    /// including null, right-aligns the title.
    /// </summary>
    private static string TextAlign(string value)
        => value switch
        {
            "centre" or "center" => "center",
            "left" => "left",
            _ => "right",
        };

    /// <summary>
    /// Splits on newline and trims each entry, which also removes a trailing carriage return, then
    /// drops blank entries. "a\r\n\r\nb" gives two paragraphs, and empty text gives an empty
    /// string.
    /// </summary>
    private static string Paragraphs(string text)
        => string.Join(
            string.Empty,
            text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(line => "<p>" + EscapeHtml(line) + "</p>"));

    /// <summary>
    /// A percentage is shown when present, e.g. 10 gives "10%" and 12.5 gives "12.5%". Otherwise
    /// the line's rate name is shown.
    /// </summary>
    private static string TaxLabel(PurchaseRequestRenderLine line)
        => line.TaxPercent.HasValue
            ? $"{line.TaxPercent:0.##}%"
            : line.TaxRateName;

    /// <summary>
    /// Greedy word wrap by character count, splitting on spaces only. With maxChars 10, "alpha beta
    /// gamma" gives "alpha beta" (exactly 10) and then "gamma".
    /// </summary>
    private static IReadOnlyList<string> Wrap(string value, int maxChars)
    {
        var words = value.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var lines = new List<string>();
        var current = new StringBuilder();
        foreach (var word in words)
        {
            // The + 1 counts the joining space. A line is flushed only when it already has text,
            // so the first word always starts a line.
            if (current.Length > 0 && current.Length + word.Length + 1 > maxChars)
            {
                lines.Add(current.ToString());
                current.Clear();
            }

            // When a word is longer than the limit, the check above has always just flushed the
            // current line. Only the word's first maxChars characters are kept, on a line of their
            // own.
            if (word.Length > maxChars)
            {
                lines.Add(word[..maxChars]);
                continue;
            }

            if (current.Length > 0)
            {
                current.Append(' ');
            }

            current.Append(word);
        }

        if (current.Length > 0)
        {
            lines.Add(current.ToString());
        }

        // Returning one empty line instead of an empty list lets callers index the first line and
        // count at least one row.
        return lines.Count == 0 ? [""] : lines;
    }

    /// <summary>
    /// Takes the first character of each of the first two space-separated words and upper-cases
    /// them, so "north bay traders" gives "NB". A name with no words falls back to a fixed
    /// two-character mark.
    /// </summary>
    private static string CompanyInitials(string companyName)
    {
        var initials = string.Concat(companyName
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(part => part[0]));
        return string.IsNullOrWhiteSpace(initials)
            ? "A1"
            : initials.ToUpperInvariant();
    }

    /// <summary>
    /// Removes " Pty Ltd" and " Limited" wherever they appear, ignoring case, so "Example Pty Ltd"
    /// is shown as "Example". Only the PDF header name uses this; the HTML keeps the full name.
    /// </summary>
    private static string CompanyDisplayName(string companyName)
        => companyName
            .Replace(" Pty Ltd", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" Limited", string.Empty, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The symbol and layout always come from en-AU. Any currency other than AUD gets its code
    /// appended, e.g. 12.5 with USD gives "$12.50 USD".
    /// </summary>
    private static string Money(decimal amount, string currencyCode)
    {
        var formatted = amount.ToString("C", AustralianCulture);
        return string.Equals(currencyCode, "AUD", StringComparison.OrdinalIgnoreCase)
            ? formatted
            : formatted + " " + currencyCode;
    }

    /// <summary>
    /// Maps a family name to one of three standard PDF base fonts by substring, ignoring case, and
    /// monospace names are checked first. "Roboto Mono" gives Courier, "Georgia Pro" gives
    /// Times-Roman, and anything else gives Helvetica.
    /// </summary>
    private static string PdfBaseFontFor(string fontFamily)
    {
        if (fontFamily.Contains("Courier", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("Mono", StringComparison.OrdinalIgnoreCase))
        {
            return "Courier";
        }

        return fontFamily.Contains("Times", StringComparison.OrdinalIgnoreCase) ||
               fontFamily.Contains("Georgia", StringComparison.OrdinalIgnoreCase) ||
               fontFamily.Contains("Merriweather", StringComparison.OrdinalIgnoreCase) ||
               fontFamily.Contains("Playfair", StringComparison.OrdinalIgnoreCase) ||
               fontFamily.Contains("Garamond", StringComparison.OrdinalIgnoreCase) ||
               fontFamily.Contains("Palatino", StringComparison.OrdinalIgnoreCase) ||
               fontFamily.Contains("Baskerville", StringComparison.OrdinalIgnoreCase)
            ? "Times-Roman"
            : "Helvetica";
    }

    /// <summary>
    /// The ampersand is replaced first so the entities added by the later replacements are not
    /// escaped again. Single quotes are left as they are, and every attribute built in this file
    /// uses double quotes.
    /// </summary>
    private static string EscapeHtml(string value)
        => value
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);

    /// <summary>
    /// Backslashes are escaped before quotes, so the backslash added in front of a quote is not
    /// doubled, and "<" is removed so the name cannot close the style element. A blank family falls
    /// back to Arial.
    /// </summary>
    private static string CssFontStack(string fontFamily)
    {
        var cssName = string.IsNullOrWhiteSpace(fontFamily) ? "Arial" : fontFamily.Trim();
        var escaped = cssName.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal).Replace("<", string.Empty, StringComparison.Ordinal);
        // The escaped name is quoted and followed by the Arial and sans-serif fallbacks, e.g. a
        // family of My"Font becomes "My\"Font", Arial, sans-serif.
        return $"\"{escaped}\", Arial, sans-serif";
    }
}
