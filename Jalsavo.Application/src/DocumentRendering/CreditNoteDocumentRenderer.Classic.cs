/*
 * Renders a credit note either as one standalone HTML page or as a list of PDF page drawings, and
 * wraps the resulting bytes in a RenderedDocument. That document also carries the template id and
 * version, the render time, a SHA-256 hash and a page count. RenderHtml and RenderPdf default to
 * the Classic template and pass the model to the composition resolved for that template. The HTML
 * and PDF builders lay out the same sections in the same order: header with logo and meta rows,
 * bill-to and reason block with a credit total box, line table, totals, then notes, applied-to and
 * refund or bank columns. The PDF path passes a running y position by ref through its draw helpers
 * and starts a new page with a repeated table header when content would fall below the bottom
 * margin. Shared helpers keep both outputs consistent: money in Australian currency format, tax
 * labels, word wrapping and company initials.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Jalsavo.Application.DocumentRendering;

public sealed partial class CreditNoteDocumentRenderer
{
    /// <summary>
    /// Produces the HTML channel. Nothing is paginated here, so the page count is only an estimate
    /// from wrapped description rows, not a measured layout.
    /// </summary>
    public RenderedDocument RenderHtml(
        CreditNoteRenderModel model,
        CreditNoteLayoutTemplate? template = null,
        DateTimeOffset? renderedAtUtc = null)
    {
        // A null template falls back to Classic before the composition is resolved, so the
        // composition and the template id and version recorded in the result describe the same
        // template.
        template ??= CreditNoteLayoutTemplate.Classic;
        var composition = CreditNoteDocumentCompositionRegistry.Resolve(template);
        var html = composition.RenderHtml(model, template);
        return CreateDocument("PrintHtml", "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html), template, renderedAtUtc, EstimatePageCount(model));
    }

    /// <summary>
    /// Produces the PDF channel. Unlike RenderHtml, the page count is the real number of pages the
    /// composition built, and that same page list is serialized into the bytes.
    /// </summary>
    public RenderedDocument RenderPdf(
        CreditNoteRenderModel model,
        CreditNoteLayoutTemplate? template = null,
        DateTimeOffset? renderedAtUtc = null)
    {
        template ??= CreditNoteLayoutTemplate.Classic;
        var composition = CreditNoteDocumentCompositionRegistry.Resolve(template);
        var pages = composition.RenderPdfPages(model, template);
        var bytes = InvoiceDocumentRenderer.SimplePdfWriter.Write(pages);
        return CreateDocument("Pdf", "application/pdf", bytes, template, renderedAtUtc, pages.Count);
    }

    /// <summary>
    /// Bundles the output. The hash is the lowercase hex SHA-256 of exactly the bytes passed in,
    /// and the render time is a separate field, so a null render time (replaced by the current UTC
    /// time) does not change the hash of HTML bytes.
    /// </summary>
    private static RenderedDocument CreateDocument(
        string channel,
        string contentType,
        byte[] bytes,
        CreditNoteLayoutTemplate template,
        DateTimeOffset? renderedAtUtc,
        int pageCount)
    {
        return new RenderedDocument(
            channel,
            contentType,
            bytes,
            template.DocumentTemplateId.ToString(),
            template.Version,
            renderedAtUtc ?? DateTimeOffset.UtcNow,
            Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            pageCount);
    }

    /// <summary>
    /// Builds one HTML page with inline CSS. Optional values are first turned into markup
    /// fragments, or empty strings when missing, so the page template below never prints an empty
    /// label for them. Reference and Status rows are always printed.
    /// </summary>
    internal static string BuildClassicHtml(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
    {
        var settings = template.Settings;
        var color = settings.PrimaryColor;
        // Per-line GST appears only when the setting is on and the tax display mode is not
        // "summary-only", compared case-insensitively. taxHeader uses the same flag, so header and
        // body cells stay aligned.
        var showTax = settings.ShowLineItemTax && !string.Equals(settings.TaxDisplayMode, "summary-only", StringComparison.OrdinalIgnoreCase);
        // The discount column needs the setting and at least one line with a non-null, non-zero
        // discount. Once the column is shown, lines without a discount get an empty cell through
        // OptionalMoney instead of a zero amount.
        var showDiscount = settings.ShowLineItemDiscount && model.Lines.Any(line => line.Discount is not null and not 0);
        // Each line becomes one table row. The optional GST and discount cells are inserted in the
        // same order as taxHeader and discountHeader. The quantity format "0.##" drops trailing
        // zeros, so 2.50 prints as 2.5 and 3 as 3.
        var rows = string.Join(Environment.NewLine, model.Lines.Select(line =>
        {
            var taxCell = showTax ? $"<td class=\"num\">{EscapeHtml(TaxLabel(line))}</td>" : string.Empty;
            var discountCell = showDiscount ? $"<td class=\"num\">{OptionalMoney(line.Discount, model.CurrencyCode)}</td>" : string.Empty;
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
        var taxHeader = showTax ? """<th class="num">GST</th>""" : string.Empty;
        var discountHeader = showDiscount ? """<th class="num">Discount</th>""" : string.Empty;
        var logoBlock = BuildCreditLogoHtml(model.Company, settings);
        // The company block appears only when the setting is on. Tax number and email each add a
        // line break plus value only when they are not blank, so a missing value leaves no empty
        // line.
        var companyDetails = settings.ShowCompanyDetails
            ? $"""
               <div class="company-detail">
                 <strong>{EscapeHtml(model.Company.Name)}</strong><br>
                 {string.Join("<br>", model.Company.AddressLines.Select(EscapeHtml))}
                 {(string.IsNullOrWhiteSpace(model.Company.TaxNumber) ? string.Empty : "<br>" + EscapeHtml(model.Company.TaxNumber))}
                 {(string.IsNullOrWhiteSpace(model.Company.Email) ? string.Empty : "<br>" + EscapeHtml(model.Company.Email))}
               </div>
               """
            : string.Empty;
        // Address lines are escaped one by one and joined with <br>. An empty address list yields
        // an empty string.
        var customerAddress = settings.ShowCustomerAddress
            ? string.Join("<br>", model.Customer.AddressLines.Select(EscapeHtml))
            : string.Empty;
        // Both the setting and a model watermark containing "DRAFT" in any letter case are needed;
        // for example, "Draft copy" qualifies and "Final" does not.
        var draftWatermark = settings.ShowDraftWatermark && model.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase)
            ? """<div class="draft-watermark">DRAFT</div>"""
            : string.Empty;
        var preparedBy = string.IsNullOrWhiteSpace(model.PreparedBy)
            ? string.Empty
            : """<div class="meta-row"><span>Prepared By:</span><strong>""" + EscapeHtml(model.PreparedBy) + "</strong></div>";
        var originalInvoiceNumber = string.IsNullOrWhiteSpace(model.OriginalInvoiceNumber)
            ? string.Empty
            : """<div class="meta-row"><span>Original Invoice:</span><strong>""" + EscapeHtml(model.OriginalInvoiceNumber) + "</strong></div>";
        // A null original invoice date drops the whole meta row. Otherwise the date uses the "dd
        // MMM yyyy" pattern: two-digit day, short month name, four-digit year.
        var originalInvoiceDate = model.OriginalInvoiceDate is null
            ? string.Empty
            : $"""<div class="meta-row"><span>Original Invoice Date:</span><strong>{model.OriginalInvoiceDate:dd MMM yyyy}</strong></div>""";
        // The title ends with its own <br> and the adjustment reason starts with one, so the
        // reason description sits between them with no stray breaks when either is absent.
        var reasonTitle = string.IsNullOrWhiteSpace(model.ReasonTitle)
            ? string.Empty
            : "<strong>" + EscapeHtml(model.ReasonTitle) + "</strong><br>";
        var adjustmentReason = string.IsNullOrWhiteSpace(model.AdjustmentReason)
            ? string.Empty
            : "<br>" + EscapeHtml(model.AdjustmentReason);

        // In this $$ raw string, doubled braces are interpolation holes and single braces are
        // literal CSS. The font scale is formatted with the invariant culture so calc() always
        // gets a dot decimal. The td padding picks "compact", "spacious" or the default by exact,
        // case-sensitive match.
        return $$"""
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <title>Credit Note {{EscapeHtml(model.CreditNoteNumber)}}</title>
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
    .logo-mark { display: grid; place-items: center; width: 92px; height: 92px; border: 1px solid {{color}}; color: {{color}}; font-weight: 900; }
    .company-name { color: {{color}}; font-size: 22px; font-weight: 900; margin-bottom: 10px; }
    .company-detail { line-height: 1.5; }
    .title { color: {{color}}; font-size: 34px; font-weight: 900; text-align: {{TextAlign(settings.HeaderAlignment)}}; margin: 0 0 18px; letter-spacing: 0; }
    .meta-row { display: grid; grid-template-columns: 145px 1fr; gap: 18px; margin-bottom: 10px; }
    .meta-row strong { color: #000000; }
    .rule { border-top: 1px solid {{color}}; margin: 20px 0 18px; }
    .intro { display: grid; grid-template-columns: 1.1fr .95fr 300px; gap: 32px; align-items: start; }
    .label { color: {{color}}; font-weight: 900; font-size: 12px; text-transform: uppercase; margin-bottom: 8px; }
    .block { line-height: 1.45; }
    .credit-total { border: 1px solid {{color}}; }
    .credit-total h2 { margin: 0; padding: 16px 14px 12px; text-align: center; color: {{color}}; font-size: 13px; text-transform: uppercase; }
    .credit-total h2 strong { display: block; margin-top: 8px; color: #000000; font-size: 24px; }
    .credit-total .amount-row { display: flex; justify-content: space-between; border-top: 1px solid #A7B4C5; padding: 11px 14px; }
    .credit-total .inc { color: {{color}}; font-weight: 900; text-transform: uppercase; }
    table { width: 100%; border-collapse: collapse; margin-top: 28px; }
    th { background: {{color}}; color: #FFFFFF; text-align: left; padding: 10px; font-size: 12px; text-transform: uppercase; }
    td { border-bottom: 1px solid #9AA8BA; padding: {{(settings.LayoutDensity == "compact" ? "6px 9px" : settings.LayoutDensity == "spacious" ? "12px 10px" : "9px 10px")}}; vertical-align: top; }
    .num { text-align: right; white-space: nowrap; }
    .totals { width: 360px; margin: 18px 8px 0 auto; }
    .totals div { display: flex; justify-content: space-between; padding: 7px 0; }
    .totals .total { color: {{color}}; border-top: 1px solid {{color}}; font-weight: 900; font-size: 16px; text-transform: uppercase; }
    .bottom { display: grid; grid-template-columns: 1fr 1fr 1.1fr; gap: 34px; margin-top: 54px; line-height: 1.45; }
    .bank-grid, .applied-grid { display: grid; grid-template-columns: 118px 1fr; gap: 3px 10px; margin-top: 8px; }
    .remaining { display: flex; justify-content: space-between; gap: 10px; margin-top: 10px; padding: 6px 10px; background: #E8EEF6; color: {{color}}; font-weight: 900; text-transform: uppercase; }
    .thank-you { margin: 38px 0 0; display: grid; grid-template-columns: 1fr auto 1fr; gap: 20px; align-items: center; color: {{color}}; font-family: {{CssFontStack(settings.FontFamily)}}; font-style: italic; font-size: 22px; text-align: center; }
    .thank-you::before, .thank-you::after { content: ""; border-top: 1px solid {{color}}; }
    footer { margin-top: 12px; color: #64748B; font-size: 10px; }
    .draft-watermark { position: absolute; inset: 45% auto auto 28%; transform: rotate(-22deg); font-size: 76px; color: #B45309; opacity: .08; font-weight: 900; pointer-events: none; }
  </style>
</head>
<body>
  <div class="page">
    {{draftWatermark}}
    <header class="header">
      <section class="{{IdentityClass(settings)}}">
        {{logoBlock}}
        <div>
          <div class="company-name">{{EscapeHtml(model.Company.Name)}}</div>
          {{companyDetails}}
        </div>
      </section>
      <section>
        <h1 class="title">CREDIT NOTE</h1>
        <div class="meta-row"><span>Credit Note No:</span><strong>{{EscapeHtml(model.CreditNoteNumber)}}</strong></div>
        <div class="meta-row"><span>Credit Note Date:</span><strong>{{model.CreditNoteDate:dd MMM yyyy}}</strong></div>
        {{originalInvoiceNumber}}
        {{originalInvoiceDate}}
        <div class="meta-row"><span>Reference:</span><strong>{{EscapeHtml(model.Reference)}}</strong></div>
        {{preparedBy}}
        <div class="meta-row"><span>Status:</span><strong>{{EscapeHtml(model.Status)}}</strong></div>
      </section>
    </header>
    <div class="rule"></div>
    <section class="intro">
      <div class="block">
        <div class="label">Bill To</div>
        <strong>{{EscapeHtml(model.Customer.Name)}}</strong><br>
        {{customerAddress}}
        {{(string.IsNullOrWhiteSpace(model.AttentionTo) ? string.Empty : "<br><strong>Attention:</strong> " + EscapeHtml(model.AttentionTo))}}
        {{(string.IsNullOrWhiteSpace(model.CustomerEmail) ? string.Empty : "<br>Email: " + EscapeHtml(model.CustomerEmail))}}
      </div>
      <div class="block">
        <div class="label">Reason For Credit</div>
        {{reasonTitle}}{{EscapeHtml(model.ReasonDescription)}}{{adjustmentReason}}
      </div>
      <aside class="credit-total">
        <h2>Credit Amount (ex GST)<strong>{{Money(model.Totals.SubtotalExTax, model.CurrencyCode)}}</strong></h2>
        <div class="amount-row"><span>GST (10%)</span><strong>{{Money(model.Totals.TaxTotal, model.CurrencyCode)}}</strong></div>
        <div class="amount-row inc"><span>Credit Amount (inc GST)</span><strong>{{Money(model.Totals.TotalIncTax, model.CurrencyCode)}}</strong></div>
      </aside>
    </section>
    <table>
      <thead><tr><th>Description</th><th class="num">Qty</th><th class="num">Unit Price</th>{{taxHeader}}{{discountHeader}}<th class="num">Amount (ex GST)</th></tr></thead>
      <tbody>{{rows}}</tbody>
    </table>
    <section class="totals">
      <div><span>Subtotal (Ex GST)</span><strong>{{Money(model.Totals.SubtotalExTax, model.CurrencyCode)}}</strong></div>
      {{(model.Totals.DiscountTotal is null or 0 ? string.Empty : "<div><span>Discount</span><strong>" + Money(model.Totals.DiscountTotal.Value, model.CurrencyCode) + "</strong></div>")}}
      <div><span>GST (10%)</span><strong>{{Money(model.Totals.TaxTotal, model.CurrencyCode)}}</strong></div>
      <div class="total"><span>Credit Amount (Inc GST)</span><strong>{{Money(model.Totals.TotalIncTax, model.CurrencyCode)}}</strong></div>
    </section>
    <section class="bottom">
      <div>
        <div class="label">Notes</div>
        {{Paragraphs(model.Notes)}}
      </div>
      <div>
        <div class="label">Applied To</div>
        {{AppliedToHtml(model)}}
      </div>
      <div>
        <div class="label">{{(model.BankDetails is null ? "Refund / Allocation" : "Our Bank Details")}}</div>
        {{RefundHtml(model)}}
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
    /// Lays out the credit note as PDF page drawing lists. The local y is the baseline for the next
    /// content and decreases as content moves down the page. NewPage and EnsureSpace capture page
    /// and y, and each draw helper updates y by ref. The header and intro must run before the table
    /// and totals, because each step starts from where the previous one left y.
    /// </summary>
    internal static IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> BuildClassicPdfPages(CreditNoteRenderModel model, CreditNoteLayoutTemplate template)
    {
        var settings = template.Settings;
        var primary = settings.PrimaryColor;
        var pages = new List<InvoiceDocumentRenderer.PdfPageContent>();
        InvoiceDocumentRenderer.PdfPageContent? page = null;
        // Overwritten by the first NewPage call before anything is drawn.
        var y = 0;
        var showTax = settings.ShowLineItemTax && !string.Equals(settings.TaxDisplayMode, "summary-only", StringComparison.OrdinalIgnoreCase);

        // Starts a page by resetting y to 802, drawing the border, drawing the optional watermark
        // before any text so later content paints over it, then drawing the header. Continuation
        // pages pass repeatTable so the table header appears again above the remaining rows.
        void NewPage(bool repeatTable)
        {
            page = new InvoiceDocumentRenderer.PdfPageContent(PdfBaseFontFor(settings.FontFamily));
            pages.Add(page);
            y = 802;
            page.StrokeRect(18, 24, 559, 792, "#CBD5E1", 0.6m);
            if (settings.ShowDraftWatermark && model.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase))
            {
                page.DrawTextCentered(300, 420, 52, "DRAFT", "#F7E9CF");
            }

            DrawPdfHeader(page, model, template, settings, primary, ref y);
            if (repeatTable)
            {
                y -= 12;
                DrawPdfTableHeader(page, showTax, primary, ref y);
            }
        }

        // Opens a continuation page when the next block would cross the bottom margin at 94. For
        // example, with y 150 and 60 required, 150 − 60 = 90 is below 94, so a new page starts.
        void EnsureSpace(int required)
        {
            if (y - required < 94)
            {
                NewPage(repeatTable: true);
            }
        }

        // Row height is 20 for "compact" in any letter case and 26 otherwise. A row never gets
        // less than this, even when its description is one short line.
        var lineHeight = string.Equals(settings.LayoutDensity, "compact", StringComparison.OrdinalIgnoreCase) ? 20 : 26;
        // The font scale is clamped to 0.86–1.15 before use. 8.2 × 1.0 rounds to 8, 8.2 × 1.15 =
        // 9.43 rounds to 9, and 8.2 × 0.86 = 7.05 rounds to 7, so the Max(7) floor only matters if
        // the clamp changes.
        var scale = Math.Clamp((double)settings.FontScale, 0.86, 1.15);
        var tableFont = Math.Max(7, (int)Math.Round(8.2 * scale));

        // The first page skips the repeated table header because the intro block must sit between
        // the header and the table.
        NewPage(repeatTable: false);
        DrawPdfIntro(page!, model, settings, primary, ref y);
        y -= 22;
        DrawPdfTableHeader(page!, showTax, primary, ref y);

        foreach (var line in model.Lines)
        {
            // Descriptions wrap at 66 characters. Wrap returns at least one entry, so
            // descriptionLines[0] below always exists.
            var descriptionLines = Wrap(line.Description, 66);
            // Each extra wrapped line adds 10 points. For example, 3 lines give 14 + 30 = 44,
            // which beats a compact row height of 20, while 1 line gives 24, which loses to a
            // normal row height of 26.
            var requiredHeight = Math.Max(lineHeight, 14 + descriptionLines.Count * 10);
            EnsureSpace(requiredHeight);
            // Continuation lines are drawn 10 points lower each, one size smaller with a floor of
            // 6. The numeric cells stay on the first line's baseline.
            page!.DrawText(46, y, tableFont, descriptionLines[0], "#000000");
            for (var lineIndex = 1; lineIndex < descriptionLines.Count; lineIndex++)
            {
                page.DrawText(46, y - lineIndex * 10, Math.Max(6, tableFont - 1), descriptionLines[lineIndex], "#000000");
            }

            // These right edges (375, 445, 486, 548) match DrawPdfTableHeader's column labels.
            // Moving one without the other misaligns the columns.
            page.DrawTextRight(375, y, tableFont, line.Quantity.ToString("0.##", CultureInfo.InvariantCulture), "#000000");
            page.DrawTextRight(445, y, tableFont, Money(line.UnitPrice, model.CurrencyCode), "#000000");
            if (showTax)
            {
                page.DrawTextRight(486, y, tableFont, TaxLabel(line), "#000000");
            }

            page.DrawTextRight(548, y, tableFont, Money(line.LineAmountExTax, model.CurrencyCode), "#000000");
            // The separator sits 10 points below the last description line. With 2 lines at y 400,
            // it is drawn at 400 − 10 − 10 = 380.
            page.DrawLine(40, y - 10 - (descriptionLines.Count - 1) * 10, 555, y - 10 - (descriptionLines.Count - 1) * 10, "#9AA8BA", 0.45m);
            y -= requiredHeight;
        }

        // Totals and bottom sections are drawn as one unit and need 210 points. Without that room
        // they move to a new page, which also repeats the table header.
        EnsureSpace(210);
        y -= 12;
        DrawPdfTotals(page!, model, primary, ref y);
        y -= 32;
        DrawPdfBottomSections(page!, model, template, settings, primary, ref y);
        return pages;
    }

    /// <summary>
    /// Draws the page header: logo or initials box, display name and "CREDIT NOTE" title, optional
    /// company details on the left, and the meta column at x 365 with values right-aligned to 555.
    /// It then draws the header rule and moves y below it. This runs for every page through
    /// NewPage.
    /// </summary>
    private static void DrawPdfHeader(
        InvoiceDocumentRenderer.PdfPageContent page,
        CreditNoteRenderModel model,
        CreditNoteLayoutTemplate template,
        InvoiceTemplateSettings settings,
        string primary,
        ref int y)
    {
        // Hidden placement is matched case-insensitively here. LogoSize and the placement values
        // below match only the exact spellings listed.
        if (!string.Equals(settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase))
        {
            var logoSize = settings.LogoSize switch
            {
                "small" => 34,
                "large" => 58,
                _ => 48
            };
            // For example, a medium logo of 48 placed top-centre starts at 260 − 24 = 236, and the
            // name then starts at 236 + 48 + 12 = 296. Placed top-right at 330, the name would
            // start at 390, so it falls back to x 40.
            var logoX = settings.LogoPlacement switch
            {
                "top-centre" or "top-center" or "TopCentre" or "TopCenter" => 260 - (logoSize / 2),
                "top-right" or "TopRight" => 330,
                _ => 40
            };
            var logoY = y - logoSize;
            // A logo that TryCreatePdfImage can turn into an image is drawn at logoSize square.
            // Otherwise an outlined box with the company initials stands in.
            if (InvoiceDocumentRenderer.TryCreatePdfImage(model.Company.LogoDataUri, out var logoImage))
            {
                page.DrawImage(logoImage, logoX, logoY, logoSize, logoSize);
            }
            else
            {
                page.StrokeRect(logoX, logoY, logoSize, logoSize, primary, 0.8m);
                page.DrawTextCentered(logoX + (logoSize / 2), logoY + (logoSize / 2) - 5, 13, CompanyInitials(model.Company.Name), primary);
            }

            // The name follows the logo when it can start at x 360 or less, so it stays out of the
            // meta column; otherwise it starts at the left edge.
            page.DrawText(logoX + logoSize + 12 <= 360 ? logoX + logoSize + 12 : 40, y - 15, 16, CompanyDisplayName(model.Company.Name), primary);
        }
        else
        {
            page.DrawText(40, y - 15, 16, CompanyDisplayName(model.Company.Name), primary);
        }
        page.DrawTextRight(555, y - 10, 26, "CREDIT NOTE", primary);

        // Company details, or the meta column when details are off, start 58 points below the
        // header top.
        y -= 58;
        if (settings.ShowCompanyDetails)
        {
            page.DrawText(40, y, 8, model.Company.Name, "#000000");
            y -= 12;
            // At most three address lines are drawn, 11 points apart.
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
                // The email line does not lower y, so the rule position computed below ignores it.
                page.DrawText(40, y, 8, model.Company.Email!, "#000000");
            }
        }

        // When company details are shown, the meta column starts 45 points above where they ended,
        // so it is aligned relative to that block; otherwise it starts at the top of the details area.
        var metaY = settings.ShowCompanyDetails ? y + 45 : y;
        page.DrawText(365, metaY, 8, "Credit Note No:", "#000000");
        page.DrawTextRight(555, metaY, 8, model.CreditNoteNumber, "#000000");
        metaY -= 15;
        page.DrawText(365, metaY, 8, "Credit Note Date:", "#000000");
        page.DrawTextRight(555, metaY, 8, model.CreditNoteDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture), "#000000");
        metaY -= 15;
        if (!string.IsNullOrWhiteSpace(model.OriginalInvoiceNumber))
        {
            page.DrawText(365, metaY, 8, "Original Invoice:", "#000000");
            page.DrawTextRight(555, metaY, 8, model.OriginalInvoiceNumber, "#000000");
            metaY -= 15;
        }

        if (model.OriginalInvoiceDate is not null)
        {
            page.DrawText(365, metaY, 8, "Original Invoice Date:", "#000000");
            page.DrawTextRight(555, metaY, 8, model.OriginalInvoiceDate.Value.ToString("dd MMM yyyy", CultureInfo.InvariantCulture), "#000000");
            metaY -= 15;
        }

        page.DrawText(365, metaY, 8, "Reference:", "#000000");
        page.DrawTextRight(555, metaY, 8, model.Reference, "#000000");
        metaY -= 15;
        if (!string.IsNullOrWhiteSpace(model.PreparedBy))
        {
            page.DrawText(365, metaY, 8, "Prepared By:", "#000000");
            page.DrawTextRight(555, metaY, 8, model.PreparedBy, "#000000");
            metaY -= 15;
        }

        page.DrawText(365, metaY, 8, "Status:", "#000000");
        page.DrawTextRight(555, metaY, 8, model.Status, "#000000");
        // A small template stamp is drawn at the fixed bottom position y 24 on every page, because
        // each page draws this header.
        page.DrawTextRight(555, 24, 6, $"Template {template.TemplateId} v{template.Version}", "#94A3B8");

        // The header rule is kept no higher than 650. NewPage always enters at 802, and the
        // details block lowers y by at most 12 + 33 + 11 = 56 from 744, reaching 688. So the rule
        // always lands at 650 and y leaves at 626.
        y = Math.Min(y, 650);
        page.DrawLine(40, y, 555, y, primary, 0.7m);
        y -= 24;
    }

    /// <summary>
    /// Draws three columns below the header rule: bill-to at x 40, reason at x 220 and the credit
    /// total box at x 405. The left column lowers y. The reason and box positions come from
    /// introTop, so they do not move with address length.
    /// </summary>
    private static void DrawPdfIntro(
        InvoiceDocumentRenderer.PdfPageContent page,
        CreditNoteRenderModel model,
        InvoiceTemplateSettings settings,
        string primary,
        ref int y)
    {
        var introTop = y;
        page.DrawText(40, y, 8, "BILL TO", primary);
        page.DrawText(220, y, 8, "REASON FOR CREDIT", primary);
        y -= 14;
        page.DrawText(40, y, 9, model.Customer.Name, "#000000");
        if (!string.IsNullOrWhiteSpace(model.ReasonTitle))
        {
            page.DrawText(220, y, 9, model.ReasonTitle!, "#000000");
        }

        y -= 12;
        if (settings.ShowCustomerAddress)
        {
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
            page.DrawText(40, y, 8, "Email: " + model.CustomerEmail, "#000000");
        }

        // The reason text starts 26 below the labels, on the row after the title row, whether or
        // not a title was drawn. At most three 42-character lines of description and two of
        // adjustment reason fit.
        var reasonY = introTop - 26;
        foreach (var line in Wrap(model.ReasonDescription, 42).Take(3))
        {
            page.DrawText(220, reasonY, 8, line, "#000000");
            reasonY -= 10;
        }

        if (!string.IsNullOrWhiteSpace(model.AdjustmentReason))
        {
            foreach (var line in Wrap(model.AdjustmentReason!, 42).Take(2))
            {
                page.DrawText(220, reasonY, 8, line, "#000000");
                reasonY -= 10;
            }
        }

        // The total box is placed relative to the top of the intro, so it hangs down from the
        // label row and stays below the header rule.
        var totalBoxX = 405;
        // The box is 92 tall with its top at introTop. With the intro starting at 626, it spans
        // 534 to 626, and the inner lines at +40 and +18 split it into three bands.
        var totalBoxY = introTop - 92;
        page.StrokeRect(totalBoxX, totalBoxY, 150, 92, primary, 0.8m);
        page.DrawTextCentered(totalBoxX + 75, totalBoxY + 72, 8, "CREDIT AMOUNT (EX GST)", primary);
        page.DrawTextCentered(totalBoxX + 75, totalBoxY + 53, 16, Money(model.Totals.SubtotalExTax, model.CurrencyCode), "#000000");
        page.DrawLine(totalBoxX, totalBoxY + 40, totalBoxX + 150, totalBoxY + 40, "#B8C4D2", 0.5m);
        page.DrawText(totalBoxX + 10, totalBoxY + 26, 7, "GST (10%)", "#000000");
        page.DrawTextRight(totalBoxX + 140, totalBoxY + 26, 7, Money(model.Totals.TaxTotal, model.CurrencyCode), "#000000");
        page.DrawLine(totalBoxX, totalBoxY + 18, totalBoxX + 150, totalBoxY + 18, "#B8C4D2", 0.5m);
        page.DrawText(totalBoxX + 10, totalBoxY + 6, 8, "CREDIT AMOUNT (INC GST)", primary);
        page.DrawTextRight(totalBoxX + 140, totalBoxY + 6, 8, Money(model.Totals.TotalIncTax, model.CurrencyCode), primary);
        // The table starts no higher than 510. From 626 the left column lowers y by at most 14 +
        // 12 + 40 + 10 = 76, reaching 550, so y leaves here at 510 and stays clear of the box
        // bottom at 534.
        y = Math.Min(y, 510);
    }

    /// <summary>
    /// Draws a filled 17-point bar below y with white column labels, then moves y 28 down so the
    /// first row's baseline clears the bar.
    /// </summary>
    private static void DrawPdfTableHeader(
        InvoiceDocumentRenderer.PdfPageContent page,
        bool showTax,
        string primary,
        ref int y)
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
    /// Draws the right-aligned totals block at x 385–555. The discount row appears only when the
    /// discount is non-null and non-zero. A coloured rule separates the inclusive total.
    /// </summary>
    private static void DrawPdfTotals(
        InvoiceDocumentRenderer.PdfPageContent page,
        CreditNoteRenderModel model,
        string primary,
        ref int y)
    {
        page.DrawText(385, y, 8, "Subtotal (Ex GST)", "#000000");
        page.DrawTextRight(555, y, 8, Money(model.Totals.SubtotalExTax, model.CurrencyCode), "#000000");
        y -= 15;
        if (model.Totals.DiscountTotal is not null and not 0)
        {
            page.DrawText(385, y, 8, "Discount", "#000000");
            page.DrawTextRight(555, y, 8, Money(model.Totals.DiscountTotal.Value, model.CurrencyCode), "#000000");
            y -= 15;
        }

        page.DrawText(385, y, 8, "GST (10%)", "#000000");
        page.DrawTextRight(555, y, 8, Money(model.Totals.TaxTotal, model.CurrencyCode), "#000000");
        y -= 9;
        page.DrawLine(385, y, 555, y, primary, 0.8m);
        y -= 17;
        page.DrawText(385, y, 10, "CREDIT AMOUNT (INC GST)", primary);
        page.DrawTextRight(555, y, 10, Money(model.Totals.TotalIncTax, model.CurrencyCode), primary);
    }

    /// <summary>
    /// Draws the notes, applied-to and refund or bank columns, plus the fixed footer.
    /// </summary>
    private static void DrawPdfBottomSections(
        InvoiceDocumentRenderer.PdfPageContent page,
        CreditNoteRenderModel model,
        CreditNoteLayoutTemplate template,
        InvoiceTemplateSettings settings,
        string primary,
        ref int y)
    {
        // The columns start no higher than 190, so they sit near the footer whatever height the
        // totals left. A lower y is kept so they do not overlap the totals.
        var columnTop = Math.Min(y, 190);
        page.DrawText(40, columnTop, 8, "NOTES", primary);
        page.DrawText(220, columnTop, 8, "APPLIED TO", primary);
        page.DrawText(390, columnTop, 8, model.BankDetails is null ? "REFUND / ALLOCATION" : "OUR BANK DETAILS", primary);

        var lineY = columnTop - 16;
        // Notes are split only on spaces, wrapped at 36 characters and cut to six lines, so line
        // breaks in the notes are not kept here.
        foreach (var line in Wrap(model.Notes, 36).Take(6))
        {
            page.DrawText(40, lineY, 7, line, "#000000");
            lineY -= 10;
        }

        var appliedY = columnTop - 16;
        if (!string.IsNullOrWhiteSpace(model.AppliedToInvoiceNumber))
        {
            page.DrawText(220, appliedY, 7, "Invoice Number: " + model.AppliedToInvoiceNumber, "#000000");
            appliedY -= 10;
        }

        if (model.AppliedToInvoiceDate is not null)
        {
            page.DrawText(220, appliedY, 7, $"Invoice Date: {model.AppliedToInvoiceDate:dd MMM yyyy}", "#000000");
            appliedY -= 10;
        }

        if (model.OriginalInvoiceAmount is not null)
        {
            page.DrawText(220, appliedY, 7, "Original Amount: " + Money(model.OriginalInvoiceAmount.Value, model.CurrencyCode), "#000000");
            appliedY -= 10;
        }

        // The credit amount line is always drawn; the lines above it appear only when their values
        // are present.
        page.DrawText(220, appliedY, 7, "Credit Amount (Inc GST): " + Money(model.CreditAmountIncTax, model.CurrencyCode), "#000000");
        appliedY -= 14;
        if (model.RemainingBalance is not null)
        {
            // The shaded remaining-balance band is drawn first so its label and amount paint over
            // it.
            page.FillRect(220, appliedY - 6, 145, 14, "#E8EEF6");
            page.DrawText(225, appliedY - 2, 7, "REMAINING BALANCE", primary);
            page.DrawTextRight(360, appliedY - 2, 7, Money(model.RemainingBalance.Value, model.CurrencyCode), primary);
        }

        var refundY = columnTop - 16;
        // The fallback text is used only when RefundInstructions is null. A blank but non-null
        // value produces no lines.
        foreach (var line in Wrap(model.RefundInstructions ?? "Please use the credit note number as reference.", 36).Take(3))
        {
            page.DrawText(390, refundY, 7, line, "#000000");
            refundY -= 10;
        }

        if (!string.IsNullOrWhiteSpace(model.AllocationStatus))
        {
            page.DrawText(390, refundY, 7, "Allocation: " + model.AllocationStatus, "#000000");
            refundY -= 12;
        }

        if (model.BankDetails is not null)
        {
            // Bank lines are drawn at fixed 10-point steps below refundY without changing it,
            // since nothing is drawn after them in this column.
            page.DrawText(390, refundY - 2, 7, "Bank: " + model.BankDetails.Bank, "#000000");
            page.DrawText(390, refundY - 12, 7, "BSB: " + model.BankDetails.Bsb, "#000000");
            page.DrawText(390, refundY - 22, 7, "Account: " + model.BankDetails.Account, "#000000");
            page.DrawText(390, refundY - 32, 7, "Account Name: " + model.BankDetails.AccountName, "#000000");
        }

        // The footer sits at fixed positions. The two rules leave a gap from 245 to 355 for the
        // footer text centred at 300.
        page.DrawLine(40, 57, 245, 57, primary, 0.45m);
        page.DrawLine(355, 57, 555, 57, primary, 0.45m);
        page.DrawTextCentered(300, 50, 16, settings.FooterText, primary);
        page.DrawText(40, 34, 6, template.Footer, "#64748B");
        page.DrawText(40, 24, 6, $"Template {template.TemplateId} v{template.Version}.", "#94A3B8");
    }

    /// <summary>
    /// Counts wrapped description rows at 58 characters and assumes 18 rows per page. For example,
    /// 20 single-row lines give ceil(20 / 18) = 2, and no lines still give 1.
    /// </summary>
    private static int EstimatePageCount(CreditNoteRenderModel model)
    {
        var lineRows = model.Lines.Sum(line => Math.Max(1, Wrap(line.Description, 58).Count));
        return Math.Max(1, (int)Math.Ceiling(lineRows / 18m));
    }

    /// <summary>
    /// Returns the logo markup for the brand section: nothing when hidden, an img when a logo data
    /// URI is present, otherwise a box with the company initials. Placement is carried as a CSS
    /// class.
    /// </summary>
    private static string BuildCreditLogoHtml(RenderParty company, InvoiceTemplateSettings settings)
    {
        if (string.Equals(settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase)
            || string.Equals(settings.LogoPlacement, "Hidden", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(company.LogoDataUri))
        {
            // The data URI is HTML-escaped because it is placed inside a double-quoted src
            // attribute.
            return $"<div class=\"{LogoSlotClass(settings)}\"><img class=\"logo-img\" src=\"{EscapeHtml(company.LogoDataUri)}\" alt=\"{EscapeHtml(company.Name)} logo\"></div>";
        }

        return $"<div class=\"{LogoSlotClass(settings)}\"><div class=\"logo-mark\">{EscapeHtml(CompanyInitials(company.Name))}</div></div>";
    }

    private static string IdentityClass(InvoiceTemplateSettings settings)
        => "brand " + LogoPlacementClass(settings);

    private static string LogoSlotClass(InvoiceTemplateSettings settings)
        => "logo-slot " + LogoPlacementClass(settings);

    /// <summary>
    /// Maps placement settings to the CSS classes used in the style block by exact spelling. Any
    /// unlisted value, including empty, becomes "logo-left", which that CSS does not override.
    /// </summary>
    private static string LogoPlacementClass(InvoiceTemplateSettings settings)
        => settings.LogoPlacement switch
        {
            "top-centre" or "top-center" or "TopCentre" or "TopCenter" => "logo-centre",
            "top-right" or "TopRight" => "logo-right",
            "hidden" or "Hidden" => "logo-hidden",
            _ => "logo-left"
        };

    /// <summary>
    /// Only the listed spellings change the width; anything else gives the 96px default.
    /// </summary>
    private static string LogoWidth(InvoiceTemplateSettings settings)
        => settings.LogoSize switch
        {
            "small" or "Small" => "74px",
            "large" or "Large" => "132px",
            _ => "96px"
        };

    /// <summary>
    /// Any value that is not a recognised centre or left spelling aligns right.
    /// </summary>
    private static string TextAlign(string value)
        => value switch
        {
            "centre" or "center" or "Centre" or "Center" => "center",
            "left" or "Left" => "left",
            _ => "right"
        };

    /// <summary>
    /// Splits on newlines, trims each line and drops empty ones, so "a\r\n\r\nb" becomes two
    /// paragraphs, "a" and "b". TrimEntries also removes the carriage returns.
    /// </summary>
    private static string Paragraphs(string text)
        => string.Join("", text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(line => "<p>" + EscapeHtml(line) + "</p>"));

    /// <summary>
    /// Builds the label/value pairs for the two-column applied-grid. Optional rows are skipped when
    /// missing, the credit amount row is always present, and the remaining-balance bar follows the
    /// grid only when a balance exists.
    /// </summary>
    private static string AppliedToHtml(CreditNoteRenderModel model)
    {
        var rows = new List<string>();
        if (!string.IsNullOrWhiteSpace(model.AppliedToInvoiceNumber))
        {
            rows.Add("<strong>Invoice Number:</strong><span>" + EscapeHtml(model.AppliedToInvoiceNumber) + "</span>");
        }

        if (model.AppliedToInvoiceDate is not null)
        {
            rows.Add($"<strong>Invoice Date:</strong><span>{model.AppliedToInvoiceDate:dd MMM yyyy}</span>");
        }

        if (model.OriginalInvoiceAmount is not null)
        {
            rows.Add("<strong>Original Amount:</strong><span>" + Money(model.OriginalInvoiceAmount.Value, model.CurrencyCode) + "</span>");
        }

        rows.Add("<strong>Credit Amount (Inc GST):</strong><span>" + Money(model.CreditAmountIncTax, model.CurrencyCode) + "</span>");

        var remaining = model.RemainingBalance is null
            ? string.Empty
            : "<div class=\"remaining\"><span>Remaining Balance (Inc GST)</span><span>" + Money(model.RemainingBalance.Value, model.CurrencyCode) + "</span></div>";
        return "<div class=\"applied-grid\">" + string.Join("", rows) + "</div>" + remaining;
    }

    /// <summary>
    /// Refund instructions become paragraphs and allocation status becomes a bold-labelled
    /// paragraph. The fallback sentence is used only when both are blank.
    /// </summary>
    private static string RefundHtml(CreditNoteRenderModel model)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(model.RefundInstructions))
        {
            parts.Add(Paragraphs(model.RefundInstructions!));
        }

        if (!string.IsNullOrWhiteSpace(model.AllocationStatus))
        {
            parts.Add("<p><strong>Allocation:</strong> " + EscapeHtml(model.AllocationStatus) + "</p>");
        }

        if (parts.Count == 0)
        {
            parts.Add("<p>Please use the credit note number as reference.</p>");
        }

        return string.Join("", parts);
    }

    private static string BankDetailsHtml(CreditNoteBankDetails? bankDetails)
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
    /// Null and zero both render as an empty cell.
    /// </summary>
    private static string OptionalMoney(decimal? amount, string currencyCode)
        => amount is null or 0 ? string.Empty : Money(amount.Value, currencyCode);

    /// <summary>
    /// A percentage prints with up to two decimals, so 10.00 shows "10%" and 12.5 shows "12.5%".
    /// Without a percentage, the rate name is shown.
    /// </summary>
    private static string TaxLabel(CreditNoteRenderLine line)
        => line.TaxPercent is null
            ? line.TaxRateName
            : $"{line.TaxPercent:0.##}%";

    /// <summary>
    /// Greedy word wrap on single spaces. For example, "alpha beta gamma" at 10 gives "alpha beta"
    /// (exactly 10) and then "gamma", because adding gamma would reach 16.
    /// </summary>
    private static IReadOnlyList<string> Wrap(string value, int maxChars)
    {
        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var lines = new List<string>();
        var current = new StringBuilder();
        foreach (var word in words)
        {
            // The +1 counts the space that would join the word to the current line.
            if (current.Length > 0 && current.Length + word.Length + 1 > maxChars)
            {
                lines.Add(current.ToString());
                current.Clear();
            }

            // A word longer than maxChars goes on its own line cut to its first maxChars
            // characters, and its remaining characters are not kept. Any pending text was already
            // flushed by the check above.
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

        // Blank input returns one empty line, so callers can index [0] and count at least one row.
        return lines.Count == 0 ? [""] : lines;
    }

    /// <summary>
    /// Takes the first character of the first two space-separated words, so "acme widgets co" gives
    /// "AW". If no initials are found, the fixed "A1" is used.
    /// </summary>
    private static string CompanyInitials(string companyName)
    {
        var initials = new string(companyName
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(part => part[0])
            .ToArray());
        return string.IsNullOrWhiteSpace(initials) ? "A1" : initials.ToUpperInvariant();
    }

    /// <summary>
    /// Strips " Pty Ltd" and " Limited" anywhere in the name, ignoring case, so "Acme Pty Ltd"
    /// displays as "Acme".
    /// </summary>
    private static string CompanyDisplayName(string companyName)
        => companyName
            .Replace(" Pty Ltd", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" Limited", string.Empty, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Formats with the en-AU currency pattern. Non-AUD amounts keep that pattern and append the
    /// code, so 12.5 in NZD prints as "$12.50 NZD".
    /// </summary>
    private static string Money(decimal amount, string currencyCode)
    {
        var formatted = amount.ToString("C", AustralianCulture);
        return string.Equals(currencyCode, "AUD", StringComparison.OrdinalIgnoreCase)
            ? formatted
            : formatted + " " + currencyCode;
    }

    /// <summary>
    /// Maps a font family to one of three standard PDF base fonts by substring. Courier and Mono
    /// are checked first, so a name containing both "Times" and "Mono" gives Courier. Unmatched
    /// names give Helvetica.
    /// </summary>
    private static string PdfBaseFontFor(string fontFamily)
    {
        if (fontFamily.Contains("Courier", StringComparison.OrdinalIgnoreCase)
            || fontFamily.Contains("Mono", StringComparison.OrdinalIgnoreCase))
        {
            return "Courier";
        }

        if (fontFamily.Contains("Times", StringComparison.OrdinalIgnoreCase)
            || fontFamily.Contains("Georgia", StringComparison.OrdinalIgnoreCase)
            || fontFamily.Contains("Merriweather", StringComparison.OrdinalIgnoreCase)
            || fontFamily.Contains("Playfair", StringComparison.OrdinalIgnoreCase)
            || fontFamily.Contains("Garamond", StringComparison.OrdinalIgnoreCase)
            || fontFamily.Contains("Palatino", StringComparison.OrdinalIgnoreCase)
            || fontFamily.Contains("Baskerville", StringComparison.OrdinalIgnoreCase))
        {
            return "Times-Roman";
        }

        return "Helvetica";
    }

    /// <summary>
    /// Ampersands are replaced first so the ampersands in the entities added afterwards are not
    /// escaped a second time.
    /// </summary>
    private static string EscapeHtml(string value)
        => value
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);

    /// <summary>
    /// Builds a CSS font-family list with the chosen family first and Arial and sans-serif as
    /// fallbacks. A blank family becomes "Arial".
    /// </summary>
    private static string CssFontStack(string fontFamily)
    {
        var trimmed = string.IsNullOrWhiteSpace(fontFamily) ? "Arial" : fontFamily.Trim();
        // Backslashes and double quotes are escaped, and "<" is removed so the name cannot close
        // the style element, before the family name is wrapped in CSS quotes.
        var escaped = trimmed.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal).Replace("<", string.Empty, StringComparison.Ordinal);
        return $"\"{escaped}\", Arial, sans-serif";
    }
}
