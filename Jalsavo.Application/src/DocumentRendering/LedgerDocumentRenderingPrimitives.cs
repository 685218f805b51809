/*
 * Turns one LedgerDocumentSpec into two outputs: a complete A4 HTML page with its own inline
 * stylesheet, and a list of PDF page contents drawn at fixed coordinates. The HTML path builds one
 * raw string and fills it from small helpers that escape text, choose CSS classes and render
 * tables, cards and field lists. The PDF path walks the spec top to bottom while a shared vertical
 * cursor falls down the page, and it opens a new page with a repeated table header when line rows
 * run low on room. Both paths hide fields whose value is blank and share the word wrap and
 * initials helpers, and the public formatting helpers turn amounts, dates and line lists into
 * display strings.
 */
using System.Globalization;
using System.Text;
using Jalsavo.Contracts;

namespace Jalsavo.Application.DocumentRendering;

/// <summary>
/// Every member is static and keeps no state between calls, so the HTML and PDF renderers can be
/// called in any order for the same spec.
/// </summary>
internal static class LedgerDocumentRenderingPrimitives
{
    /// <summary>
    /// Fixed Australian culture, so Money always uses the same currency symbol and grouping
    /// whatever the thread culture is.
    /// </summary>
    private static readonly CultureInfo AustralianCulture = CultureInfo.GetCultureInfo("en-AU");

    public static string RenderHtml(LedgerDocumentSpec spec)
    {
        var settings = spec.Settings;
        // Font scale is clamped to 0.82–1.06 and printed with the invariant culture, so the CSS
        // variable always has a dot decimal separator; for example, 1.2 becomes "1.06" and 0.5
        // becomes "0.82".
        var scale = Math.Clamp(settings.FontScale, 0.82m, 1.06m)
            .ToString("0.##", CultureInfo.InvariantCulture);
        // Only the first four address lines are used, then email and tax number, each in its own
        // div and only when it is not blank.
        var companyDetails = settings.ShowCompanyDetails
            ? string.Join("", spec.Company.AddressLines.Take(4)
                .Select(line => "<div>" + EscapeHtml(line) + "</div>"))
              + OptionalLine(spec.Company.Email)
              + OptionalLine(spec.Company.TaxNumber)
            : string.Empty;
        var blocks = string.Join(Environment.NewLine, spec.Parties.Select(RenderBlock));
        var audit = string.Join(Environment.NewLine, spec.AuditPanels.Select(RenderBlock));
        // The watermark needs both the setting and a Watermark text that contains "DRAFT" in any
        // case; the page then shows the fixed word DRAFT, not the Watermark text.
        var watermark = settings.ShowDraftWatermark
            && spec.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase)
                ? "<div class=\"draft-watermark\">DRAFT</div>" : string.Empty;
        // With $$ before the raw string, single braces stay literal CSS and only double braces
        // interpolate. Column counts are clamped: party cards fill 1 to 4 grid columns and audit
        // panels 1 to 3, even when there are zero cards.
        return $$"""
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <title>{{EscapeHtml(spec.Title)}} {{EscapeHtml(spec.DocumentNumber)}}</title>
  <style>
    @page { size: A4; margin: 7mm; }
    :root {
      --scale: {{scale}};
      --primary: {{EscapeHtml(settings.PrimaryColor)}};
      --secondary: {{EscapeHtml(settings.SecondaryColor)}};
      --accent: {{EscapeHtml(settings.AccentColor)}};
      --ink: #06132B;
      --rule: #9AA6B2;
    }
    * { box-sizing: border-box; }
    {{DocumentFontAssets.CssFontFaceFor(settings.FontFamily)}}
    body {
      margin: 0;
      font-family: {{CssFontStack(settings.FontFamily)}};
      color: var(--ink);
      background: #FFFFFF;
      font-size: calc(9.4px * var(--scale));
      line-height: 1.28;
    }
    .page {
      position: relative;
      min-height: 1090px;
      padding: 18px 20px 14px;
      border: 1px solid var(--rule);
      overflow: hidden;
    }
    .draft-watermark {
      position: absolute;
      inset: 43% auto auto 24%;
      transform: rotate(-22deg);
      font-size: calc(62px * var(--scale));
      color: var(--accent);
      opacity: .07;
      font-weight: 900;
    }
    header {
      display: grid;
      grid-template-columns: minmax(0, 1fr) 285px;
      gap: 16px;
      padding-bottom: 12px;
      border-bottom: 2px solid var(--primary);
    }
    .identity {
      display: grid;
      grid-template-columns: auto minmax(0, 1fr);
      gap: 13px;
    }
    .identity.logo-centre, .identity.logo-center, .identity.logo-right, .identity.logo-hidden { display: block; }
    .logo-slot { display: flex; justify-content: flex-start; }
    .identity.logo-centre .logo-slot, .identity.logo-center .logo-slot { justify-content: center; margin-bottom: 7px; }
    .identity.logo-right .logo-slot { justify-content: flex-end; margin-bottom: 7px; }
    .logo-img { width: {{LogoWidth(settings)}}; max-height: 70px; object-fit: contain; }
    .logo-mark {
      width: 64px;
      height: 52px;
      display: grid;
      place-items: center;
      border: 1px solid var(--primary);
      color: var(--primary);
      font-weight: 900;
      font-size: calc(14px * var(--scale));
    }
    .company-name { margin: 0 0 5px; color: var(--primary); font-size: calc(17px * var(--scale)); font-weight: 900; }
    .company-detail { color: #263447; }
    .doc-title { margin: 0 0 7px; color: var(--primary); font-size: calc(21px * var(--scale)); font-weight: 950; text-align: {{TextAlign(settings.HeaderAlignment)}}; line-height: 1; }
    .doc-number { padding: 4px 8px; background: var(--primary); color: #FFFFFF; text-align: center; font-weight: 900; }
    .meta-card { border: 1px solid var(--rule); }
    .meta { display: grid; grid-template-columns: 118px 1fr; gap: 0; }
    .meta span, .meta strong { padding: 4px 7px; border-top: 1px solid #D2D8E0; }
    .meta span { color: #2F3B4D; background: var(--secondary); }
    .meta strong { font-weight: 850; }
    .meta span:first-child, .meta strong:nth-child(2) { border-top: 0; }
    .pill { color: var(--accent); font-weight: 950; }
    .section-grid {
      display: grid;
      grid-template-columns: repeat({{Math.Clamp(spec.Parties.Count, 1, 4)}}, minmax(0, 1fr));
      gap: 0;
      margin-top: 12px;
      border: 1px solid var(--rule);
      border-bottom: 0;
    }
    .block {
      min-height: 94px;
      padding: 8px 10px;
      border-right: 1px solid var(--rule);
      border-bottom: 1px solid var(--rule);
    }
    .block:last-child { border-right: 0; }
    h2 {
      margin: 0 0 5px;
      color: var(--primary);
      font-size: calc(9px * var(--scale));
      font-weight: 950;
      text-transform: uppercase;
    }
    .emphasis { margin-bottom: 4px; font-weight: 850; }
    p { margin: 0 0 3px; }
    .fields { display: grid; grid-template-columns: 118px 1fr; gap: 2px 7px; }
    .fields span { color: #3B4658; }
    .fields strong { font-weight: 850; }
    table {
      width: 100%;
      border-collapse: collapse;
      margin-top: 10px;
      table-layout: fixed;
      border: 1px solid var(--rule);
    }
    th {
      padding: 5px 6px;
      background: var(--primary);
      color: #FFFFFF;
      text-align: left;
      text-transform: uppercase;
      font-size: calc(7.7px * var(--scale));
      border-right: 1px solid rgba(255,255,255,.35);
    }
    td {
      padding: 5px 6px;
      border-top: 1px solid #CED6DF;
      border-right: 1px solid #E1E6EC;
      vertical-align: top;
      word-wrap: break-word;
    }
    tr:nth-child(even) td { background: #FAFBFC; }
    .row-no { width: 26px; text-align: center; }
    .description { width: 28%; }
    .num { text-align: right; white-space: nowrap; font-variant-numeric: tabular-nums; }
    .code { font-family: "Courier New", Courier, monospace; white-space: nowrap; }
    .split {
      display: grid;
      grid-template-columns: minmax(0, 1fr) 310px;
      gap: 16px;
      margin-top: 10px;
    }
    .ledger-summary table { margin-top: 0; }
    .totals {
      border: 1px solid var(--rule);
      background: #FFFFFF;
    }
    .totals h2 { padding: 6px 8px; margin: 0; background: var(--secondary); border-bottom: 1px solid var(--rule); }
    .totals .fields { padding: 7px 9px; grid-template-columns: 1fr auto; gap: 5px 10px; }
    .totals .fields span:nth-last-child(2), .totals .fields strong:last-child {
      border-top: 2px solid var(--accent);
      padding-top: 6px;
      color: var(--primary);
      font-size: calc(11px * var(--scale));
    }
    .audit-grid {
      display: grid;
      grid-template-columns: repeat({{Math.Clamp(spec.AuditPanels.Count, 1, 3)}}, minmax(0, 1fr));
      gap: 0;
      margin-top: 12px;
      border: 1px solid var(--rule);
      border-bottom: 0;
    }
    footer {
      margin-top: 10px;
      padding-top: 7px;
      border-top: 2px solid var(--primary);
      text-align: center;
      color: #586579;
      font-size: calc(8px * var(--scale));
    }
    footer strong { display: block; margin-top: 3px; color: var(--accent); }
  </style>
</head>
<body>
  <div class="page ledger-document">
    {{watermark}}
    <header>
      <section class="{{IdentityClass(settings)}}">
        {{LogoHtml(spec.Company, settings)}}
        <div>
          <h1 class="company-name">{{EscapeHtml(spec.Company.Name)}}</h1>
          <div class="company-detail">{{companyDetails}}</div>
        </div>
      </section>
      <section>
        <h1 class="doc-title">{{EscapeHtml(spec.Title)}}</h1>
        <div class="meta-card">
          <div class="doc-number">{{EscapeHtml(spec.DocumentNumber)}}</div>
          <div class="meta">{{RenderFieldsHtml(spec.Metadata)}}<span>Status:</span><strong><span class="pill">{{EscapeHtml(spec.Status)}}</span></strong></div>
        </div>
      </section>
    </header>
    <section class="section-grid">{{blocks}}</section>
    {{RenderTable(spec.Lines, "line-table")}}
    <section class="split">
      <div class="ledger-summary"><h2>Ledger Summary</h2>{{RenderTable(spec.LedgerSummary, "ledger-summary-table")}}</div>
      <aside class="totals"><h2>{{EscapeHtml(spec.Totals.Title)}}</h2><div class="fields">{{RenderFieldsHtml(spec.Totals.Fields ?? Array.Empty<ModernDocumentField>())}}</div></aside>
    </section>
    <section class="audit-grid">{{audit}}</section>
    <footer>{{EscapeHtml(spec.Disclaimer)}}<br>Template {{EscapeHtml(spec.TemplateId)}} v{{spec.TemplateVersion}}.<strong>{{EscapeHtml(spec.FooterText)}}</strong></footer>
  </div>
</body>
</html>
""";
    }

    /// <summary>
    /// Pages stack top-down in PDF points, with y starting at 805 and shrinking. The local
    /// functions share page and y, so each draw helper that takes ref y moves the same cursor.
    /// </summary>
    public static IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(LedgerDocumentSpec spec)
    {
        var pages = new List<InvoiceDocumentRenderer.PdfPageContent>();
        // Null only until NewPage runs just below; every later use sees a real page.
        InvoiceDocumentRenderer.PdfPageContent page = null!;
        var y = 0;
        void NewPage(bool repeatHeader)
        {
            page = new InvoiceDocumentRenderer.PdfPageContent(PdfBaseFontFor(spec.Settings.FontFamily));
            pages.Add(page);
            y = 805;
            // Grey border around the whole page, drawn before any content so it lies underneath
            // it.
            page.StrokeRect(18, 24, 559, 792, "#9AA6B2", .55m);
            DrawPdfHeader(page, spec, ref y);
            if (repeatHeader) DrawPdfTableHeader(page, spec.Lines, ref y);
        }
        void EnsureSpace(int required)
        {
            // 132 keeps rows above the fixed audit panel band (y 60–128) and the footer below it.
            // For example, at y 150 a row 24 high would end at 126, so a footer is drawn and a new
            // page begins with the header and table header again.
            if (y - required < 132)
            {
                DrawPdfFooter(page, spec);
                NewPage(repeatHeader: true);
            }
        }

        // The first page does not repeat the table header in NewPage, because the party blocks
        // must sit between the page header and the table.
        NewPage(false);
        DrawPdfBlocks(page, spec, ref y);
        DrawPdfTableHeader(page, spec.Lines, ref y);
        foreach (var (row, rowIndex) in spec.Lines.Rows.Select((row, index) => (row, index)))
        {
            // Only the first cell is wrapped, at 34 characters, and it sets the row height. One
            // line gives max(18, 16) = 18, two lines give 24 and three give 32.
            var descriptionLines = Wrap(row.FirstOrDefault() ?? string.Empty, 34);
            var rowHeight = Math.Max(18, 8 + descriptionLines.Count * 8);
            EnsureSpace(rowHeight);
            DrawPdfRow(page, row, descriptionLines, y, rowHeight);
            // The row number is drawn after the row on the same y, centred under the "#" header
            // column at x 50.
            page.DrawTextCentered(50, y, 6, (rowIndex + 1).ToString(CultureInfo.InvariantCulture), "#06132B");
            y -= rowHeight;
        }
        // Reserves 160 points for the summary and totals, so they can move to a fresh page rather
        // than run into the audit band.
        EnsureSpace(160);
        y -= 8;
        DrawPdfLedgerSummary(page, spec, ref y);
        DrawPdfTotals(page, spec, ref y);
        // Audit panels and the final footer go only on the last page; earlier pages get just their
        // footer from EnsureSpace.
        DrawPdfAuditPanels(page, spec);
        DrawPdfFooter(page, spec);
        return pages;
    }

    public static ModernDocumentField Field(string label, string value) => new(label, value);

    /// <summary>
    /// The amount is always formatted as en-AU currency. Any code other than AUD (any case) is
    /// added after it, so 1234.5 with "USD" gives "$1,234.50 USD".
    /// </summary>
    public static string Money(decimal amount, string currencyCode)
    {
        var formatted = amount.ToString("C", AustralianCulture);
        return string.Equals(currencyCode, "AUD", StringComparison.OrdinalIgnoreCase)
            ? formatted : formatted + " " + currencyCode;
    }

    public static string Number(decimal amount) => amount.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Null gives an empty string. Unlike Number, the interpolation uses the current thread
    /// culture, so the decimal separator can differ.
    /// </summary>
    public static string Percent(decimal? amount) => amount is null ? string.Empty : $"{amount.Value:0.##}%";
    public static string Date(DateOnly value) => value.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
    /// <summary>
    /// Blank lines are dropped and the rest are trimmed, then joined with '\n', which Paragraphs
    /// and Wrap later split on again.
    /// </summary>
    public static string Lines(params string[] lines) => string.Join("\n", lines.Where(line => !string.IsNullOrWhiteSpace(line)).Select(line => line.Trim()));

    private static void DrawPdfHeader(InvoiceDocumentRenderer.PdfPageContent page, LedgerDocumentSpec spec, ref int y)
    {
        // Hidden is checked without regard to case. Otherwise a logo that cannot be made into a
        // PDF image, including an empty one, falls back to an outlined box with the company
        // initials.
        if (!string.Equals(spec.Settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase))
        {
            if (InvoiceDocumentRenderer.TryCreatePdfImage(spec.Company.LogoDataUri, out var image))
            {
                page.DrawImage(image, 40, y - 52, 52, 42);
            }
            else
            {
                page.StrokeRect(40, y - 52, 52, 42, spec.Settings.PrimaryColor, .6m);
                page.DrawTextCentered(66, y - 29, 12, Initials(spec.Company.Name), spec.Settings.PrimaryColor);
            }
        }
        page.DrawText(106, y - 16, 15, spec.Company.Name, spec.Settings.PrimaryColor);
        var detailY = y - 32;
        if (spec.Settings.ShowCompanyDetails)
        {
            // The PDF header shows at most three address lines and no email, while the HTML shows
            // four and the email.
            foreach (var line in spec.Company.AddressLines.Take(3))
            {
                page.DrawText(106, detailY, 7, line, "#263447");
                detailY -= 9;
            }
            if (!string.IsNullOrWhiteSpace(spec.Company.TaxNumber)) page.DrawText(106, detailY, 7, spec.Company.TaxNumber, "#263447");
        }
        page.DrawTextRight(555, y - 13, 18, spec.Title, spec.Settings.PrimaryColor);
        page.FillRect(415, y - 34, 140, 14, spec.Settings.PrimaryColor);
        page.DrawTextCentered(485, y - 30, 8, spec.DocumentNumber, "#FFFFFF");
        var metaY = y - 48;
        // Seven fields is the most that fit: rows start 48 below y and step 9, so the seventh
        // field is at y-102, Status at y-111, and the rule at y-116.
        foreach (var field in PresentFields(spec.Metadata).Take(7))
        {
            page.DrawText(415, metaY, 7, field.Label + ":", "#2F3B4D");
            page.DrawTextRight(555, metaY, 7, field.Value, "#06132B");
            metaY -= 9;
        }
        page.DrawText(415, metaY, 7, "Status:", "#2F3B4D");
        page.DrawTextRight(555, metaY, 7, spec.Status, spec.Settings.AccentColor);
        // The header always takes 116 points plus 12 after the rule, whatever it held, so from 805
        // the next content starts at 677.
        y -= 116;
        page.DrawLine(40, y, 555, y, spec.Settings.PrimaryColor, .7m);
        y -= 12;
    }

    private static void DrawPdfBlocks(InvoiceDocumentRenderer.PdfPageContent page, LedgerDocumentSpec spec, ref int y)
    {
        // Width uses integer division, so four columns are 128 wide each (512 in all), and parties
        // past the fourth are not drawn in the PDF.
        var columns = Math.Clamp(spec.Parties.Count, 1, 4);
        var width = 515 / columns;
        var x = 40;
        foreach (var card in spec.Parties.Take(columns))
        {
            page.StrokeRect(x, y - 76, width, 76, "#9AA6B2", .4m);
            page.DrawText(x + 6, y - 12, 7, card.Title.ToUpperInvariant(), spec.Settings.PrimaryColor);
            var textY = y - 25;
            if (!string.IsNullOrWhiteSpace(card.Emphasis)) { page.DrawText(x + 6, textY, 8, card.Emphasis, "#06132B"); textY -= 9; }
            foreach (var line in Wrap(card.Body ?? string.Empty, 28).Take(4)) { page.DrawText(x + 6, textY, 6, line, "#06132B"); textY -= 8; }
            foreach (var field in PresentFields(card.Fields ?? Array.Empty<ModernDocumentField>()).Take(4))
            {
                page.DrawText(x + 6, textY, 6, field.Label + ": " + field.Value, "#06132B");
                textY -= 8;
            }
            x += width;
        }
        // A fixed 90-point step (a 76 box plus a gap), whatever the cards contain.
        y -= 90;
    }

    /// <summary>
    /// Header 0 is replaced by "#" at x 50. Header 1 is left-aligned at x 62 as the description
    /// column, and the rest are right-aligned at the edge ColumnRight gives for that header index.
    /// </summary>
    private static void DrawPdfTableHeader(InvoiceDocumentRenderer.PdfPageContent page, ModernDocumentTable table, ref int y)
    {
        page.FillRect(40, y - 15, 515, 15, "#0F172A");
        page.DrawTextCentered(50, y - 10, 6, "#", "#FFFFFF");
        for (var i = 1; i < table.Headers.Count; i++)
        {
            if (i == 1) page.DrawText(62, y - 10, 6, table.Headers[i].ToUpperInvariant(), "#FFFFFF");
            else page.DrawTextRight(ColumnRight(i, table.Headers.Count), y - 10, 6, table.Headers[i].ToUpperInvariant(), "#FFFFFF");
        }
        // 15 for the bar plus an 8-point gap before the first row's baseline.
        y -= 23;
    }

    private static void DrawPdfRow(InvoiceDocumentRenderer.PdfPageContent page, IReadOnlyList<string> row, IReadOnlyList<string> descriptionLines, int y, int rowHeight)
    {
        // Wrap always returns at least one line, so index 0 is safe even for an empty description.
        page.DrawText(62, y, 6, descriptionLines[0], "#06132B");
        for (var i = 1; i < descriptionLines.Count; i++) page.DrawText(62, y - i * 8, 6, descriptionLines[i], "#06132B");
        // Rows have no number cell, so row cell i lines up with header i+1. Passing row.Count + 1
        // gives ColumnRight the same column count as the headers when a row has one cell fewer
        // than the headers.
        for (var i = 1; i < row.Count; i++) page.DrawTextRight(ColumnRight(i + 1, row.Count + 1), y, 6, row[i], "#06132B");
        // The separator sits 5 points above the next row's baseline, under any wrapped description
        // lines.
        page.DrawLine(40, y - rowHeight + 5, 555, y - rowHeight + 5, "#CED6DF", .3m);
    }

    private static void DrawPdfLedgerSummary(InvoiceDocumentRenderer.PdfPageContent page, LedgerDocumentSpec spec, ref int y)
    {
        page.DrawText(40, y, 8, "LEDGER SUMMARY", spec.Settings.PrimaryColor);
        y -= 11;
        // At most six summary rows, each printed as one line with cells joined by " | " and with
        // no header row.
        foreach (var row in spec.LedgerSummary.Rows.Take(6))
        {
            page.DrawText(40, y, 6, string.Join(" | ", row), "#06132B");
            y -= 9;
        }
    }

    private static void DrawPdfTotals(InvoiceDocumentRenderer.PdfPageContent page, LedgerDocumentSpec spec, ref int y)
    {
        // Blank-valued fields are removed first, so the box size and the bold last row refer only
        // to fields actually drawn.
        var fields = PresentFields(spec.Totals.Fields ?? Array.Empty<ModernDocumentField>()).ToArray();
        // The box is anchored 24 above the cursor, so it sits on the right beside the ledger
        // summary just drawn. With 3 fields, the box spans from y-30 up to y+30.
        var top = y + 24;
        page.StrokeRect(380, top - fields.Length * 12 - 18, 175, fields.Length * 12 + 24, "#9AA6B2", .4m);
        page.DrawText(390, top - 8, 7, spec.Totals.Title.ToUpperInvariant(), spec.Settings.PrimaryColor);
        var rowY = top - 22;
        foreach (var field in fields)
        {
            var bold = field == fields.Last();
            // The last field is the grand total: it gets an accent rule above it and 8-point type
            // in the primary colour.
            if (bold) page.DrawLine(390, rowY + 7, 543, rowY + 7, spec.Settings.AccentColor, .55m);
            page.DrawText(390, rowY, bold ? 8 : 7, field.Label, bold ? spec.Settings.PrimaryColor : "#06132B");
            page.DrawTextRight(543, rowY, bold ? 8 : 7, field.Value, bold ? spec.Settings.PrimaryColor : "#06132B");
            rowY -= 12;
        }
    }

    private static void DrawPdfAuditPanels(InvoiceDocumentRenderer.PdfPageContent page, LedgerDocumentSpec spec)
    {
        var panels = spec.AuditPanels.Take(3).ToArray();
        // Math.Max keeps the width finite when there are no panels. With 2 panels, each is 257
        // wide.
        var width = 515 / Math.Max(1, panels.Length);
        var x = 40;
        foreach (var card in panels)
        {
            // A fixed band from y 60 to 128, which EnsureSpace's 132 limit keeps clear of table
            // rows.
            page.StrokeRect(x, 60, width, 68, "#9AA6B2", .35m);
            page.DrawText(x + 6, 116, 7, card.Title.ToUpperInvariant(), spec.Settings.PrimaryColor);
            var y = 104;
            foreach (var line in Wrap(card.Body ?? string.Empty, 30).Take(3)) { page.DrawText(x + 6, y, 6, line, "#06132B"); y -= 8; }
            foreach (var field in PresentFields(card.Fields ?? Array.Empty<ModernDocumentField>()).Take(4)) { page.DrawText(x + 6, y, 6, field.Label + ": " + field.Value, "#06132B"); y -= 8; }
            x += width;
        }
    }

    private static void DrawPdfFooter(InvoiceDocumentRenderer.PdfPageContent page, LedgerDocumentSpec spec)
    {
        // Rule at 48 and three centred lines at 36, 26 and 16, all below the audit panel band.
        page.DrawLine(40, 48, 555, 48, spec.Settings.PrimaryColor, .5m);
        page.DrawTextCentered(300, 36, 6, spec.Disclaimer, "#586579");
        page.DrawTextCentered(300, 26, 6, $"Template {spec.TemplateId} v{spec.TemplateVersion}.", "#7A8798");
        page.DrawTextCentered(300, 16, 7, spec.FooterText, spec.Settings.AccentColor);
    }

    private static string RenderTable(ModernDocumentTable table, string className)
    {
        var headers = string.Join("", table.Headers.Select((header, index) => $"<th class=\"{HeaderClass(header, index)}\">{EscapeHtml(header)}</th>"));
        // Each row starts with its own 1-based number cell. Cells look up their header at
        // cellIndex + 1 to skip that column; a row longer than the headers gets a null header and
        // no class.
        var rows = string.Join(Environment.NewLine, table.Rows.Select((row, rowIndex) =>
            $"<tr><td class=\"row-no\">{rowIndex + 1}</td>{string.Join("", row.Select((cell, cellIndex) => $"<td class=\"{CellClass(table.Headers.ElementAtOrDefault(cellIndex + 1), cellIndex)}\">{EscapeHtml(cell)}</td>"))}</tr>"));
        return $"<table class=\"{className}\"><thead><tr>{headers}</tr></thead><tbody>{rows}</tbody></table>";
    }

    /// <summary>
    /// The order of checks matters. "Tax amount" is numeric and gets "num" before the "tax" test
    /// could make it "code", and index 0 is always the number column.
    /// </summary>
    private static string HeaderClass(string header, int index) => index == 0 ? "row-no" :
        IsNumericHeader(header) ? "num" : header.Contains("account", StringComparison.OrdinalIgnoreCase) || header.Contains("tax", StringComparison.OrdinalIgnoreCase) ? "code" :
            header.Contains("description", StringComparison.OrdinalIgnoreCase) ? "description" : string.Empty;

    /// <summary>
    /// The first data cell is always the description, whatever its header says.
    /// </summary>
    private static string CellClass(string? header, int index) => index == 0 ? "description" :
        IsNumericHeader(header ?? string.Empty) ? "num" : (header ?? string.Empty).Contains("account", StringComparison.OrdinalIgnoreCase) || (header ?? string.Empty).Contains("tax", StringComparison.OrdinalIgnoreCase) ? "code" : string.Empty;

    /// <summary>
    /// Substring match on the lower-cased header, so "Unit Price" and "Line Total" both count as
    /// numeric.
    /// </summary>
    private static bool IsNumericHeader(string header)
    {
        var value = header.ToLowerInvariant();
        return value.Contains("qty") || value.Contains("price") || value.Contains("rate") || value.Contains("gst") || value.Contains("tax amount") || value.Contains("total") || value.Contains("amount") || value.Contains("discount");
    }

    private static string RenderBlock(ModernDocumentCard card) => $"""
<article class="block">
  <h2>{EscapeHtml(card.Title)}</h2>
  {EmphasisHtml(card.Emphasis)}
  {Paragraphs(card.Body)}
  {FieldsHtml(card.Fields)}
</article>
""";

    /// <summary>
    /// Returns nothing when no field has a value, so a card with only blank fields gets no empty
    /// grid.
    /// </summary>
    private static string FieldsHtml(IReadOnlyList<ModernDocumentField> fields)
        => !PresentFields(fields ?? Array.Empty<ModernDocumentField>()).Any() ? string.Empty
            : "<div class=\"fields\">" + RenderFieldsHtml(fields ?? Array.Empty<ModernDocumentField>()) + "</div>";
    private static string RenderFieldsHtml(IEnumerable<ModernDocumentField> fields)
        => string.Join("", PresentFields(fields).Select(field => $"<span>{EscapeHtml(field.Label)}:</span><strong>{EscapeHtml(field.Value)}</strong>"));
    /// <summary>
    /// Only the value decides; a field with a label and a blank value is hidden in both HTML and
    /// PDF.
    /// </summary>
    private static IEnumerable<ModernDocumentField> PresentFields(IEnumerable<ModernDocumentField> fields)
        => fields.Where(field => !string.IsNullOrWhiteSpace(field.Value));
    private static string EmphasisHtml(string? value) => string.IsNullOrWhiteSpace(value) ? string.Empty : "<div class=\"emphasis\">" + EscapeHtml(value) + "</div>";
    /// <summary>
    /// Each non-empty, trimmed line becomes its own paragraph; for example, "a\n\n b" gives two
    /// paragraphs.
    /// </summary>
    private static string Paragraphs(string? value) => string.IsNullOrWhiteSpace(value) ? string.Empty :
        string.Join("", value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => "<p>" + EscapeHtml(line) + "</p>"));
    private static string OptionalLine(string? value) => string.IsNullOrWhiteSpace(value) ? string.Empty : "<div>" + EscapeHtml(value) + "</div>";

    private static string LogoHtml(RenderParty company, InvoiceTemplateSettings settings)
    {
        // Unlike the PDF, the HTML only tests for a blank data URI; any non-blank value goes into
        // the img src as escaped text.
        if (string.Equals(settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase)) return string.Empty;
        return string.IsNullOrWhiteSpace(company.LogoDataUri)
            ? $"<div class=\"{LogoSlotClass(settings)}\"><div class=\"logo-mark\">{EscapeHtml(Initials(company.Name))}</div></div>"
            : $"<div class=\"{LogoSlotClass(settings)}\"><img class=\"logo-img\" src=\"{EscapeHtml(company.LogoDataUri)}\" alt=\"{EscapeHtml(company.Name)} logo\"></div>";
    }
    private static string IdentityClass(InvoiceTemplateSettings settings) => "identity " + LogoPlacementClass(settings);
    private static string LogoSlotClass(InvoiceTemplateSettings settings) => "logo-slot " + LogoPlacementClass(settings);
    /// <summary>
    /// Only the spellings listed here match; any other value, including other casings, gets
    /// logo-left, which keeps the default side-by-side identity grid.
    /// </summary>
    private static string LogoPlacementClass(InvoiceTemplateSettings settings) => settings.LogoPlacement switch
    {
        "top-centre" or "top-center" or "TopCentre" or "TopCenter" => "logo-centre",
        "top-right" or "TopRight" => "logo-right",
        "hidden" or "Hidden" => "logo-hidden",
        _ => "logo-left"
    };
    /// <summary>
    /// Any size other than large or medium, including null, gets the smallest width, 62px.
    /// </summary>
    private static string LogoWidth(InvoiceTemplateSettings settings) => settings.LogoSize switch { "large" or "Large" => "84px", "medium" or "Medium" => "72px", _ => "62px" };
    /// <summary>
    /// Only the listed centre and left spellings change the alignment; anything else aligns the
    /// title right.
    /// </summary>
    private static string TextAlign(string value) => value switch { "centre" or "center" or "Centre" or "Center" => "center", "left" or "Left" => "left", _ => "right" };
    private static string CssFontStack(string fontFamily)
    {
        // Double quotes, backslashes and angle brackets are removed so the name cannot break out of
        // the quoted CSS family string or the style element. An empty family falls back to Courier
        // New.
        var primary = string.IsNullOrWhiteSpace(fontFamily) ? "Courier New" : fontFamily.Replace("\"", string.Empty, StringComparison.Ordinal).Replace("\\", string.Empty, StringComparison.Ordinal).Replace("<", string.Empty, StringComparison.Ordinal).Replace(">", string.Empty, StringComparison.Ordinal);
        return $"\"{primary}\", \"IBM Plex Mono\", \"Courier New\", Courier, monospace";
    }
    /// <summary>
    /// Maps free-form family names onto the PDF base fonts; Times and Georgia are checked first,
    /// and anything unmatched uses Helvetica.
    /// </summary>
    private static string PdfBaseFontFor(string fontFamily)
    {
        if (fontFamily.Contains("Times", StringComparison.OrdinalIgnoreCase) || fontFamily.Contains("Georgia", StringComparison.OrdinalIgnoreCase)) return "Times-Roman";
        if (fontFamily.Contains("Courier", StringComparison.OrdinalIgnoreCase) || fontFamily.Contains("Mono", StringComparison.OrdinalIgnoreCase)) return "Courier";
        return "Helvetica";
    }
    /// <summary>
    /// Gives the right edge for header index i. Tables of 10 or more columns use eight narrower
    /// slots; smaller tables use four wide ones. Indices past the list end at 548, so in a 6-column
    /// table, index 2 ends at 334 and index 5 at 548.
    /// </summary>
    private static int ColumnRight(int index, int columnCount) => columnCount >= 10
        ? index switch { 1 => 258, 2 => 296, 3 => 338, 4 => 378, 5 => 421, 6 => 459, 7 => 495, _ => 548 }
        : index switch { 1 => 276, 2 => 334, 3 => 392, 4 => 450, _ => 548 };

    /// <summary>
    /// Greedy word wrap on spaces; each newline starts a new line and tabs stay inside words. A
    /// single word longer than maxChars is never split and overflows its line. Blank input returns
    /// one empty line, so callers can always index [0]. For example, "Office rent March quarter" at
    /// 10 chars gives "Office", "rent March", "quarter".
    /// </summary>
    private static IReadOnlyList<string> Wrap(string value, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(value)) return [string.Empty];
        // Each segment is wrapped on its own, so a blank segment still adds an empty line and
        // keeps the gap.
        if (value.Contains('\n')) return value.Split('\n').SelectMany(part => Wrap(part, maxChars)).ToArray();
        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var lines = new List<string>();
        var current = new StringBuilder();
        foreach (var word in words)
        {
            // The +1 counts the joining space, so a line never goes over maxChars unless a single
            // word is longer than that.
            if (current.Length > 0 && current.Length + word.Length + 1 > maxChars) { lines.Add(current.ToString()); current.Clear(); }
            if (current.Length > 0) current.Append(' ');
            current.Append(word);
        }
        if (current.Length > 0) lines.Add(current.ToString());
        return lines.Count == 0 ? [value] : lines;
    }
    /// <summary>
    /// First letters of the first two words, upper-cased; "acme ledger co" gives "AL" and an empty
    /// name gives "".
    /// </summary>
    private static string Initials(string value) => string.Concat(value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(part => char.ToUpperInvariant(part[0])));
    /// <summary>
    /// The ampersand is replaced first, so the entities added after it are not escaped twice.
    /// Single quotes are left as they are; attributes built here use double quotes.
    /// </summary>
    private static string EscapeHtml(string value) => value.Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal).Replace(">", "&gt;", StringComparison.Ordinal).Replace("\"", "&quot;", StringComparison.Ordinal);
}
