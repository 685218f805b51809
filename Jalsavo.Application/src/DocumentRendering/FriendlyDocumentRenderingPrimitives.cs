/*
 * Turns one compact document spec into two outputs: a self-contained A4 HTML page with inline CSS,
 * and a list of PDF pages drawn at absolute coordinates. Both outputs share the helpers for
 * titles, taglines, closing lines, hero-card detection and field filtering (fields with blank
 * values are dropped), so both show the same wording. The PDF path keeps a running y cursor that
 * starts near the top and falls as it draws the header, cards, table header and rows. When a row
 * would cross the reserved band at y 150, the footer is drawn and a new page begins with the
 * header and the table header drawn again. Totals, bottom panels and footer close the last page.
 */
namespace Jalsavo.Application.DocumentRendering;

/// <summary>
/// Holds no state: every member is static, and any text that goes into HTML passes through
/// EscapeHtml first.
/// </summary>
internal static class FriendlyDocumentRenderingPrimitives
{
    /// <summary>
    /// Builds the whole document as one string: scalar settings become CSS custom properties, and
    /// the number of cards and panels sets the grid column counts in the stylesheet.
    /// </summary>
    public static string RenderHtml(CompactDocumentSpec spec)
    {
        var settings = spec.Settings;
        // Keeps the scale in a fixed band, so a setting of 1.5 becomes 1.18 and body text becomes
        // 11px * 1.18 = 12.98px.
        var fontScale = Math.Clamp(settings.FontScale, 0.90m, 1.18m);
        // Uses invariant culture so the decimal separator is always a dot, which CSS needs; "0.##"
        // trims trailing zeros, so 1.00 becomes "1" and 0.95 stays "0.95".
        var scale = fontScale.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture);
        // Shows at most four address lines, then email and tax number only when they are
        // non-blank; the whole block is empty when company details are switched off.
        var companyDetails = settings.ShowCompanyDetails
            ? string.Join(string.Empty, spec.Company.AddressLines.Take(4).Select(line => "<div>" + EscapeHtml(line) + "</div>"))
              + OptionalLine(spec.Company.Email)
              + OptionalLine(spec.Company.TaxNumber)
            : string.Empty;
        var cards = string.Join(Environment.NewLine, spec.ContextBlocks.Select(RenderCard));
        var bottomPanels = string.Join(Environment.NewLine, spec.BottomPanels.Select(RenderBottomPanel));
        // Header 0 belongs to the generated row-number column, header 1 to the left-aligned text
        // column, and every later header gets the right-aligned "num" class.
        var tableHead = string.Join(string.Empty, spec.Table.Headers.Select((header, index) =>
            $"<th{(index == 0 ? " class=\"row-no\"" : index == 1 ? string.Empty : " class=\"num\"")}>{EscapeHtml(header)}</th>"));
        // Each row gets a 1-based number cell before its own cells, so row cell i lines up under
        // header i+1; a row's first cell is left-aligned and the rest are right-aligned.
        var tableRows = string.Join(Environment.NewLine, spec.Table.Rows.Select((row, index) =>
            $"<tr><td class=\"row-no\"><span>{index + 1}</span></td>{string.Join(string.Empty, row.Select((cell, cellIndex) => $"<td{(cellIndex == 0 ? string.Empty : " class=\"num\"")}>{EscapeHtml(cell)}</td>"))}</tr>"));
        // Both the setting and a Watermark string containing "DRAFT" (in any case) are needed, and
        // the stamp always reads "DRAFT" whatever else the Watermark text holds.
        var watermark = settings.ShowDraftWatermark && spec.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase)
            ? "<div class=\"draft-watermark\">DRAFT</div>" : string.Empty;
        // The $$ raw string treats single braces as literal CSS braces, and only the double-brace
        // holes are interpolated.
        return $$"""
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <title>{{EscapeHtml(FriendlyTitle(spec.Title))}} {{EscapeHtml(spec.DocumentNumber)}}</title>
  <style>
    @page { size: A4; margin: 10mm; }
    :root {
      --scale: {{scale}};
      --primary: {{EscapeHtml(settings.PrimaryColor)}};
      --secondary: {{EscapeHtml(settings.SecondaryColor)}};
      --accent: {{EscapeHtml(settings.AccentColor)}};
      --ink: #17231D;
      --soft: #FBF6ED;
      --paper: #FFFDF8;
      --line: #E5D9C9;
    }
    * { box-sizing: border-box; }
    {{DocumentFontAssets.CssFontFaceFor(settings.FontFamily)}}
    body {
      margin: 0;
      font-family: {{CssFontStack(settings.FontFamily)}};
      color: var(--ink);
      background: #FFFFFF;
      font-size: calc(11px * var(--scale));
      line-height: 1.48;
    }
    .page {
      position: relative;
      min-height: 1050px;
      padding: 28px 30px 0;
      border: 1px solid #D8CDBF;
      background: linear-gradient(180deg, #FFFFFF 0%, var(--paper) 100%);
      overflow: hidden;
    }
    .draft-watermark {
      position: absolute;
      inset: 43% auto auto 24%;
      transform: rotate(-22deg);
      font-size: calc(70px * var(--scale));
      color: var(--accent);
      opacity: .08;
      font-weight: 900;
    }
    header {
      display: grid;
      grid-template-columns: minmax(0, 1fr) 290px;
      gap: 28px;
      padding: 4px 4px 22px;
      border-bottom: 1px solid var(--line);
    }
    .identity {
      display: grid;
      grid-template-columns: auto minmax(0, 1fr);
      gap: 18px;
      align-items: start;
    }
    .identity.logo-centre, .identity.logo-center, .identity.logo-right, .identity.logo-hidden { display: block; }
    .logo-slot { display: flex; justify-content: flex-start; }
    .identity.logo-centre .logo-slot, .identity.logo-center .logo-slot { justify-content: center; margin-bottom: 10px; }
    .identity.logo-right .logo-slot { justify-content: flex-end; margin-bottom: 10px; }
    .logo-img { width: {{LogoWidth(settings)}}; max-height: 96px; object-fit: contain; border-radius: 999px; }
    .logo-mark {
      width: 78px;
      height: 78px;
      display: grid;
      place-items: center;
      border-radius: 999px;
      color: var(--primary);
      background: radial-gradient(circle at 30% 26%, #FFE1B8, var(--secondary) 52%, #ECF3E6 100%);
      border: 1px solid #E6D5BD;
      font-weight: 900;
      font-size: calc(17px * var(--scale));
    }
    .company-name { margin: 6px 0 4px; color: var(--primary); font-size: calc(22px * var(--scale)); font-weight: 850; }
    .company-detail { color: #36473B; }
    .tagline { margin: 0 0 12px; color: var(--accent); font-style: italic; }
    .title-wrap { text-align: {{TextAlign(settings.HeaderAlignment)}}; }
    .doc-title {
      margin: 0 0 14px;
      color: var(--accent);
      font-family: {{TitleFontStack(settings.FontFamily)}};
      font-size: calc(36px * var(--scale));
      font-weight: 650;
      line-height: 1;
    }
    .meta-card {
      padding: 13px 14px;
      border-radius: 9px;
      border: 1px solid var(--line);
      background: rgba(251, 246, 237, .92);
      box-shadow: 0 8px 20px rgba(73, 54, 32, .06);
      text-align: left;
    }
    .doc-number { margin-bottom: 9px; color: var(--primary); font-weight: 900; font-size: calc(14px * var(--scale)); }
    .meta { display: grid; grid-template-columns: 118px 1fr; gap: 6px 10px; }
    .meta span { color: #5A675F; }
    .meta strong { color: var(--ink); font-weight: 850; }
    .pill {
      display: inline-block;
      padding: 2px 9px;
      border-radius: 999px;
      background: #E9F5E8;
      color: var(--primary);
      font-weight: 850;
    }
    .cards {
      display: grid;
      grid-template-columns: repeat({{Math.Clamp(spec.ContextBlocks.Count, 1, 4)}}, minmax(0, 1fr));
      gap: 14px;
      margin: 22px 0 18px;
    }
    .card, .bottom-panel {
      min-height: 128px;
      padding: 16px 17px;
      border-radius: 9px;
      border: 1px solid var(--line);
      background: rgba(255, 253, 248, .9);
      box-shadow: 0 7px 18px rgba(73, 54, 32, .045);
    }
    .card.hero {
      color: #FFFFFF;
      background: linear-gradient(135deg, var(--primary), #4E7358);
      border-color: rgba(23, 35, 29, .12);
    }
    .card.hero h2, .card.hero .fields span, .card.hero .fields strong, .card.hero .emphasis, .card.hero p { color: #FFFFFF; }
    h2 {
      margin: 0 0 11px;
      color: var(--primary);
      font-size: calc(10.5px * var(--scale));
      font-weight: 900;
      text-transform: uppercase;
    }
    .emphasis { margin-bottom: 7px; font-weight: 850; color: var(--ink); }
    p { margin: 0 0 8px; }
    .fields { display: grid; grid-template-columns: 118px 1fr; gap: 5px 10px; }
    .fields span { color: #607064; }
    .fields strong { font-weight: 850; }
    table {
      width: 100%;
      border-collapse: separate;
      border-spacing: 0;
      margin-top: 4px;
      overflow: hidden;
      border: 1px solid var(--line);
      border-radius: 9px;
      background: #FFFFFF;
    }
    th {
      padding: 9px 10px;
      background: var(--primary);
      color: #FFFFFF;
      text-align: left;
      text-transform: uppercase;
      font-size: calc(9.5px * var(--scale));
    }
    td {
      padding: 9px 10px;
      border-top: 1px solid #EEE4D8;
      vertical-align: top;
    }
    td:first-child + td { font-weight: 750; }
    .row-no { width: 34px; text-align: center; }
    .row-no span {
      display: inline-grid;
      place-items: center;
      width: 19px;
      height: 19px;
      border-radius: 999px;
      background: #F2EBDD;
      color: #526154;
      font-weight: 800;
    }
    .num { text-align: right; white-space: nowrap; }
    .after-table {
      display: grid;
      grid-template-columns: minmax(0, 1fr) 330px;
      gap: 22px;
      margin-top: 14px;
    }
    .totals {
      padding: 14px 16px;
      border: 1px solid var(--line);
      border-radius: 9px;
      background: #FFFDF8;
    }
    .totals .fields { grid-template-columns: 1fr auto; gap: 7px 14px; }
    .totals .fields span:nth-last-child(2), .totals .fields strong:last-child {
      border-top: 1px solid #D2C2AF;
      padding-top: 9px;
      color: var(--primary);
      font-size: calc(14px * var(--scale));
    }
    .bottom {
      display: grid;
      grid-template-columns: repeat({{Math.Clamp(spec.BottomPanels.Count, 1, 3)}}, minmax(0, 1fr));
      gap: 13px;
      margin-top: 22px;
    }
    .bottom-panel { min-height: 116px; }
    .friendly-thanks {
      margin: 24px -30px 0;
      padding: 13px 30px 15px;
      display: grid;
      grid-template-columns: minmax(0, 1fr);
      gap: 3px;
      text-align: center;
      color: #536255;
      background: rgba(241, 236, 224, .7);
      border-top: 1px solid var(--line);
    }
    .friendly-thanks strong { color: var(--accent); font-style: italic; font-weight: 750; }
    .template-note { color: #8A7867; font-size: calc(9px * var(--scale)); }
  </style>
</head>
<body>
  <div class="page friendly-document">
    {{watermark}}
    <header>
      <section class="{{IdentityClass(settings)}}">
        {{LogoHtml(spec.Company, settings)}}
        <div>
          <h1 class="company-name">{{EscapeHtml(spec.Company.Name)}}</h1>
          <p class="tagline">{{EscapeHtml(FriendlyTagline(spec))}}</p>
          <div class="company-detail">{{companyDetails}}</div>
        </div>
      </section>
      <section class="title-wrap">
        <h1 class="doc-title">{{EscapeHtml(FriendlyTitle(spec.Title))}}</h1>
        <div class="meta-card">
          <div class="doc-number">{{EscapeHtml(spec.DocumentNumber)}}</div>
          <div class="meta">
            {{RenderFieldsHtml(spec.Metadata)}}
            <span>Status:</span><strong><span class="pill">{{EscapeHtml(spec.Status)}}</span></strong>
          </div>
        </div>
      </section>
    </header>
    <section class="cards">{{cards}}</section>
    <table>
      <thead><tr>{{tableHead}}</tr></thead>
      <tbody>{{tableRows}}</tbody>
    </table>
    <section class="after-table">
      <div></div>
      <aside class="totals"><div class="fields">{{RenderFieldsHtml(spec.Totals.Fields ?? Array.Empty<ModernDocumentField>())}}</div></aside>
    </section>
    <section class="bottom">{{bottomPanels}}</section>
    <footer class="friendly-thanks">
      <span>{{EscapeHtml(spec.Disclaimer)}}</span>
      <span class="template-note">Template {{EscapeHtml(spec.TemplateId)}} v{{spec.TemplateVersion}}.</span>
      <strong>{{EscapeHtml(FriendlyClosing(spec))}}</strong>
    </footer>
  </div>
</body>
</html>
""";
    }

    /// <summary>
    /// PDF y values grow upward from the bottom of the page, so the cursor starts at 804 and falls
    /// as content is drawn, while footer and bottom panels sit at fixed low coordinates.
    /// </summary>
    public static IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(CompactDocumentSpec spec)
    {
        var settings = spec.Settings;
        var pages = new List<InvoiceDocumentRenderer.PdfPageContent>();
        // Set to null here but assigned by the first NewPage call before anything draws on it.
        InvoiceDocumentRenderer.PdfPageContent page = null!;
        // Shared by the local functions through closure; NewPage resets it, and the Draw helpers
        // move it through ref.
        var y = 0;

        // Starts a page with border, top band and header; repeatTable is true only for
        // continuation pages, where the table header must appear again above the carried-over
        // rows.
        void NewPage(bool repeatTable)
        {
            page = new InvoiceDocumentRenderer.PdfPageContent(PdfBaseFontFor(settings.FontFamily));
            pages.Add(page);
            y = 804;
            // The border spans x 18–577 and y 24–816; the light band fills its bottom 36 units
            // behind the footer text.
            page.StrokeRect(18, 24, 559, 792, "#D8CDBF", 0.55m);
            page.FillRect(18, 24, 559, 36, "#F1ECE0");
            DrawHeader(page, spec, ref y);
            if (repeatTable)
            {
                DrawTableHeader(page, spec, ref y);
            }
        }

        // Keeps y 150 and below free on every page for the bottom panels (68–150) and the footer.
        // For example, at y = 300 a request of 160 would end at 140, so the footer is drawn and a
        // fresh page is started.
        void EnsureSpace(int required)
        {
            if (y - required < 150)
            {
                DrawFooter(page, spec);
                NewPage(true);
            }
        }

        // The first page skips the repeated table header because the cards come between the page
        // header and the table.
        NewPage(false);
        DrawCards(page, spec, ref y);
        DrawTableHeader(page, spec, ref y);
        foreach (var (row, rowIndex) in spec.Table.Rows.Select((row, index) => (row, index)))
        {
            // Only the first cell wraps, at 54 characters; the other cells stay on one line. Three
            // description lines give 10 + 3*9 = 37, and one line gives 19, which the minimum
            // raises to 22.
            var descriptionLines = Wrap(row.FirstOrDefault() ?? string.Empty, 54);
            var rowHeight = Math.Max(22, 10 + descriptionLines.Count * 9);
            // Checking space before drawing keeps each row whole on one page instead of splitting
            // it.
            EnsureSpace(rowHeight);
            DrawRow(page, row, descriptionLines, y, rowHeight);
            // The row number is centred at x 50, under the "#" that DrawTableHeader puts in the
            // header band.
            page.DrawTextCentered(50, y, 7, (rowIndex + 1).ToString(global::System.Globalization.CultureInfo.InvariantCulture), "#17231D");
            y -= rowHeight;
        }

        // Makes sure y is at least 300 before the totals box is drawn, so it starts above the
        // bottom-panel band.
        EnsureSpace(150);
        y -= 8;
        DrawTotals(page, spec, ref y);
        // Bottom panels and footer go to fixed positions on whichever page is current, which is
        // the last one.
        DrawBottomPanels(page, spec);
        DrawFooter(page, spec);
        return pages;
    }

    /// <summary>
    /// Draws the logo or initials, the company block, the title and the metadata box, then moves y
    /// down by 142 in total.
    /// </summary>
    private static void DrawHeader(InvoiceDocumentRenderer.PdfPageContent page, CompactDocumentSpec spec, ref int y)
    {
        var settings = spec.Settings;
        var primary = settings.PrimaryColor;
        var accent = settings.AccentColor;
        // The PDF checks for "hidden" without regard to case; any other placement value leaves the
        // logo at x 40, so centre and right placements only change the HTML.
        if (!string.Equals(settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase))
        {
            // When no image comes back, a 58-unit square in the secondary colour with the company
            // initials takes the logo's place.
            if (InvoiceDocumentRenderer.TryCreatePdfImage(spec.Company.LogoDataUri, out var logo))
            {
                page.DrawImage(logo, 40, y - 62, 58, 58);
            }
            else
            {
                page.FillRect(40, y - 62, 58, 58, settings.SecondaryColor);
                page.StrokeRect(40, y - 62, 58, 58, "#E6D5BD", 0.45m);
                page.DrawTextCentered(69, y - 31, 14, Initials(spec.Company.Name), primary);
            }
        }

        page.DrawText(112, y - 18, 18, spec.Company.Name, primary);
        page.DrawText(112, y - 34, 8, FriendlyTagline(spec), accent);
        var detailY = y - 50;
        if (settings.ShowCompanyDetails)
        {
            // The PDF shows at most three address lines, while the HTML shows up to four.
            foreach (var line in spec.Company.AddressLines.Take(3))
            {
                page.DrawText(112, detailY, 8, line, "#36473B");
                detailY -= 10;
            }
            if (!string.IsNullOrWhiteSpace(spec.Company.Email))
            {
                page.DrawText(112, detailY, 8, spec.Company.Email, "#36473B");
                detailY -= 10;
            }
            if (!string.IsNullOrWhiteSpace(spec.Company.TaxNumber))
            {
                page.DrawText(112, detailY, 8, spec.Company.TaxNumber, "#36473B");
            }
        }

        page.DrawTextRight(555, y - 12, 26, FriendlyTitle(spec.Title), accent);
        page.FillRect(408, y - 88, 147, 68, "#FBF6ED");
        page.StrokeRect(408, y - 88, 147, 68, "#E5D9C9", 0.45m);
        page.DrawText(418, y - 34, 10, spec.DocumentNumber, primary);
        var metaY = y - 48;
        // Lists up to five metadata fields with non-blank values, labels on the left and values
        // right-aligned at 548, then the status line one step below the last field.
        foreach (var field in PresentFields(spec.Metadata).Take(5))
        {
            page.DrawText(418, metaY, 7, field.Label + ":", "#5A675F");
            page.DrawTextRight(548, metaY, 7, field.Value, "#17231D");
            metaY -= 10;
        }
        page.DrawText(418, metaY, 7, "Status:", "#5A675F");
        page.DrawTextRight(548, metaY, 7, spec.Status, primary);

        // The divider sits 122 below the page header's top, and the next block starts 20 units
        // lower.
        y -= 122;
        page.DrawLine(40, y, 555, y, "#E5D9C9", 0.45m);
        y -= 20;
    }

    /// <summary>
    /// Lays out up to four equal columns across the 515-unit content width. With three cards, 515 /
    /// 3 = 171 by integer division, so each box is 163 wide with an 8-unit gap.
    /// </summary>
    private static void DrawCards(InvoiceDocumentRenderer.PdfPageContent page, CompactDocumentSpec spec, ref int y)
    {
        // The lower clamp of 1 keeps the division from being by zero; with no cards nothing is
        // drawn, but y still moves down 124.
        var count = Math.Clamp(spec.ContextBlocks.Count, 1, 4);
        var width = 515 / count;
        var x = 40;
        foreach (var card in spec.ContextBlocks.Take(count))
        {
            var hero = IsHero(card);
            page.FillRect(x, y - 104, width - 8, 104, hero ? spec.Settings.PrimaryColor : "#FFFDF8");
            page.StrokeRect(x, y - 104, width - 8, 104, hero ? spec.Settings.PrimaryColor : "#E5D9C9", 0.45m);
            var textColor = hero ? "#FFFFFF" : "#17231D";
            page.DrawText(x + 8, y - 15, 8, card.Title.ToUpperInvariant(), hero ? "#FFFFFF" : spec.Settings.PrimaryColor);
            var lineY = y - 30;
            if (!string.IsNullOrWhiteSpace(card.Emphasis))
            {
                page.DrawText(x + 8, lineY, 9, card.Emphasis, textColor);
                lineY -= 11;
            }
            // Body text is wrapped at 28 characters and cut to five lines, and up to four fields
            // follow; anything beyond that does not appear in the 104-unit box.
            foreach (var line in Wrap(card.Body ?? string.Empty, 28).Take(5))
            {
                page.DrawText(x + 8, lineY, 7, line, textColor);
                lineY -= 9;
            }
            foreach (var field in PresentFields(card.Fields ?? Array.Empty<ModernDocumentField>()).Take(4))
            {
                page.DrawText(x + 8, lineY, 7, field.Label + ": " + field.Value, textColor);
                lineY -= 9;
            }
            x += width;
        }

        y -= 124;
    }

    /// <summary>
    /// Headers[0] is never drawn; "#" takes its place. Header i is right-aligned with ColumnRight(i
    /// - 1, Count - 1), which matches DrawRow's ColumnRight(i, row.Count) when each row has one
    /// cell fewer than the headers.
    /// </summary>
    private static void DrawTableHeader(InvoiceDocumentRenderer.PdfPageContent page, CompactDocumentSpec spec, ref int y)
    {
        page.FillRect(40, y - 18, 515, 18, spec.Settings.PrimaryColor);
        page.DrawTextCentered(50, y - 12, 7, "#", "#FFFFFF");
        for (var index = 1; index < spec.Table.Headers.Count; index++)
        {
            if (index == 1)
            {
                page.DrawText(66, y - 12, 7, spec.Table.Headers[index].ToUpperInvariant(), "#FFFFFF");
            }
            else
            {
                page.DrawTextRight(ColumnRight(index - 1, spec.Table.Headers.Count - 1), y - 12, 7, spec.Table.Headers[index].ToUpperInvariant(), "#FFFFFF");
            }
        }

        // Moves down the 18-unit band plus a gap, so the first row's baseline lands 29 below the
        // band's top.
        y -= 29;
    }

    /// <summary>
    /// Expects at least one description line, which Wrap always returns. The first line is drawn at
    /// size 8 and each further line at size 7, 9 units lower.
    /// </summary>
    private static void DrawRow(InvoiceDocumentRenderer.PdfPageContent page, IReadOnlyList<string> row, IReadOnlyList<string> descriptionLines, int y, int rowHeight)
    {
        page.DrawText(66, y, 8, descriptionLines[0], "#17231D");
        for (var i = 1; i < descriptionLines.Count; i++)
        {
            page.DrawText(66, y - i * 9, 7, descriptionLines[i], "#17231D");
        }

        // Cells after the first share the row's top baseline and are right-aligned to their column
        // edge.
        for (var index = 1; index < row.Count; index++)
        {
            page.DrawTextRight(ColumnRight(index, row.Count), y, 7, row[index], "#17231D");
        }

        // The separator sits 6 units above the row's bottom edge.
        page.DrawLine(40, y - rowHeight + 6, 555, y - rowHeight + 6, "#EEE4D8", 0.35m);
    }

    /// <summary>
    /// Sizes the box to 14 units per present field plus padding; with no fields it is a 20-unit
    /// empty box and nothing else is drawn.
    /// </summary>
    private static void DrawTotals(InvoiceDocumentRenderer.PdfPageContent page, CompactDocumentSpec spec, ref int y)
    {
        var fields = PresentFields(spec.Totals.Fields ?? Array.Empty<ModernDocumentField>()).ToArray();
        page.FillRect(378, y - fields.Length * 14 - 10, 177, fields.Length * 14 + 20, "#FFFDF8");
        page.StrokeRect(378, y - fields.Length * 14 - 10, 177, fields.Length * 14 + 20, "#E5D9C9", 0.45m);
        foreach (var field in fields)
        {
            // The last field is treated as the grand total: a rule is drawn above it, and it is
            // set larger in the primary colour.
            var emphasis = field == fields.Last();
            if (emphasis)
            {
                page.DrawLine(390, y + 7, 543, y + 7, "#D2C2AF", 0.45m);
            }
            page.DrawText(390, y, emphasis ? 9 : 8, field.Label, emphasis ? spec.Settings.PrimaryColor : "#17231D");
            page.DrawTextRight(543, y, emphasis ? 10 : 8, field.Value, emphasis ? spec.Settings.PrimaryColor : "#17231D");
            y -= 14;
        }
    }

    /// <summary>
    /// Drawn in the fixed band from y 68 to 150 that EnsureSpace keeps free. There are at most
    /// three panels, each 515 / count wide, each with up to four body lines wrapped at 32
    /// characters and four fields.
    /// </summary>
    private static void DrawBottomPanels(InvoiceDocumentRenderer.PdfPageContent page, CompactDocumentSpec spec)
    {
        var panels = spec.BottomPanels.Take(3).ToArray();
        var width = 515 / Math.Max(1, panels.Length);
        var x = 40;
        foreach (var card in panels)
        {
            page.FillRect(x, 68, width - 8, 82, "#FFFDF8");
            page.StrokeRect(x, 68, width - 8, 82, "#E5D9C9", 0.4m);
            page.DrawText(x + 8, 135, 8, card.Title.ToUpperInvariant(), spec.Settings.PrimaryColor);
            var y = 121;
            foreach (var line in Wrap(card.Body ?? string.Empty, 32).Take(4))
            {
                page.DrawText(x + 8, y, 7, line, "#17231D");
                y -= 9;
            }
            foreach (var field in PresentFields(card.Fields ?? Array.Empty<ModernDocumentField>()).Take(4))
            {
                page.DrawText(x + 8, y, 7, field.Label + ": " + field.Value, "#17231D");
                y -= 9;
            }
            x += width;
        }
    }

    /// <summary>
    /// Three lines are centred on x 300 at y 45, 33 and 20, all inside the 150-unit reserve.
    /// </summary>
    private static void DrawFooter(InvoiceDocumentRenderer.PdfPageContent page, CompactDocumentSpec spec)
    {
        page.DrawTextCentered(300, 45, 7, spec.Disclaimer, "#536255");
        page.DrawTextCentered(300, 33, 7, $"Template {spec.TemplateId} v{spec.TemplateVersion}.", "#8A7867");
        page.DrawTextCentered(300, 20, 8, FriendlyClosing(spec), spec.Settings.AccentColor);
    }

    /// <summary>
    /// Hero cards get an extra class that the stylesheet turns into a filled primary-colour
    /// gradient with white text.
    /// </summary>
    private static string RenderCard(ModernDocumentCard card)
    {
        var heroClass = IsHero(card) ? " hero" : string.Empty;
        return $"""
<article class="card{heroClass}">
  <h2>{EscapeHtml(card.Title)}</h2>
  {EmphasisHtml(card.Emphasis)}
  {Paragraphs(card.Body)}
  {FieldsHtml(card.Fields)}
</article>
""";
    }

    private static string RenderBottomPanel(ModernDocumentCard card)
        => $"""
<article class="bottom-panel">
  <h2>{EscapeHtml(card.Title)}</h2>
  {EmphasisHtml(card.Emphasis)}
  {Paragraphs(card.Body)}
  {FieldsHtml(card.Fields)}
</article>
""";

    /// <summary>
    /// Matches substrings of the lowercased title, so "Amount Due" and "Credit Note Details" are
    /// both heroes; the PDF uses the same test to fill the card.
    /// </summary>
    private static bool IsHero(ModernDocumentCard card)
    {
        var text = card.Title.ToLowerInvariant();
        return text.Contains("amount", StringComparison.Ordinal)
               || text.Contains("pricing", StringComparison.Ordinal)
               || text.Contains("credit", StringComparison.Ordinal)
               || text.Contains("estimated cost", StringComparison.Ordinal)
               || text.Contains("order total", StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches known titles in any case, so "tax invoice" becomes "Invoice"; any other title is
    /// returned with its own casing.
    /// </summary>
    private static string FriendlyTitle(string title)
        => title.ToUpperInvariant() switch
        {
            "TAX INVOICE" => "Invoice",
            "QUOTE" => "Quote",
            "CREDIT NOTE" => "Credit Note",
            "PURCHASE REQUEST" => "Purchase Request",
            "PURCHASE ORDER" => "Purchase Order",
            _ => title
        };

    /// <summary>
    /// Keyed on the raw title, so "TAX INVOICE" and unknown titles fall through to the default
    /// line.
    /// </summary>
    private static string FriendlyTagline(CompactDocumentSpec spec)
        => spec.Title.ToUpperInvariant() switch
        {
            "QUOTE" => "Thanks for considering us.",
            "CREDIT NOTE" => "Clear, simple, and transparent.",
            "PURCHASE REQUEST" => "Internal request summary.",
            "PURCHASE ORDER" => "Thank you for your assistance.",
            _ => "We appreciate your support."
        };

    /// <summary>
    /// A non-blank FooterText always wins; only when it is blank does the title pick a stock line.
    /// </summary>
    private static string FriendlyClosing(CompactDocumentSpec spec)
        => string.IsNullOrWhiteSpace(spec.FooterText)
            ? spec.Title.ToUpperInvariant() switch
            {
                "QUOTE" => "We'd love to work with you.",
                "CREDIT NOTE" => "Thank you for your understanding.",
                "PURCHASE REQUEST" => "Approval keeps purchasing clear.",
                "PURCHASE ORDER" => "Please contact us if anything is unavailable.",
                _ => "Thank you for your business."
            }
            : spec.FooterText;

    /// <summary>
    /// Adds the wrapper only when at least one field has a non-blank value, so cards without data
    /// show no empty grid; null is treated as no fields.
    /// </summary>
    private static string FieldsHtml(IReadOnlyList<ModernDocumentField> fields)
        => PresentFields(fields ?? Array.Empty<ModernDocumentField>()).Any()
            ? "<div class=\"fields\">" + RenderFieldsHtml(fields ?? Array.Empty<ModernDocumentField>()) + "</div>"
            : string.Empty;

    private static string RenderFieldsHtml(IEnumerable<ModernDocumentField> fields)
        => string.Join(string.Empty, PresentFields(fields).Select(field => $"<span>{EscapeHtml(field.Label)}:</span><strong>{EscapeHtml(field.Value)}</strong>"));

    /// <summary>
    /// Only the value is checked; a field with a blank label but a value is kept.
    /// </summary>
    private static IEnumerable<ModernDocumentField> PresentFields(IEnumerable<ModernDocumentField> fields)
        => fields.Where(field => !string.IsNullOrWhiteSpace(field.Value));

    private static string EmphasisHtml(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : "<div class=\"emphasis\">" + EscapeHtml(value) + "</div>";

    /// <summary>
    /// TrimEntries also strips the '\r' left by Windows line endings, and RemoveEmptyEntries drops
    /// blank lines, so "a\r\n\r\nb" gives two paragraphs.
    /// </summary>
    private static string Paragraphs(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : string.Join(string.Empty, value
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => "<p>" + EscapeHtml(line) + "</p>"));

    private static string OptionalLine(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : "<div>" + EscapeHtml(value) + "</div>";

    /// <summary>
    /// The logo source is escaped into a double-quoted attribute; when there is no logo, a circle
    /// with the initials is shown in its place.
    /// </summary>
    private static string LogoHtml(RenderParty company, InvoiceTemplateSettings settings)
    {
        if (string.Equals(settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return !string.IsNullOrWhiteSpace(company.LogoDataUri)
            ? $"<div class=\"{LogoSlotClass(settings)}\"><img class=\"logo-img\" src=\"{EscapeHtml(company.LogoDataUri)}\" alt=\"{EscapeHtml(company.Name)} logo\"></div>"
            : $"<div class=\"{LogoSlotClass(settings)}\"><div class=\"logo-mark\">{EscapeHtml(Initials(company.Name))}</div></div>";
    }

    private static string IdentityClass(InvoiceTemplateSettings settings)
        => "identity " + LogoPlacementClass(settings);

    private static string LogoSlotClass(InvoiceTemplateSettings settings)
        => "logo-slot " + LogoPlacementClass(settings);

    /// <summary>
    /// Matching is exact against the listed spellings, so "Top-Right" falls through to "logo-left".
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
    /// Unknown or blank sizes give the smallest width, 72px.
    /// </summary>
    private static string LogoWidth(InvoiceTemplateSettings settings)
        => settings.LogoSize switch
        {
            "large" or "Large" => "102px",
            "medium" or "Medium" => "86px",
            _ => "72px"
        };

    /// <summary>
    /// The default is right alignment, so an empty value right-aligns the title block.
    /// </summary>
    private static string TextAlign(string value)
        => value switch
        {
            "centre" or "center" or "Centre" or "Center" => "center",
            "left" or "Left" => "left",
            _ => "right"
        };

    private static string CssFontStack(string fontFamily)
    {
        // Double quotes, backslashes and angle brackets are removed so the family name cannot close
        // the quoted CSS string or the style element; blank input falls back to Trebuchet MS.
        var safe = string.IsNullOrWhiteSpace(fontFamily) ? "Trebuchet MS" : fontFamily.Replace("\"", string.Empty, StringComparison.Ordinal).Replace("\\", string.Empty, StringComparison.Ordinal).Replace("<", string.Empty, StringComparison.Ordinal).Replace(">", string.Empty, StringComparison.Ordinal);
        return "\"" + safe + "\", \"Avenir Next\", \"Segoe UI\", Arial, sans-serif";
    }

    /// <summary>
    /// Applies the same removals and fallback as CssFontStack and returns the same stack, which is
    /// used for the document title.
    /// </summary>
    private static string TitleFontStack(string fontFamily)
    {
        var safe = string.IsNullOrWhiteSpace(fontFamily) ? "Trebuchet MS" : fontFamily.Replace("\"", string.Empty, StringComparison.Ordinal).Replace("\\", string.Empty, StringComparison.Ordinal).Replace("<", string.Empty, StringComparison.Ordinal).Replace(">", string.Empty, StringComparison.Ordinal);
        return "\"" + safe + "\", \"Avenir Next\", \"Segoe UI\", Arial, sans-serif";
    }

    /// <summary>
    /// Maps the family to a standard PDF base font name; Courier is checked first, so "Mono" gives
    /// Courier, "Times New Roman" gives Times-Roman, and anything else gives Helvetica.
    /// </summary>
    private static string PdfBaseFontFor(string fontFamily)
        => fontFamily.Contains("Courier", StringComparison.OrdinalIgnoreCase) || fontFamily.Contains("Mono", StringComparison.OrdinalIgnoreCase)
            ? "Courier"
            : fontFamily.Contains("Times", StringComparison.OrdinalIgnoreCase) || fontFamily.Contains("Georgia", StringComparison.OrdinalIgnoreCase)
                ? "Times-Roman"
                : "Helvetica";

    /// <summary>
    /// Gives the right edge for a numeric column. A row with four cells uses 352, 448 and 548 for
    /// cells 1–3; wider tables use the five-edge set, and every index from 5 up maps to 548.
    /// </summary>
    private static int ColumnRight(int index, int columnCount)
    {
        if (columnCount <= 4)
        {
            return index switch { 1 => 352, 2 => 448, _ => 548 };
        }
        return index switch { 1 => 332, 2 => 386, 3 => 444, 4 => 496, _ => 548 };
    }

    /// <summary>
    /// Greedy word wrap on spaces; each newline starts a new line. A single word longer than
    /// maxChars stays on one line and is never split. Blank input gives one empty line, so callers
    /// can always index line 0.
    /// </summary>
    private static IReadOnlyList<string> Wrap(string value, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(value)) return [string.Empty];
        // Each newline-separated part is wrapped on its own, and the results are joined in order.
        if (value.Contains('\n')) return value.Split('\n').SelectMany(part => Wrap(part, maxChars)).ToArray();
        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var lines = new List<string>();
        var current = new System.Text.StringBuilder();
        foreach (var word in words)
        {
            // With maxChars 10, "alpha beta gamma" gives "alpha beta" (5 + 4 + 1 = 10, not over
            // the limit), then "gamma" starts a new line because 10 + 5 + 1 > 10.
            if (current.Length > 0 && current.Length + word.Length + 1 > maxChars)
            {
                lines.Add(current.ToString());
                current.Clear();
            }
            if (current.Length > 0) current.Append(' ');
            current.Append(word);
        }
        if (current.Length > 0) lines.Add(current.ToString());
        return lines.Count > 0 ? lines : [value];
    }

    /// <summary>
    /// Takes the first letter of at most two words, so "acme widgets ltd" gives "AW"; a blank name
    /// gives an empty string.
    /// </summary>
    private static string Initials(string value)
        => string.Concat(value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(part => char.ToUpperInvariant(part[0])));

    /// <summary>
    /// The ampersand is replaced first so the entities produced by the later replacements are not
    /// escaped again; double quotes become &amp;quot; because the attributes built here use double
    /// quotes.
    /// </summary>
    private static string EscapeHtml(string value)
        => value
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
}
