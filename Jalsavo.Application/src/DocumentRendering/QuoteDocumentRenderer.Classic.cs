/*
 * Turns a quote model into a finished document, either print HTML or a PDF. Both public entry
 * points default the template to the classic layout. They ask a composition registry for the
 * package that renders it, then wrap the produced bytes with a SHA-256 hash, template id and
 * version, render time and a page count. The classic HTML is one interpolated page whose CSS comes
 * from the template settings. The classic PDF is drawn in absolute coordinates by drawing helpers
 * that share a y cursor passed by reference, which moves down the page. Both outputs read the same
 * model and settings and share the money, tax-label, wrapping and escaping helpers at the bottom.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using static Jalsavo.Application.DocumentRendering.InvoiceDocumentRenderer;

namespace Jalsavo.Application.DocumentRendering;

/// <summary>
/// Holds no per-call state: every member is static except the two entry points, and the only field
/// is a read-only culture.
/// </summary>
public sealed class QuoteDocumentRenderer
{
    /// <summary>
    /// Money formats with this culture whatever the quote's currency code; a code other than AUD is
    /// appended as text rather than changing the symbol.
    /// </summary>
    private static readonly CultureInfo AustralianCulture = CultureInfo.GetCultureInfo("en-AU");

    /// <summary>
    /// HTML has no real pages, so the page count stored with it comes from EstimatePageCount rather
    /// than from a layout result.
    /// </summary>
    public RenderedDocument RenderHtml(
        QuoteRenderModel model,
        QuoteLayoutTemplate? template = null,
        DateTimeOffset? renderedAtUtc = null)
    {
        template ??= QuoteLayoutTemplate.Classic;
        // Resolving the package from the template lets each template supply its own HTML and PDF
        // composition.
        var compositionPackage = QuoteDocumentCompositionRegistry.Resolve(template);
        var html = compositionPackage.RenderHtml(model, template);

        // The hash is taken over these UTF-8 bytes, so any change in the markup, even whitespace,
        // gives a different stored hash.
        return CreateDocument("PrintHtml", "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html), template, renderedAtUtc, EstimatePageCount(model));
    }

    /// <summary>
    /// Unlike the HTML path, the page count here is exact: it is the number of page contents the
    /// composition produced.
    /// </summary>
    public RenderedDocument RenderPdf(
        QuoteRenderModel model,
        QuoteLayoutTemplate? template = null,
        DateTimeOffset? renderedAtUtc = null)
    {
        template ??= QuoteLayoutTemplate.Classic;
        var compositionPackage = QuoteDocumentCompositionRegistry.Resolve(template);
        var pages = compositionPackage.RenderPdfPages(model, template);
        // Pages are turned into PDF bytes only after all drawing on them is finished.
        var pdf = SimplePdfWriter.Write(pages);

        return CreateDocument("Pdf", "application/pdf", pdf, template, renderedAtUtc, pages.Count);
    }

    /// <summary>
    /// Both channels go through here, so each rendered document carries the same metadata: channel
    /// name, content type, template id and version, render time and content hash.
    /// </summary>
    private static RenderedDocument CreateDocument(
        string channel,
        string contentType,
        byte[] bytes,
        QuoteLayoutTemplate template,
        DateTimeOffset? renderedAtUtc,
        int pageCount)
    {
        // SHA-256 over the exact output bytes, written below as lowercase hex, so the 32-byte
        // digest becomes a 64-character string.
        var hash = SHA256.HashData(bytes);

        // A render time given by the caller is kept as is; only when none is given is the current
        // UTC time used.
        return new RenderedDocument(
            channel,
            contentType,
            bytes,
            template.DocumentTemplateId.ToString(),
            template.Version,
            renderedAtUtc ?? DateTimeOffset.UtcNow,
            Convert.ToHexString(hash).ToLowerInvariant(),
            PageCount: pageCount);
    }

    /// <summary>
    /// Builds the whole page as one string. Row markup and optional blocks are computed first, then
    /// inserted into a raw string whose double braces mark interpolation, so the single braces of
    /// the CSS stay literal.
    /// </summary>
    internal static string BuildClassicHtml(QuoteRenderModel model, QuoteLayoutTemplate template)
    {
        var settings = template.Settings;
        var primaryColor = settings.PrimaryColor;
        _ = settings.SecondaryColor;
        // Per-line GST is shown only when the setting is on and the display mode is not
        // summary-only, compared ignoring case. The intro box and totals show GST either way.
        var showTax = settings.ShowLineItemTax && !string.Equals(settings.TaxDisplayMode, "summary-only", StringComparison.OrdinalIgnoreCase);
        // The discount column appears only if at least one line has a discount that is neither
        // null nor 0. With the setting on but every discount empty, the column is left out.
        var showDiscount = settings.ShowLineItemDiscount &&
                           model.Lines.Any(line => line.Discount is not null and not 0m);
        // Density is matched exactly and case-sensitively; any other value, null included, falls
        // back to the middle padding.
        var rowPadding = settings.LayoutDensity switch
        {
            "compact" => "6px 9px",
            "spacious" => "12px 10px",
            _ => "9px 10px"
        };
        // Each line becomes one table row. The tax and discount cells are empty strings when their
        // column is hidden, so each row has as many cells as the header built from the same two
        // flags.
        var rows = string.Join(
            Environment.NewLine,
            model.Lines.Select(line =>
            {
                var taxCell = showTax ? $"<td class=\"num\">{EscapeHtml(TaxLabel(line))}</td>" : string.Empty;
                var discountCell = showDiscount
                    ? $"<td class=\"num\">{OptionalMoney(line.Discount, model.CurrencyCode)}</td>"
                    : string.Empty;

                // Quantity shows up to two decimals, so 2.500 prints as 2.5 and 3 as 3; this uses
                // the current culture, whereas the PDF formats quantity with the invariant
                // culture.
                return $"""
<tr>
  <td><strong>{EscapeHtml(line.Description)}</strong></td>
  <td class="num">{line.Quantity:0.##}</td>
  <td class="num">{Money(line.UnitPrice, model.CurrencyCode)}</td>
  {taxCell}
  {discountCell}
  <td class="num">{Money(line.LineAmountExTax, model.CurrencyCode)}</td>
</tr>
""";
            }));
        // Header cells depend on the same showTax and showDiscount flags as the row cells, which
        // keeps headings over the right columns.
        var taxHeader = showTax ? "<th class=\"num\">GST</th>" : string.Empty;
        var discountHeader = showDiscount ? "<th class=\"num\">Discount</th>" : string.Empty;
        // Empty when the placement is hidden; otherwise a logo slot holding either the image or an
        // initials box.
        var logoHtml = BuildQuoteLogoHtml(model.Company, settings);
        // Each company field is HTML-escaped. A blank tax number or email adds nothing, not even
        // its line break.
        var companyDetailsHtml = settings.ShowCompanyDetails
            ? $"""
            <div class="company-detail">
              <strong>{EscapeHtml(model.Company.Name)}</strong><br>
              {string.Join("<br>", model.Company.AddressLines.Select(EscapeHtml))}
              {(string.IsNullOrWhiteSpace(model.Company.TaxNumber) ? string.Empty : "<br>" + EscapeHtml(model.Company.TaxNumber))}
              {(string.IsNullOrWhiteSpace(model.Company.Email) ? string.Empty : "<br>" + EscapeHtml(model.Company.Email))}
            </div>
            """
            : string.Empty;
        // When the address is hidden, only the customer name, attention and email remain in the
        // Bill To block.
        var billToAddress = settings.ShowCustomerAddress
            ? string.Join("<br>", model.Customer.AddressLines.Select(EscapeHtml))
            : string.Empty;
        // The watermark needs both the setting and a model watermark text that contains DRAFT in
        // any case; otherwise no element is emitted.
        var watermark = settings.ShowDraftWatermark && model.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase)
            ? "<div class=\"draft-watermark\">DRAFT</div>"
            : string.Empty;

        // Font scale is written with the invariant culture, so the calc expression always gets a
        // dot decimal; a scale of 1.1 gives calc(12px * 1.1). Text from the model is escaped where
        // it is inserted.
        return $$"""
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <title>Quote {{EscapeHtml(model.QuoteNumber)}}</title>
  <style>
    @page { size: A4; margin: 14mm; }
    * { box-sizing: border-box; }
    {{DocumentFontAssets.CssFontFaceFor(settings.FontFamily)}}
    body {
      margin: 0;
      font-family: {{CssFontStack(settings.FontFamily)}};
      color: #050B18;
      background: #FFFFFF;
      font-size: calc(12px * {{settings.FontScale.ToString("0.##", CultureInfo.InvariantCulture)}});
    }
    .page { position: relative; min-height: 1010px; padding: 32px 34px; border: 1px solid #CBD5E1; overflow: hidden; }
    .header { display: grid; grid-template-columns: 1fr 300px; gap: 34px; align-items: start; }
    .brand { display: grid; grid-template-columns: auto 1fr; gap: 18px; align-items: start; }
    .brand.logo-centre, .brand.logo-center, .brand.logo-right, .brand.logo-hidden { display: block; }
    .logo-slot { display: flex; justify-content: flex-start; }
    .brand.logo-centre .logo-slot, .brand.logo-center .logo-slot { justify-content: center; margin-bottom: 10px; }
    .brand.logo-right .logo-slot { justify-content: flex-end; margin-bottom: 10px; }
    .logo-img { max-width: {{LogoWidth(settings)}}; max-height: 92px; object-fit: contain; }
    .logo-mark { display: grid; place-items: center; width: 92px; height: 92px; border: 1px solid {{primaryColor}}; color: {{primaryColor}}; font-weight: 900; }
    .company-name { color: {{primaryColor}}; font-size: 22px; font-weight: 900; margin-bottom: 10px; }
    .company-detail { line-height: 1.5; }
    .title { color: {{primaryColor}}; font-size: 34px; font-weight: 900; text-align: {{TextAlign(settings.HeaderAlignment)}}; margin: 0 0 18px; letter-spacing: 0; }
    .meta-row { display: grid; grid-template-columns: 115px 1fr; gap: 18px; margin-bottom: 10px; }
    .meta-row strong { color: #000000; }
    .rule { border-top: 1px solid {{primaryColor}}; margin: 20px 0 18px; }
    .intro { display: grid; grid-template-columns: 1.15fr .95fr 280px; gap: 32px; align-items: start; }
    .label { color: {{primaryColor}}; font-weight: 900; font-size: 12px; text-transform: uppercase; margin-bottom: 8px; }
    .block { line-height: 1.45; }
    .quote-total { border: 1px solid {{primaryColor}}; }
    .quote-total h2 { margin: 0; padding: 16px 14px 12px; text-align: center; color: {{primaryColor}}; font-size: 13px; text-transform: uppercase; }
    .quote-total h2 strong { display: block; margin-top: 8px; color: #000000; font-size: 24px; }
    .quote-total .amount-row { display: flex; justify-content: space-between; border-top: 1px solid #A7B4C5; padding: 11px 14px; }
    .quote-total .inc { color: {{primaryColor}}; font-weight: 900; text-transform: uppercase; }
    table { width: 100%; border-collapse: collapse; margin-top: 28px; }
    th { background: {{primaryColor}}; color: #FFFFFF; text-align: left; padding: 10px; font-size: 12px; text-transform: uppercase; }
    td { border-bottom: 1px solid #9AA8BA; padding: {{rowPadding}}; vertical-align: top; }
    .num { text-align: right; white-space: nowrap; }
    .totals { width: 350px; margin: 18px 8px 0 auto; }
    .totals div { display: flex; justify-content: space-between; padding: 7px 0; }
    .totals .total { color: {{primaryColor}}; border-top: 1px solid {{primaryColor}}; font-weight: 900; font-size: 16px; text-transform: uppercase; }
    .bottom { display: grid; grid-template-columns: 1fr 1fr 1.1fr; gap: 34px; margin-top: 54px; line-height: 1.45; }
    .signature-line { display: grid; grid-template-columns: 54px 1fr; gap: 8px; align-items: end; margin-top: 12px; }
    .signature-line span:last-child { border-bottom: 1px solid #7C8DA3; min-height: 16px; }
    .bank-grid { display: grid; grid-template-columns: 90px 1fr; gap: 3px 10px; margin-top: 8px; }
    .thank-you { margin: 38px 0 0; display: grid; grid-template-columns: 1fr auto 1fr; gap: 20px; align-items: center; color: {{primaryColor}}; font-family: {{CssFontStack(settings.FontFamily)}}; font-style: italic; font-size: 22px; text-align: center; }
    .thank-you::before, .thank-you::after { content: ""; border-top: 1px solid {{primaryColor}}; }
    footer { margin-top: 12px; color: #64748B; font-size: 10px; }
    .draft-watermark { position: absolute; inset: 45% auto auto 28%; transform: rotate(-22deg); font-size: 76px; color: #B45309; opacity: .08; font-weight: 900; pointer-events: none; }
  </style>
</head>
<body>
  <div class="page">
    {{watermark}}
    <header class="header">
      <section class="{{IdentityClass(settings)}}">
        {{logoHtml}}
        <div>
          <div class="company-name">{{EscapeHtml(model.Company.Name)}}</div>
          {{companyDetailsHtml}}
        </div>
      </section>
      <section>
        <h1 class="title">QUOTE</h1>
        <div class="meta-row"><span>Quote No:</span><strong>{{EscapeHtml(model.QuoteNumber)}}</strong></div>
        <div class="meta-row"><span>Quote Date:</span><strong>{{model.QuoteDate:dd MMM yyyy}}</strong></div>
        <div class="meta-row"><span>Valid Until:</span><strong>{{model.ValidUntil:dd MMM yyyy}}</strong></div>
        <div class="meta-row"><span>Reference:</span><strong>{{EscapeHtml(model.Reference)}}</strong></div>
        <div class="meta-row"><span>Terms:</span><strong>{{EscapeHtml(model.Terms)}}</strong></div>
        <div class="meta-row"><span>Prepared By:</span><strong>{{EscapeHtml(model.PreparedBy)}}</strong></div>
      </section>
    </header>
    <div class="rule"></div>
    <section class="intro">
      <div class="block">
        <div class="label">Bill To</div>
        <strong>{{EscapeHtml(model.Customer.Name)}}</strong><br>
        {{billToAddress}}
        {{(string.IsNullOrWhiteSpace(model.AttentionTo) ? string.Empty : "<br><strong>Attention:</strong> " + EscapeHtml(model.AttentionTo))}}
        {{(string.IsNullOrWhiteSpace(model.CustomerEmail) ? string.Empty : "<br>Email: " + EscapeHtml(model.CustomerEmail))}}
      </div>
      <div class="block">
        <div class="label">Project Summary</div>
        <strong>{{EscapeHtml(model.ProjectTitle)}}</strong>
        {{(string.IsNullOrWhiteSpace(model.ProjectDescription) ? string.Empty : "<br>" + EscapeHtml(model.ProjectDescription!))}}
      </div>
      <aside class="quote-total">
        <h2>Total (ex GST)<strong>{{Money(model.Totals.SubtotalExTax, model.CurrencyCode)}}</strong></h2>
        <div class="amount-row"><span>GST (10%)</span><strong>{{Money(model.Totals.TaxTotal, model.CurrencyCode)}}</strong></div>
        <div class="amount-row inc"><span>Total (inc GST)</span><strong>{{Money(model.Totals.TotalIncTax, model.CurrencyCode)}}</strong></div>
      </aside>
    </section>
    <table>
      <thead><tr><th>Description</th><th class="num">Qty</th><th class="num">Unit Price</th>{{taxHeader}}{{discountHeader}}<th class="num">Amount (ex GST)</th></tr></thead>
      <tbody>{{rows}}</tbody>
    </table>
    <section class="totals">
      <div><span>Subtotal (Ex GST)</span><strong>{{Money(model.Totals.SubtotalExTax, model.CurrencyCode)}}</strong></div>
      {{(model.Totals.DiscountTotal.GetValueOrDefault() == 0m ? string.Empty : "<div><span>Discount</span><strong>" + Money(model.Totals.DiscountTotal!.Value, model.CurrencyCode) + "</strong></div>")}}
      <div><span>GST (10%)</span><strong>{{Money(model.Totals.TaxTotal, model.CurrencyCode)}}</strong></div>
      <div class="total"><span>Total (Inc GST)</span><strong>{{Money(model.Totals.TotalIncTax, model.CurrencyCode)}}</strong></div>
    </section>
    <section class="bottom">
      <div>
        <div class="label">Notes</div>
        {{Paragraphs(model.Notes)}}
      </div>
      <div>
        <div class="label">To Accept This Quote</div>
        {{Paragraphs(model.AcceptanceInstructions)}}
        <div class="signature-line"><span>Signed:</span><span>{{EscapeHtml(model.SignatureNameLine)}}</span></div>
        <div class="signature-line"><span>Name:</span><span></span></div>
        <div class="signature-line"><span>Date:</span><span>{{EscapeHtml(model.SignatureDateLine)}}</span></div>
      </div>
      <div>
        <div class="label">Payment Terms</div>
        {{Paragraphs(model.PaymentTerms)}}
        {{(string.IsNullOrWhiteSpace(model.DepositTerms) ? string.Empty : Paragraphs(model.DepositTerms))}}
        {{BankDetailsHtml(model.BankDetails)}}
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
    /// Lays the quote out top-down in PDF units with y measured up from the page bottom: the cursor
    /// starts near the top and each drawing step lowers it. The local functions capture pages,
    /// current and y, so page breaks and the drawing helpers share one cursor.
    /// </summary>
    internal static IReadOnlyList<PdfPageContent> BuildClassicPdfPages(QuoteRenderModel model, QuoteLayoutTemplate template)
    {
        var settings = template.Settings;
        var primary = settings.PrimaryColor;
        var pages = new List<PdfPageContent>();
        PdfPageContent? current = null;
        var y = 0;
        // Same rule as the HTML tax column; the PDF table has no discount column.
        var showTax = settings.ShowLineItemTax && !string.Equals(settings.TaxDisplayMode, "summary-only", StringComparison.OrdinalIgnoreCase);

        // Starts a page, resets y to 802, draws the border, the optional watermark and the full
        // header. On continuation pages it also redraws the table header, so rows carried over
        // still sit under column titles.
        void NewPage(bool repeatTable)
        {
            current = new PdfPageContent(PdfBaseFontFor(settings.FontFamily));
            pages.Add(current);
            y = 802;
            // The border spans x from 18 to 577 and y from 24 to 816.
            current.StrokeRect(18, 24, 559, 792, "#CBD5E1", 0.6m);

            if (settings.ShowDraftWatermark && model.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase))
            {
                // Centred at x 300, y 420 in a pale colour, and drawn before the header.
                current.DrawTextCentered(300, 420, 52, "DRAFT", "#F7E9CF");
            }

            // The header lowers y by its own height and ends a fixed 24 units below its rule.
            DrawPdfHeader(current, model, template, settings, primary, ref y);

            if (repeatTable)
            {
                // Adds a 12-unit gap under the header rule before the repeated table header.
                y -= 12;
                DrawPdfTableHeader(current, showTax, primary, ref y);
            }
        }

        // Starts a new page when the next block would reach below y 94. Example: with y at 120, a
        // 26-unit row gives 94, which is not below 94, so it still fits; a 27-unit block would
        // break the page.
        void EnsureSpace(int required)
        {
            if (y - required < 94)
            {
                NewPage(repeatTable: true);
            }
        }

        // Only compact density, compared ignoring case, uses 20-unit minimum rows; every other
        // value uses 26.
        var rowMinHeight = string.Equals(settings.LayoutDensity, "compact", StringComparison.OrdinalIgnoreCase) ? 20 : 26;
        // Clamping the scale to 0.86–1.15 puts the body size between round(7.05)=7 and
        // round(9.43)=9; a scale of 1 gives 8.
        var fontScale = Math.Clamp((double)settings.FontScale, 0.86, 1.15);
        var bodySize = Math.Max(7, (int)Math.Round(8.2 * fontScale));

        // The first page does not repeat the table header because the intro block goes between the
        // header and the table.
        NewPage(repeatTable: false);
        DrawPdfIntro(current!, model, settings, primary, ref y);
        // 22-unit gap between the intro, which leaves y at most 510, and the table header.
        y -= 22;
        DrawPdfTableHeader(current!, showTax, primary, ref y);

        foreach (var line in model.Lines)
        {
            // Descriptions wrap at 66 characters and each wrapped line takes 10 units. Example: 3
            // lines give 14+30=44, above both minimums, so the row is 44 high.
            var descriptionLines = Wrap(line.Description, 66);
            var rowHeight = Math.Max(rowMinHeight, 14 + (descriptionLines.Count * 10));
            // The check uses the whole row height, so a row is never split across pages.
            EnsureSpace(rowHeight);

            // The first description line is at full body size. Continuation lines are one size
            // smaller, never under 6, and 10 units lower each.
            current!.DrawText(46, y, bodySize, descriptionLines[0], "#000000");
            for (var index = 1; index < descriptionLines.Count; index++)
            {
                current.DrawText(46, y - (index * 10), Math.Max(6, bodySize - 1), descriptionLines[index], "#000000");
            }

            // Numeric columns are right-aligned at fixed x positions that must match the labels
            // DrawPdfTableHeader draws.
            current.DrawTextRight(375, y, bodySize, line.Quantity.ToString("0.##", CultureInfo.InvariantCulture), "#000000");
            current.DrawTextRight(445, y, bodySize, Money(line.UnitPrice, model.CurrencyCode), "#000000");
            if (showTax)
            {
                current.DrawTextRight(486, y, bodySize, TaxLabel(line), "#000000");
            }
            current.DrawTextRight(548, y, bodySize, Money(line.LineAmountExTax, model.CurrencyCode), "#000000");
            // The separator sits 10 units under the last description line; for 3 lines at y 500 it
            // is at 500-10-20=470.
            current.DrawLine(40, y - 10 - ((descriptionLines.Count - 1) * 10), 555, y - 10 - ((descriptionLines.Count - 1) * 10), "#9AA8BA", 0.45m);

            // y drops by the full row height, at least 26 (20 when compact), so the next row
            // starts below this row's separator.
            y -= rowHeight;
        }

        // Reserves 210 units for totals and bottom sections together; if they do not fit, both
        // move to a new page with a repeated table header rather than splitting.
        EnsureSpace(210);
        y -= 12;
        DrawPdfTotals(current!, model, primary, ref y);
        y -= 32;
        // Bottom sections go on the last page only and start no higher than y 190, however much
        // room the totals left.
        DrawPdfBottomSections(current!, model, template, settings, primary, ref y);

        return pages;
    }

    /// <summary>
    /// Draws the logo or initials box, display name and QUOTE title, optional company details, the
    /// six meta rows and the template stamp. It then draws a rule at y no higher than 650 and
    /// leaves y 24 below it.
    /// </summary>
    private static void DrawPdfHeader(
        PdfPageContent page,
        QuoteRenderModel model,
        QuoteLayoutTemplate template,
        InvoiceTemplateSettings settings,
        string primary,
        ref int y)
    {
        // Only hidden, compared ignoring case, removes the logo; size and placement below are
        // matched case-sensitively.
        var logoPresent = !string.Equals(settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase);
        if (logoPresent)
        {
            // Any size other than small or large uses 48 units.
            var logoSize = settings.LogoSize switch
            {
                "small" => 34,
                "large" => 58,
                _ => 48
            };
            // Centre placement centres the logo on x 260, so a 48-unit logo starts at 236; unknown
            // placements sit at the left margin, 40.
            var logoX = settings.LogoPlacement switch
            {
                "top-centre" or "top-center" => 260 - (logoSize / 2),
                "top-right" => 330,
                _ => 40
            };
            // The logo hangs down from the current y, so its bottom edge is y minus its size.
            var logoY = y - logoSize;

            // Without a usable image, a stroked box with the company initials is drawn in its
            // place.
            if (TryCreatePdfImage(model.Company.LogoDataUri, out var image))
            {
                page.DrawImage(image!, logoX, logoY, logoSize, logoSize);
            }
            else
            {
                page.StrokeRect(logoX, logoY, logoSize, logoSize, primary, 0.8m);
                // Initials go at the box centre, lowered 5 units to sit the 13-size text in the
                // middle.
                page.DrawTextCentered(logoX + (logoSize / 2), logoY + (logoSize / 2) - 5, 13, CompanyInitials(model.Company.Name), primary);
            }

            // The company name follows the logo when it can start at x=360 or less; otherwise it
            // starts at the left edge.
            page.DrawText(logoX + logoSize + 12 <= 360 ? logoX + logoSize + 12 : 40, y - 15, 16, CompanyDisplayName(model.Company.Name), primary);
        }
        else
        {
            page.DrawText(40, y - 15, 16, CompanyDisplayName(model.Company.Name), primary);
        }

        // The title is right-aligned to x 555, the table's right edge.
        page.DrawTextRight(555, y - 10, 26, "QUOTE", primary);
        // A fixed 58-unit drop for the logo row whatever logo size was chosen; a large 58-unit
        // logo fills it exactly.
        y -= 58;

        if (settings.ShowCompanyDetails)
        {
            page.DrawText(40, y, 8, model.Company.Name, "#000000");
            y -= 12;
            foreach (var line in model.Company.AddressLines.Take(3))
            {
                page.DrawText(40, y, 8, line, "#000000");
                y -= 11;
            }

            if (!string.IsNullOrWhiteSpace(model.Company.TaxNumber))
            {
                page.DrawText(40, y, 8, model.Company.TaxNumber!, "#000000");
                y -= 11;
            }

            if (!string.IsNullOrWhiteSpace(model.Company.Email))
            {
                page.DrawText(40, y, 8, model.Company.Email!, "#000000");
            }
        }

        // When company details are shown, the meta column starts 45 units above where they ended;
        // otherwise it starts at the top of the details area. It has six rows 15 apart, so it
        // spans 75 units downward from there.
        var meta = settings.ShowCompanyDetails ? y + 45 : y;
        page.DrawText(390, meta, 8, "Quote No:", "#000000");
        page.DrawTextRight(555, meta, 8, model.QuoteNumber, "#000000");
        meta -= 15;
        page.DrawText(390, meta, 8, "Quote Date:", "#000000");
        page.DrawTextRight(555, meta, 8, model.QuoteDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture), "#000000");
        meta -= 15;
        page.DrawText(390, meta, 8, "Valid Until:", "#000000");
        page.DrawTextRight(555, meta, 8, model.ValidUntil.ToString("dd MMM yyyy", CultureInfo.InvariantCulture), "#000000");
        meta -= 15;
        page.DrawText(390, meta, 8, "Reference:", "#000000");
        page.DrawTextRight(555, meta, 8, model.Reference, "#000000");
        meta -= 15;
        page.DrawText(390, meta, 8, "Terms:", "#000000");
        page.DrawTextRight(555, meta, 8, model.Terms, "#000000");
        meta -= 15;
        page.DrawText(390, meta, 8, "Prepared By:", "#000000");
        page.DrawTextRight(555, meta, 8, model.PreparedBy, "#000000");
        // The template stamp is drawn at y 24 on each page, because every page gets this header.
        page.DrawTextRight(555, 24, 6, $"Template {template.TemplateId} v{template.Version}", "#94A3B8");

        // A y above 650 is lowered to 650. Example: starting at 802, the 58-unit drop gives 744,
        // so with no details the rule lands at 650; only a header that ran below 650 keeps its
        // lower y.
        y = Math.Min(y, 650);
        page.DrawLine(40, y, 555, y, primary, 0.7m);
        y -= 24;
    }

    /// <summary>
    /// Three columns at x 40, 220 and 420 start from the same top y. Only the left Bill To column
    /// moves the shared cursor, and y ends no higher than 510.
    /// </summary>
    private static void DrawPdfIntro(PdfPageContent page, QuoteRenderModel model, InvoiceTemplateSettings settings, string primary, ref int y)
    {
        // The top is kept so the project column and totals box start there however far the Bill To
        // column went.
        var introTop = y;
        page.DrawText(40, y, 8, "BILL TO", primary);
        page.DrawText(220, y, 8, "PROJECT SUMMARY", primary);
        y -= 14;

        page.DrawText(40, y, 9, model.Customer.Name, "#000000");
        page.DrawText(220, y, 9, model.ProjectTitle, "#000000");
        y -= 12;

        if (settings.ShowCustomerAddress)
        {
            // Up to four address lines, 10 units apart; more are not drawn.
            foreach (var line in model.Customer.AddressLines.Take(4))
            {
                page.DrawText(40, y, 8, line, "#000000");
                y -= 10;
            }
        }

        if (!string.IsNullOrWhiteSpace(model.AttentionTo))
        {
            page.DrawText(40, y, 8, "Attention: " + model.AttentionTo, "#000000");
            y -= 10;
        }

        if (!string.IsNullOrWhiteSpace(model.CustomerEmail))
        {
            // The email line does not lower y.
            page.DrawText(40, y, 8, "Email: " + model.CustomerEmail, "#000000");
        }

        // The project description lines start under the project title. At most 4 lines of 42
        // characters are drawn, so a long description is cut.
        var projectY = introTop - 26;
        foreach (var line in Wrap(model.ProjectDescription ?? string.Empty, 42).Take(4))
        {
            page.DrawText(220, projectY, 8, line, "#000000");
            projectY -= 10;
        }

        const int boxX = 420;
        // The totals box hangs down from the label row, so it stays below the header rule. The box
        // is 135×92.
        var boxBottom = introTop - 92;
        page.StrokeRect(boxX, boxBottom, 135, 92, primary, 0.8m);
        // x boxX+67 is the middle of the 135-wide box.
        page.DrawTextCentered(boxX + 67, boxBottom + 72, 8, "TOTAL (EX GST)", primary);
        page.DrawTextCentered(boxX + 67, boxBottom + 53, 16, Money(model.Totals.SubtotalExTax, model.CurrencyCode), "#000000");
        page.DrawLine(boxX, boxBottom + 40, boxX + 135, boxBottom + 40, "#B8C4D2", 0.5m);
        page.DrawText(boxX + 10, boxBottom + 26, 7, "GST (10%)", "#000000");
        page.DrawTextRight(boxX + 125, boxBottom + 26, 7, Money(model.Totals.TaxTotal, model.CurrencyCode), "#000000");
        page.DrawLine(boxX, boxBottom + 18, boxX + 135, boxBottom + 18, "#B8C4D2", 0.5m);
        page.DrawText(boxX + 10, boxBottom + 6, 8, "TOTAL (INC GST)", primary);
        page.DrawTextRight(boxX + 125, boxBottom + 6, 8, Money(model.Totals.TotalIncTax, model.CurrencyCode), primary);
        // Keeps the table below the totals box, whose bottom is introTop-92; with a top of 626
        // that is 534, and y becomes 510 unless the Bill To column ran lower.
        y = Math.Min(y, 510);
    }

    /// <summary>
    /// Draws a 17-unit filled bar with white size-7 labels, then lowers y by 28, so the first row's
    /// baseline sits 11 units under the bar.
    /// </summary>
    private static void DrawPdfTableHeader(PdfPageContent page, bool showTax, string primary, ref int y)
    {
        page.FillRect(40, y - 17, 515, 17, primary);
        page.DrawText(46, y - 12, 7, "DESCRIPTION", "#FFFFFF");
        page.DrawTextRight(375, y - 12, 7, "QTY", "#FFFFFF");
        page.DrawTextRight(445, y - 12, 7, "UNIT PRICE", "#FFFFFF");
        if (showTax)
        {
            page.DrawTextRight(486, y - 12, 7, "GST", "#FFFFFF");
        }

        page.DrawTextRight(548, y - 12, 7, "AMOUNT (EX GST)", "#FFFFFF");
        y -= 28;
    }

    /// <summary>
    /// Right-hand block from x 385. The discount row appears only for a value that is neither null
    /// nor 0, and y ends on the total baseline without a further drop.
    /// </summary>
    private static void DrawPdfTotals(PdfPageContent page, QuoteRenderModel model, string primary, ref int y)
    {
        page.DrawText(385, y, 8, "Subtotal (Ex GST)", "#000000");
        page.DrawTextRight(555, y, 8, Money(model.Totals.SubtotalExTax, model.CurrencyCode), "#000000");
        y -= 15;

        if (model.Totals.DiscountTotal is not 0m and not null)
        {
            page.DrawText(385, y, 8, "Discount", "#000000");
            page.DrawTextRight(555, y, 8, Money(model.Totals.DiscountTotal.Value, model.CurrencyCode), "#000000");
            y -= 15;
        }

        page.DrawText(385, y, 8, "GST (10%)", "#000000");
        page.DrawTextRight(555, y, 8, Money(model.Totals.TaxTotal, model.CurrencyCode), "#000000");
        // A 9-unit step puts the rule just under the GST row, then 17 more reach the total
        // baseline.
        y -= 9;
        page.DrawLine(385, y, 555, y, primary, 0.8m);
        y -= 17;
        page.DrawText(385, y, 10, "TOTAL (INC GST)", primary);
        page.DrawTextRight(555, y, 10, Money(model.Totals.TotalIncTax, model.CurrencyCode), primary);
    }

    /// <summary>
    /// Three fixed columns each keep their own y; the shared cursor passed in is read but not
    /// changed.
    /// </summary>
    private static void DrawPdfBottomSections(
        PdfPageContent page,
        QuoteRenderModel model,
        QuoteLayoutTemplate template,
        InvoiceTemplateSettings settings,
        string primary,
        ref int y)
    {
        // Starting at most at 190 keeps the sections in a band above the footer rules at y 57.
        var top = Math.Min(y, 190);
        page.DrawText(40, top, 8, "NOTES", primary);
        page.DrawText(220, top, 8, "TO ACCEPT THIS QUOTE", primary);
        page.DrawText(390, top, 8, "PAYMENT TERMS", primary);
        top -= 16;

        var leftY = top;
        // Notes get up to six wrapped lines of 36 characters; text beyond that is not drawn.
        foreach (var line in Wrap(model.Notes, 36).Take(6))
        {
            page.DrawText(40, leftY, 7, line, "#000000");
            leftY -= 10;
        }

        var middleY = top;
        foreach (var line in Wrap(model.AcceptanceInstructions, 36).Take(3))
        {
            page.DrawText(220, middleY, 7, line, "#000000");
            middleY -= 10;
        }
        // Unlike the HTML, no signature name or date from the model is printed on these three
        // rules.
        middleY -= 8;
        page.DrawText(220, middleY, 7, "Signed:", "#000000");
        page.DrawLine(258, middleY - 1, 360, middleY - 1, "#7C8DA3", 0.45m);
        middleY -= 14;
        page.DrawText(220, middleY, 7, "Name:", "#000000");
        page.DrawLine(258, middleY - 1, 360, middleY - 1, "#7C8DA3", 0.45m);
        middleY -= 14;
        page.DrawText(220, middleY, 7, "Date:", "#000000");
        page.DrawLine(258, middleY - 1, 360, middleY - 1, "#7C8DA3", 0.45m);

        var rightY = top;
        foreach (var line in Wrap(model.PaymentTerms, 36).Take(4))
        {
            page.DrawText(390, rightY, 7, line, "#000000");
            rightY -= 10;
        }

        if (!string.IsNullOrWhiteSpace(model.DepositTerms))
        {
            foreach (var line in Wrap(model.DepositTerms, 36).Take(2))
            {
                page.DrawText(390, rightY, 7, line, "#000000");
                rightY -= 10;
            }
        }

        // Bank rows are drawn 10 units apart below rightY without moving rightY itself.
        if (model.BankDetails is not null)
        {
            rightY -= 2;
            page.DrawText(390, rightY, 7, "Bank: " + model.BankDetails.Bank, "#000000");
            page.DrawText(390, rightY - 10, 7, "BSB: " + model.BankDetails.Bsb, "#000000");
            page.DrawText(390, rightY - 20, 7, "Account: " + model.BankDetails.Account, "#000000");
            page.DrawText(390, rightY - 30, 7, "Account Name: " + model.BankDetails.AccountName, "#000000");
        }

        // Two rules at y 57 flank the footer text centred on x 300; the footer and template lines
        // sit at fixed heights 34 and 24.
        page.DrawLine(40, 57, 245, 57, primary, 0.45m);
        page.DrawLine(355, 57, 555, 57, primary, 0.45m);
        page.DrawTextCentered(300, 50, 16, settings.FooterText, primary);
        page.DrawText(40, 34, 6, template.Footer, "#64748B");
        page.DrawText(40, 24, 6, $"Template {template.TemplateId} v{template.Version}.", "#94A3B8");
    }

    /// <summary>
    /// Counts description lines wrapped at 58 characters, at least one per line item, and assumes
    /// 18 per page. Example: 20 one-line items and 2 three-line items give 26, and ceil(26/18)=2
    /// pages; no items still gives 1.
    /// </summary>
    private static int EstimatePageCount(QuoteRenderModel model)
    {
        var lineCapacity = (decimal)model.Lines.Sum(line => Math.Max(1, Wrap(line.Description, 58).Count));
        return Math.Max(1, (int)Math.Ceiling(lineCapacity / 18));
    }

    /// <summary>
    /// Hidden placement, ignoring case, gives no logo slot. A logo data URI becomes an escaped img
    /// source, otherwise an initials box from CompanyInitials is used.
    /// </summary>
    private static string BuildQuoteLogoHtml(
        RenderParty company,
        InvoiceTemplateSettings settings)
    {
        if (string.Equals(settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(company.LogoDataUri))
        {
            return $"<div class=\"{LogoSlotClass(settings)}\"><img class=\"logo-img\" src=\"{EscapeHtml(company.LogoDataUri)}\" alt=\"{EscapeHtml(company.Name)} logo\"></div>";
        }

        return $"<div class=\"{LogoSlotClass(settings)}\"><div class=\"logo-mark\">{EscapeHtml(CompanyInitials(company.Name))}</div></div>";
    }

    private static string IdentityClass(InvoiceTemplateSettings settings) =>
        $"brand {LogoPlacementClass(settings)}";

    private static string LogoSlotClass(InvoiceTemplateSettings settings) =>
        $"logo-slot {LogoPlacementClass(settings)}";

    /// <summary>
    /// Accepts both hyphenated and Pascal spellings, case-sensitively; anything else, including
    /// top-left, maps to logo-left, which gets the CSS default left-aligned slot.
    /// </summary>
    private static string LogoPlacementClass(InvoiceTemplateSettings settings) =>
        settings.LogoPlacement switch
        {
            "top-centre" or "top-center" or "TopCentre" or "TopCenter" => "logo-centre",
            "top-right" or "TopRight" => "logo-right",
            "hidden" or "Hidden" => "logo-hidden",
            _ => "logo-left"
        };

    private static string LogoWidth(InvoiceTemplateSettings settings) =>
        settings.LogoSize switch
        {
            "small" => "74px",
            "large" => "132px",
            _ => "96px"
        };

    /// <summary>
    /// Any value other than centre, center or left, including right and empty, gives right
    /// alignment.
    /// </summary>
    private static string TextAlign(string value) =>
        value switch
        {
            "centre" => "center",
            "center" => "center",
            "left" => "left",
            _ => "right"
        };

    /// <summary>
    /// Splits on newline only, trims each piece and drops pieces that are empty after trimming. The
    /// carriage return of CRLF text is trimmed away and blank lines vanish, so lines A, blank and B
    /// give two paragraphs.
    /// </summary>
    private static string Paragraphs(string text) =>
        string.Join(
            "",
            text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => $"<p>{EscapeHtml(line)}</p>"));

    private static string BankDetailsHtml(QuoteBankDetails? bankDetails)
    {
        if (bankDetails is null)
        {
            return string.Empty;
        }

        return $"""
<div class="bank-grid">
  <strong>Bank:</strong><span>{EscapeHtml(bankDetails.Bank)}</span>
  <strong>BSB:</strong><span>{EscapeHtml(bankDetails.Bsb)}</span>
  <strong>Account:</strong><span>{EscapeHtml(bankDetails.Account)}</span>
  <strong>Account Name:</strong><span>{EscapeHtml(bankDetails.AccountName)}</span>
</div>
""";
    }

    /// <summary>
    /// Null and zero both give an empty cell.
    /// </summary>
    private static string OptionalMoney(decimal? amount, string currencyCode) =>
        amount is null or 0m ? string.Empty : Money(amount.Value, currencyCode);

    /// <summary>
    /// A percentage takes priority over the name: 10 shows as 10% and 12.5 as 12.5%; the rate name
    /// is used only when no percentage is set.
    /// </summary>
    private static string TaxLabel(QuoteRenderLine line) =>
        line.TaxPercent is null ? line.TaxRateName : $"{line.TaxPercent:0.##}%";

    /// <summary>
    /// Greedy word wrap by character count, splitting words on spaces only. A word longer than the
    /// limit is cut to its first maxChars characters on a line of its own, and its remaining
    /// characters are not kept. Empty or all-space input returns one empty line, so callers can
    /// always read index 0.
    /// </summary>
    private static IReadOnlyList<string> Wrap(string value, int maxChars)
    {
        var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var lines = new List<string>();
        var current = new StringBuilder();

        foreach (var part in parts)
        {
            // Flushes before adding when the word plus one space would pass the limit. Example
            // with limit 10: current text of 7 characters plus a 3-character word gives 11, so the
            // line is emitted and the word starts the next one.
            if (current.Length > 0 && current.Length + part.Length + 1 > maxChars)
            {
                lines.Add(current.ToString());
                current.Clear();
            }

            // Any pending text has already been flushed here, since a word this long always fails
            // the check above.
            if (part.Length > maxChars)
            {
                lines.Add(part[..maxChars]);
                continue;
            }

            if (current.Length > 0)
            {
                current.Append(' ');
            }

            current.Append(part);
        }

        if (current.Length > 0)
        {
            lines.Add(current.ToString());
        }

        return lines.Count == 0 ? [""] : lines;
    }

    /// <summary>
    /// First character of each of the first two space-separated words, upper-cased, so "blue river
    /// co" gives BR; a name with no words falls back to the fixed A1.
    /// </summary>
    private static string CompanyInitials(string companyName)
    {
        var initials = string.Concat(companyName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(part => part[0]));
        return string.IsNullOrWhiteSpace(initials) ? "A1" : initials.ToUpperInvariant();
    }

    /// <summary>
    /// Removes " Pty Ltd" and " Limited" anywhere in the name, ignoring case, so "North Pty Ltd"
    /// shows as North; only the PDF header uses this form.
    /// </summary>
    private static string CompanyDisplayName(string companyName) =>
        companyName.Replace(" Pty Ltd", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" Limited", string.Empty, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Formats in en-AU currency style, so 1234.5 gives $1,234.50. Any other code is appended, as
    /// in $1,234.50 NZD, while the symbol stays the en-AU one.
    /// </summary>
    private static string Money(decimal amount, string currencyCode)
    {
        var formatted = amount.ToString("C", AustralianCulture);
        return string.Equals(currencyCode, "AUD", StringComparison.OrdinalIgnoreCase)
            ? formatted
            : $"{formatted} {currencyCode}";
    }

    /// <summary>
    /// Maps a family name to one of three standard PDF base fonts by substring, ignoring case. The
    /// monospace checks come first, so a name containing both Mono and Times gets Courier, and any
    /// name matching neither group gets Helvetica.
    /// </summary>
    private static string PdfBaseFontFor(string fontFamily)
    {
        if (fontFamily.Contains("Courier", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("Mono", StringComparison.OrdinalIgnoreCase))
        {
            return "Courier";
        }

        if (fontFamily.Contains("Times", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("Georgia", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("Merriweather", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("Playfair", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("Garamond", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("Palatino", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("Baskerville", StringComparison.OrdinalIgnoreCase))
        {
            return "Times-Roman";
        }

        return "Helvetica";
    }

    /// <summary>
    /// &amp; is replaced first so the entities added for &lt;, &gt; and the double quote are not
    /// escaped a second time.
    /// </summary>
    private static string EscapeHtml(string value) =>
        value
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);

    private static string CssFontStack(string fontFamily)
    {
        // Blank or whitespace-only names become Arial before escaping; other names are trimmed.
        var safeFont = string.IsNullOrWhiteSpace(fontFamily) ? "Arial" : fontFamily.Trim();
        // Backslashes are doubled before quotes are escaped. Otherwise the backslash added for a
        // quote would be doubled too. "<" is removed so the name cannot close the style element.
        // The font is then quoted with Arial and sans-serif as fallbacks.
        safeFont = safeFont.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal).Replace("<", string.Empty, StringComparison.Ordinal);
        return $"\"{safeFont}\", Arial, sans-serif";
    }
}
