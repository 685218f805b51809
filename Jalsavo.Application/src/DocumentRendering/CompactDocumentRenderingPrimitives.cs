/*
 * Renders one compact document description in two forms: a single self-contained HTML page with
 * inline CSS, and a list of PDF page drawing commands in points, with y decreasing down the page.
 * Both paths read the same spec: settings, company party, context cards, line-item table, totals
 * and bottom panels. A layout change in one path therefore often needs a matching change in the
 * other. The PDF path keeps a current page and a cursor y that its local functions share, and it
 * starts a new page when rows run out of room. Small public formatting helpers build field values
 * for callers that assemble the spec.
 */
using System.Globalization;
using System.Text;

namespace Jalsavo.Application.DocumentRendering;

internal static class CompactDocumentRenderingPrimitives
{
    /// <summary>
    /// Only Money uses this, so the currency symbol, grouping and decimal places follow the en-AU
    /// format whatever the server's current culture is.
    /// </summary>
    private static readonly CultureInfo AustralianCulture = CultureInfo.GetCultureInfo("en-AU");

    public static string RenderHtml(CompactDocumentSpec spec)
    {
        var settings = spec.Settings;
        // The font scale is bounded to keep the fixed-width layout intact. For example 1.5 becomes
        // "1.12" and 0.9 stays "0.9", always with a dot separator because the value lands inside
        // CSS.
        var scale = Math.Clamp(settings.FontScale, 0.82m, 1.12m).ToString("0.##", CultureInfo.InvariantCulture);
        // The HTML shows at most three address lines, then the email and tax number only when they
        // are not blank. The PDF header shows at most two address lines.
        var companyDetails = settings.ShowCompanyDetails
            ? string.Join("", spec.Company.AddressLines.Take(3).Select(line => $"<div>{EscapeHtml(line)}</div>")) +
              OptionalLine(spec.Company.Email) +
              OptionalLine(spec.Company.TaxNumber)
            : string.Empty;
        var contextBlocks = string.Join(Environment.NewLine, spec.ContextBlocks.Select(RenderContextBlock));
        var bottomPanels = string.Join(Environment.NewLine, spec.BottomPanels.Select(RenderPanel));
        // Header 0 is the row-number column and header 1 the description, so only headers from
        // index 2 on are right-aligned as numbers. The header list therefore has one more entry
        // than each row.
        var headers = string.Join("", spec.Table.Headers.Select((header, index) => $"<th{(index == 0 ? " class=\"row-no\"" : index == 1 ? string.Empty : " class=\"num\"")}>{EscapeHtml(header)}</th>"));
        // Each row gets a generated one-based number cell first, then its own cells. Cell 0 is the
        // description and every later cell is right-aligned. The first row ["Labour", "2",
        // "$50.00"] renders as 1, Labour, 2, $50.00.
        var rows = string.Join(Environment.NewLine, spec.Table.Rows.Select((row, index) =>
            $"<tr><td class=\"row-no\">{index + 1}</td>{string.Join("", row.Select((cell, cellIndex) => $"<td{(cellIndex == 0 ? string.Empty : " class=\"num\"")}>{EscapeHtml(cell)}</td>"))}</tr>"));
        // The watermark appears only when the setting is on and the spec's watermark text contains
        // DRAFT in any case. The text shown is always the literal word DRAFT, not the spec value.
        var watermark = settings.ShowDraftWatermark && spec.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase)
            ? "<div class=\"draft-watermark\">DRAFT</div>"
            : string.Empty;

        // The $$ raw string makes single braces literal CSS and double braces interpolation holes.
        // Grid column counts for context blocks and bottom panels are clamped to 1–4 and 1–3, so
        // an empty list still yields a valid one-column grid. Extra HTML blocks flow onto a new
        // grid row, whereas the PDF draws only as many as it has columns.
        return $$"""
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <title>{{EscapeHtml(spec.Title)}} {{EscapeHtml(spec.DocumentNumber)}}</title>
  <style>
    @page { size: A4; margin: 8mm; }
    :root { --scale: {{scale}}; --primary: {{EscapeHtml(settings.PrimaryColor)}}; --secondary: {{EscapeHtml(settings.SecondaryColor)}}; --accent: {{EscapeHtml(settings.AccentColor)}}; }
    * { box-sizing: border-box; }
    {{DocumentFontAssets.CssFontFaceFor(settings.FontFamily)}}
    body {
      margin: 0;
      font-family: {{CssFontStack(settings.FontFamily)}};
      color: #06132B;
      background: #FFFFFF;
      font-size: calc(10.5px * var(--scale));
      line-height: 1.34;
    }
    .page {
      position: relative;
      min-height: 1070px;
      padding: 22px 24px 18px;
      border: 1px solid var(--secondary);
      overflow: hidden;
    }
    .draft-watermark {
      position: absolute;
      inset: 45% auto auto 24%;
      transform: rotate(-23deg);
      font-size: calc(64px * var(--scale));
      color: var(--accent);
      opacity: .08;
      font-weight: 900;
    }
    header {
      display: grid;
      grid-template-columns: minmax(0, 1fr) 292px;
      gap: 20px;
      padding: 4px 10px 18px;
      border-bottom: 2px solid var(--accent);
    }
    .identity {
      display: grid;
      grid-template-columns: auto minmax(0, 1fr);
      gap: 18px;
      align-items: start;
    }
    .identity.logo-centre, .identity.logo-center, .identity.logo-right, .identity.logo-hidden { display: block; }
    .logo-slot { display: flex; justify-content: flex-start; }
    .identity.logo-centre .logo-slot, .identity.logo-center .logo-slot { justify-content: center; margin-bottom: 8px; }
    .identity.logo-right .logo-slot { justify-content: flex-end; margin-bottom: 8px; }
    .logo-img { width: {{LogoWidth(settings)}}; max-height: 92px; object-fit: contain; }
    .logo-mark {
      width: 74px;
      height: 54px;
      display: grid;
      place-items: center;
      color: var(--primary);
      border: 1px solid var(--secondary);
      font-weight: 900;
      font-size: calc(16px * var(--scale));
    }
    .company-name { margin: 2px 0 6px; color: var(--primary); font-size: calc(20px * var(--scale)); font-weight: 850; }
    .company-detail { color: #17233A; }
    .doc-title { margin: 0 0 5px; color: var(--primary); font-size: calc(24px * var(--scale)); font-weight: 900; text-align: {{TextAlign(settings.HeaderAlignment)}}; line-height: 1; }
    .doc-number { margin: 0 0 8px auto; width: 190px; padding: 4px 10px; border-radius: 3px; background: var(--primary); color: #FFFFFF; text-align: center; font-weight: 850; border-bottom: 3px solid var(--accent); }
    .meta { display: grid; grid-template-columns: 118px 1fr; gap: 5px 10px; }
    .meta span { color: #23324A; }
    .meta strong { color: #06132B; font-weight: 800; }
    .pill { display: inline-block; padding: 2px 7px; border-radius: 5px; background: var(--accent); color: #FFFFFF; font-weight: 850; }
    .context {
      display: grid;
      grid-template-columns: repeat({{Math.Clamp(spec.ContextBlocks.Count, 1, 4)}}, minmax(0, 1fr));
      gap: 0;
      margin: 14px 10px 14px;
      border-bottom: 1px solid var(--secondary);
    }
    .context-block {
      min-height: 112px;
      padding: 2px 18px 12px 0;
      border-right: 1px solid var(--secondary);
    }
    .context-block:last-child { border-right: 0; padding-right: 0; }
    h2 { margin: 0 0 8px; color: var(--primary); font-size: calc(11px * var(--scale)); font-weight: 900; text-transform: uppercase; }
    .emphasis { margin-bottom: 5px; font-weight: 850; color: #06132B; }
    p { margin: 0 0 6px; }
    .fields { display: grid; grid-template-columns: 110px 1fr; gap: 4px 8px; }
    .fields span { color: #334155; }
    .fields strong { font-weight: 800; }
    table {
      width: 100%;
      border-collapse: separate;
      border-spacing: 0;
      margin-top: 4px;
      border: 1px solid var(--secondary);
      border-radius: 4px;
      overflow: hidden;
    }
    th { padding: 8px 9px; background: var(--primary); color: #FFFFFF; text-align: left; text-transform: uppercase; font-size: calc(9.5px * var(--scale)); }
    td { padding: 7px 9px; border-top: 1px solid var(--secondary); vertical-align: top; }
    td:first-child + td { font-weight: 700; }
    .row-no { width: 30px; text-align: center; }
    .num { text-align: right; white-space: nowrap; }
    .after-table {
      display: grid;
      grid-template-columns: minmax(0, 1fr) 330px;
      gap: 20px;
      margin: 8px 0 0;
    }
    .totals { padding-top: 2px; }
    .totals .fields { grid-template-columns: 1fr auto; gap: 6px 12px; }
    .totals .fields strong:last-child { color: var(--accent); font-size: calc(14px * var(--scale)); }
    .totals .fields span:nth-last-child(2), .totals .fields strong:last-child { border-top: 2px solid var(--accent); padding-top: 7px; }
    .bottom {
      display: grid;
      grid-template-columns: repeat({{Math.Clamp(spec.BottomPanels.Count, 1, 3)}}, minmax(0, 1fr));
      gap: 0;
      margin-top: 18px;
      border: 1px solid var(--secondary);
      background: var(--secondary);
      border-radius: 5px;
    }
    .panel { min-height: 96px; padding: 12px 14px; border-right: 1px solid var(--secondary); background: #FFFFFF; }
    .panel:last-child { border-right: 0; }
    footer { margin-top: 12px; padding-top: 8px; border-top: 2px solid var(--accent); text-align: center; color: #64748B; font-size: calc(9.5px * var(--scale)); }
    footer strong { display: block; margin-top: 4px; color: var(--accent); }
  </style>
</head>
<body>
  <div class="page">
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
        <div class="doc-number">{{EscapeHtml(spec.DocumentNumber)}}</div>
        <div class="meta">
          {{RenderFieldsHtml(spec.Metadata)}}
          <span>Status:</span><strong><span class="pill">{{EscapeHtml(spec.Status)}}</span></strong>
        </div>
      </section>
    </header>
    <section class="context">{{contextBlocks}}</section>
    <table>
      <thead><tr>{{headers}}</tr></thead>
      <tbody>{{rows}}</tbody>
    </table>
    <section class="after-table">
      <div></div>
      <aside class="totals"><div class="fields">{{RenderFieldsHtml(spec.Totals.Fields ?? [])}}</div></aside>
    </section>
    <section class="bottom">{{bottomPanels}}</section>
    <footer>{{EscapeHtml(spec.Disclaimer)}}<br>Template {{EscapeHtml(spec.TemplateId)}} v{{spec.TemplateVersion}}.<strong>{{EscapeHtml(spec.FooterText)}}</strong></footer>
  </div>
</body>
</html>
""";
    }

    /// <summary>
    /// Pages share one cursor y. The first page gets the header, the context cards and the table
    /// header. Each later page gets the header and a repeated table header only. Totals, bottom
    /// panels and footer go on the last page, and the panels and footer sit at fixed positions near
    /// the bottom.
    /// </summary>
    public static IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(CompactDocumentSpec spec)
    {
        var pages = new List<InvoiceDocumentRenderer.PdfPageContent>();
        // The first NewPage call assigns this before anything reads it. The local functions
        // capture page and y, so every draw helper writes to whichever page is current at that
        // moment.
        InvoiceDocumentRenderer.PdfPageContent page = null!;
        var y = 0;

        // Each page starts at y 805 and gets a border from y 24 to 816. After the header y is 653.
        // With repeatTable, the table header then leaves it at 626, so continuation rows start
        // there.
        void NewPage(bool repeatTable)
        {
            page = new InvoiceDocumentRenderer.PdfPageContent(PdfBaseFontFor(spec.Settings.FontFamily));
            pages.Add(page);
            y = 805;
            page.StrokeRect(18, 24, 559, 792, "#AEBBD0", 0.6m);
            if (spec.Settings.ShowDraftWatermark && spec.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase))
            {
                page.DrawTextCentered(300, 420, 54, "DRAFT", "#F7E9CF");
            }

            DrawPdfHeader(page, spec, ref y);

            if (repeatTable)
            {
                DrawPdfTableHeader(page, spec, ref y);
            }
        }

        // Starts a new page when the next block would take y below 118. The new page always
        // repeats the table header, including when this is called before the totals.
        void EnsureSpace(int required)
        {
            if (y - required < 118)
            {
                NewPage(true);
            }
        }

        // On the first page, the header, context and table header move y from 805 to 653, then to
        // 551, then to 524, which is the baseline of the first row.
        NewPage(false);
        DrawPdfContext(page, spec, ref y);
        DrawPdfTableHeader(page, spec, ref y);

        foreach (var (row, rowIndex) in spec.Table.Rows.Select((row, index) => (row, index)))
        {
            // Only cell 0, the description, wraps, at 54 characters; other cells are drawn on one
            // line. Height is 8 points plus 9 per description line, with a 20-point minimum: one
            // line gives 20 and three lines give 35.
            var descriptionLines = Wrap(row.FirstOrDefault() ?? string.Empty, 54);
            var rowHeight = Math.Max(20, 8 + descriptionLines.Count * 9);
            EnsureSpace(rowHeight);
            DrawPdfRow(page, row, descriptionLines, y);
            // The row number is drawn after DrawPdfRow, at the same centre x the table header uses
            // for "#".
            page.DrawTextCentered(50, y, 7, (rowIndex + 1).ToString(CultureInfo.InvariantCulture), "#06132B");
            y -= rowHeight;
        }

        // Reserves 170 points for the totals block. If less remains, the totals, panels and footer
        // move to a fresh page that repeats the header and table header with no rows under it.
        EnsureSpace(170);
        y -= 8;
        DrawPdfTotals(page, spec, ref y);
        // Panels and footer take no y because they sit at fixed coordinates on whatever page is
        // current at the end.
        DrawPdfBottomPanels(page, spec);
        DrawPdfFooter(page, spec);

        return pages;
    }

    public static ModernDocumentField Field(string label, string value) => new(label, value);

    /// <summary>
    /// Non-AUD amounts keep the en-AU currency text and append the code. For example 12.5 with
    /// "USD" gives "$12.50 USD", while "aud" in any case gives "$12.50".
    /// </summary>
    public static string Money(decimal amount, string currencyCode)
    {
        var text = amount.ToString("C", AustralianCulture);
        return string.Equals(currencyCode, "AUD", StringComparison.OrdinalIgnoreCase) ? text : $"{text} {currencyCode}";
    }

    /// <summary>
    /// Uses invariant English month abbreviations and a two-digit day, so the text does not depend
    /// on the server culture.
    /// </summary>
    public static string Date(DateOnly value) => value.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Drops trailing zeros up to two decimals: 2.50 gives "2.5" and 3 gives "3".
    /// </summary>
    public static string Quantity(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// A known percent wins over the name, so 10.00 gives "10%". With no percent, the rate name is
    /// returned unchanged.
    /// </summary>
    public static string TaxLabel(string taxRateName, decimal? taxPercent)
        => taxPercent.HasValue ? $"{taxPercent:0.##}%" : taxRateName;

    /// <summary>
    /// Blank entries are dropped and the rest trimmed before joining with "\n". Paragraphs and Wrap
    /// later split on that newline, so ("Suite 1 ", "", "Main St") becomes two lines.
    /// </summary>
    public static string Lines(params string[] lines) => string.Join("\n", lines.Where(line => !string.IsNullOrWhiteSpace(line)).Select(line => line.Trim()));

    /// <summary>
    /// Line tax is hidden when it is turned off or when the tax display mode is "summary-only" in
    /// any case.
    /// </summary>
    public static bool ShowTax(InvoiceTemplateSettings settings)
        => settings.ShowLineItemTax && !string.Equals(settings.TaxDisplayMode, "summary-only", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The header always consumes exactly 152 points of y (138 plus 14) whatever it draws. Address
    /// lines are capped at two and metadata at seven present fields to fit that space. The logo box
    /// and company text are measured down from the incoming y.
    /// </summary>
    private static void DrawPdfHeader(InvoiceDocumentRenderer.PdfPageContent page, CompactDocumentSpec spec, ref int y)
    {
        var primary = spec.Settings.PrimaryColor;
        // Placement "hidden" in any case skips both the image and the initials fallback. When the
        // logo data cannot be turned into a PDF image, an outlined box with the company initials
        // takes its place.
        if (!string.Equals(spec.Settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase))
        {
            if (InvoiceDocumentRenderer.TryCreatePdfImage(spec.Company.LogoDataUri, out var image))
            {
                page.DrawImage(image, 40, y - 58, 58, 46);
            }
            else
            {
                page.StrokeRect(40, y - 58, 58, 46, "#AEBBD0", 0.6m);
                page.DrawTextCentered(69, y - 34, 13, Initials(spec.Company.Name), primary);
            }
        }

        page.DrawText(116, y - 18, 18, spec.Company.Name, primary);
        var detailY = y - 36;
        if (spec.Settings.ShowCompanyDetails)
        {
            foreach (var line in spec.Company.AddressLines.Take(2))
            {
                page.DrawText(116, detailY, 8, line, "#17233A");
                detailY -= 10;
            }

            if (!string.IsNullOrWhiteSpace(spec.Company.Email))
            {
                page.DrawText(116, detailY, 8, spec.Company.Email, "#17233A");
                detailY -= 10;
            }

            if (!string.IsNullOrWhiteSpace(spec.Company.TaxNumber))
            {
                page.DrawText(116, detailY, 8, spec.Company.TaxNumber, "#17233A");
            }
        }

        page.DrawTextRight(555, y - 13, 21, spec.Title, primary);
        page.FillRect(420, y - 36, 135, 15, primary);
        page.DrawTextCentered(488, y - 32, 9, spec.DocumentNumber, "#FFFFFF");
        var metaY = y - 54;
        // Blank metadata values are skipped before counting. Seven visible rows plus Status
        // therefore end at y - 131, just above the divider at y - 138.
        foreach (var field in PresentFields(spec.Metadata).Take(7))
        {
            page.DrawText(420, metaY, 8, field.Label + ":", "#23324A");
            page.DrawTextRight(555, metaY, 8, field.Value, "#06132B");
            metaY -= 11;
        }

        page.DrawText(420, metaY, 8, "Status:", "#23324A");
        page.DrawTextRight(555, metaY, 8, spec.Status, primary);
        y -= 138;
        page.DrawLine(40, y, 555, y, "#AEBBD0", 0.55m);
        y -= 14;
    }

    /// <summary>
    /// Card widths come from integer division of the 515-point content width, so three cards get
    /// 171 points each. Only as many cards as columns, at most four, are drawn. Y drops a fixed 102
    /// points however much text each card holds.
    /// </summary>
    private static void DrawPdfContext(InvoiceDocumentRenderer.PdfPageContent page, CompactDocumentSpec spec, ref int y)
    {
        var columns = Math.Clamp(spec.ContextBlocks.Count, 1, 4);
        var width = 515 / columns;
        var x = 40;
        var top = y;
        foreach (var card in spec.ContextBlocks.Take(columns))
        {
            page.DrawText(x + 3, top - 10, 8, card.Title.ToUpperInvariant(), spec.Settings.PrimaryColor);
            var lineY = top - 24;
            if (!string.IsNullOrWhiteSpace(card.Emphasis))
            {
                page.DrawText(x + 3, lineY, 9, card.Emphasis, "#06132B");
                lineY -= 11;
            }

            // The body wraps at 29 characters and is capped at five lines, followed by at most
            // four present fields. When Emphasis is present, it takes one line above the body.
            foreach (var line in Wrap(card.Body ?? string.Empty, 29).Take(5))
            {
                page.DrawText(x + 3, lineY, 8, line, "#06132B");
                lineY -= 9;
            }

            foreach (var field in PresentFields(card.Fields ?? []).Take(4))
            {
                page.DrawText(x + 3, lineY, 8, field.Label + ": " + field.Value, "#06132B");
                lineY -= 9;
            }

            // The divider sits 4 points left of the next card's edge. With one card, 40 + 515
            // reaches 555, so no divider is drawn.
            if (x + width < 555)
            {
                page.DrawLine(x + width - 4, top, x + width - 4, top - 88, "#D6DEE9", 0.4m);
            }

            x += width;
        }

        y -= 102;
    }

    /// <summary>
    /// The PDF writes "#" itself and ignores header 0. Header n lines up with row cell n - 1, so
    /// its right edge comes from ColumnRight with both index and count reduced by one. With five
    /// headers, header 2 uses ColumnRight(1, 4) = 352, the same edge DrawPdfRow gives cell 1 of a
    /// four-cell row.
    /// </summary>
    private static void DrawPdfTableHeader(InvoiceDocumentRenderer.PdfPageContent page, CompactDocumentSpec spec, ref int y)
    {
        page.FillRect(40, y - 17, 515, 17, spec.Settings.PrimaryColor);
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

        // The 27 points are the 17-point band plus a 10-point gap before the first row baseline.
        y -= 27;
    }

    /// <summary>
    /// Expects descriptionLines to hold at least one line, which Wrap ensures. The first
    /// description line uses size 8 and continuation lines size 7, each 9 points lower. Other cells
    /// are right-aligned on the first line only.
    /// </summary>
    private static void DrawPdfRow(InvoiceDocumentRenderer.PdfPageContent page, IReadOnlyList<string> row, IReadOnlyList<string> descriptionLines, int y)
    {
        // Draws an empty string at the row-number position; the caller draws the actual number
        // afterwards.
        page.DrawTextCentered(50, y, 7, string.Empty, "#06132B");
        page.DrawText(66, y, 8, descriptionLines[0], "#06132B");
        for (var index = 1; index < descriptionLines.Count; index++)
        {
            page.DrawText(66, y - index * 9, 7, descriptionLines[index], "#06132B");
        }

        for (var index = 1; index < row.Count; index++)
        {
            page.DrawTextRight(ColumnRight(index, row.Count), y, 7, row[index], "#06132B");
        }

        // The separator sits 12 points below the last description line, so for three lines it is
        // at y - 30.
        page.DrawLine(40, y - 12 - (descriptionLines.Count - 1) * 9, 555, y - 12 - (descriptionLines.Count - 1) * 9, "#DEE5EF", 0.35m);
    }

    /// <summary>
    /// Each present total takes 13 points. The last one is styled as the grand total: a rule 7
    /// points above its baseline, a larger label and value, and the primary colour. Blank values
    /// are filtered first, so the last present field gets this style even if a later field was
    /// blank.
    /// </summary>
    private static void DrawPdfTotals(InvoiceDocumentRenderer.PdfPageContent page, CompactDocumentSpec spec, ref int y)
    {
        var fields = PresentFields(spec.Totals.Fields ?? []).ToArray();
        const int x = 380;
        foreach (var field in fields)
        {
            var emphasis = field == fields.Last();
            if (emphasis)
            {
                page.DrawLine(x, y + 7, 555, y + 7, "#AEBBD0", 0.55m);
            }

            page.DrawText(x, y, emphasis ? 9 : 8, field.Label, emphasis ? spec.Settings.PrimaryColor : "#06132B");
            page.DrawTextRight(555, y, emphasis ? 10 : 8, field.Value, emphasis ? spec.Settings.PrimaryColor : "#06132B");
            y -= 13;
        }
    }

    /// <summary>
    /// Panels occupy a fixed box from y 70 to 150 on the current page. At most three are drawn,
    /// each 515 divided by the count wide. The Math.Max guard means zero panels cause no division
    /// by zero. Emphasis is not drawn here, unlike in the HTML panel.
    /// </summary>
    private static void DrawPdfBottomPanels(InvoiceDocumentRenderer.PdfPageContent page, CompactDocumentSpec spec)
    {
        var panels = spec.BottomPanels.Take(3).ToArray();
        var width = 515 / Math.Max(1, panels.Length);
        const int top = 70;
        const int height = 80;
        var x = 40;
        foreach (var panel in panels)
        {
            page.StrokeRect(x, top, width, height, "#D6DEE9", 0.4m);
            page.DrawText(x + 8, top + height - 14, 8, panel.Title.ToUpperInvariant(), spec.Settings.PrimaryColor);
            var lineY = top + height - 28;
            // The body wraps at 31 characters and is cut to four lines, then up to four fields
            // follow, all in 9-point steps down from y 122.
            foreach (var line in Wrap(panel.Body ?? string.Empty, 31).Take(4))
            {
                page.DrawText(x + 8, lineY, 7, line, "#06132B");
                lineY -= 9;
            }

            foreach (var field in PresentFields(panel.Fields ?? []).Take(4))
            {
                page.DrawText(x + 8, lineY, 7, field.Label + ": " + field.Value, "#06132B");
                lineY -= 9;
            }

            x += width;
        }
    }

    /// <summary>
    /// Footer lines sit at fixed y 43, 31 and 19 below a rule at 55, under the bottom panels that
    /// start at 70.
    /// </summary>
    private static void DrawPdfFooter(InvoiceDocumentRenderer.PdfPageContent page, CompactDocumentSpec spec)
    {
        page.DrawLine(40, 55, 555, 55, "#AEBBD0", 0.4m);
        page.DrawTextCentered(300, 43, 7, spec.Disclaimer, "#64748B");
        page.DrawTextCentered(300, 31, 7, $"Template {spec.TemplateId} v{spec.TemplateVersion}.", "#94A3B8");
        page.DrawTextCentered(300, 19, 8, spec.FooterText, spec.Settings.PrimaryColor);
    }

    /// <summary>
    /// Context blocks and bottom panels share this markup and differ only in the article class,
    /// which selects their CSS.
    /// </summary>
    private static string RenderContextBlock(ModernDocumentCard card)
        => $"""
<article class="context-block">
  <h2>{EscapeHtml(card.Title)}</h2>
  {EmphasisHtml(card.Emphasis)}
  {Paragraphs(card.Body)}
  {FieldsHtml(card.Fields)}
</article>
""";

    private static string RenderPanel(ModernDocumentCard card)
        => $"""
<article class="panel">
  <h2>{EscapeHtml(card.Title)}</h2>
  {EmphasisHtml(card.Emphasis)}
  {Paragraphs(card.Body)}
  {FieldsHtml(card.Fields)}
</article>
""";

    /// <summary>
    /// The wrapper div is emitted only when at least one field has a non-blank value. A null list
    /// counts as empty.
    /// </summary>
    private static string FieldsHtml(IReadOnlyList<ModernDocumentField> fields)
        => PresentFields(fields ?? []).Any()
            ? "<div class=\"fields\">" + RenderFieldsHtml(fields ?? []) + "</div>"
            : string.Empty;

    private static string RenderFieldsHtml(IEnumerable<ModernDocumentField> fields)
        => string.Join("", PresentFields(fields).Select(field => $"<span>{EscapeHtml(field.Label)}:</span><strong>{EscapeHtml(field.Value)}</strong>"));

    /// <summary>
    /// Only Value is checked. A field with a blank label but a value is still shown, and a labelled
    /// field with a blank value is dropped everywhere it renders.
    /// </summary>
    private static IEnumerable<ModernDocumentField> PresentFields(IEnumerable<ModernDocumentField> fields)
        => fields.Where(field => !string.IsNullOrWhiteSpace(field.Value));

    private static string EmphasisHtml(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : "<div class=\"emphasis\">" + EscapeHtml(value) + "</div>";

    /// <summary>
    /// Splits the body on "\n" only, trims each line and drops empty ones, so blank lines between
    /// paragraphs collapse. Each remaining line becomes its own paragraph.
    /// </summary>
    private static string Paragraphs(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : string.Join("", value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(line => "<p>" + EscapeHtml(line) + "</p>"));

    private static string OptionalLine(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : "<div>" + EscapeHtml(value) + "</div>";

    /// <summary>
    /// When a logo data URI is present, it is escaped and placed in an img src; otherwise a box
    /// with the company initials is shown. Both results are wrapped in a slot whose class follows
    /// the placement setting.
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
    /// Matching is exact against the listed spellings. Any other value, including null, falls back
    /// to logo-left, which keeps the default two-column identity grid.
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
    /// The 74px fallback matches the width of the initials box.
    /// </summary>
    private static string LogoWidth(InvoiceTemplateSettings settings)
        => settings.LogoSize switch
        {
            "large" or "Large" => "108px",
            "medium" or "Medium" => "90px",
            _ => "74px"
        };

    /// <summary>
    /// Any unrecognised value, including null, aligns the document title to the right.
    /// </summary>
    private static string TextAlign(string? value)
        => value switch
        {
            "centre" or "center" or "Centre" or "Center" => "center",
            "left" or "Left" => "left",
            _ => "right"
        };

    /// <summary>
    /// Double quotes and backslashes are removed so the family name cannot close its quoted CSS
    /// string, and "<" so it cannot close the style element. A blank name uses Arial.
    /// </summary>
    private static string CssFontStack(string? fontFamily)
    {
        var safeFamily = string.IsNullOrWhiteSpace(fontFamily) ? "Arial" : fontFamily.Replace("\"", string.Empty, StringComparison.Ordinal).Replace("\\", string.Empty, StringComparison.Ordinal).Replace("<", string.Empty, StringComparison.Ordinal);
        // For "Open Sans" this gives "\"Open Sans\", Arial, Helvetica, sans-serif", so Arial and
        // the generic families apply when the named face is unavailable.
        return $"\"{safeFamily}\", Arial, Helvetica, sans-serif";
    }

    /// <summary>
    /// Maps a family name to a standard PDF base font by case-insensitive substring, checking the
    /// monospace names first. Names containing Courier or Mono give Courier, and Times or Georgia
    /// give Times-Roman. Anything else, or null, gives Helvetica.
    /// </summary>
    private static string PdfBaseFontFor(string? fontFamily)
    {
        if (fontFamily?.Contains("Courier", StringComparison.OrdinalIgnoreCase) == true || fontFamily?.Contains("Mono", StringComparison.OrdinalIgnoreCase) == true)
        {
            return "Courier";
        }

        return fontFamily?.Contains("Times", StringComparison.OrdinalIgnoreCase) == true || fontFamily?.Contains("Georgia", StringComparison.OrdinalIgnoreCase) == true
            ? "Times-Roman"
            : "Helvetica";
    }

    /// <summary>
    /// Returns the right edge in points for a value column. Index 1 is the first column after the
    /// description, and columnCount includes the description. Up to four columns use three fixed
    /// edges and wider tables use five. Any index past the last listed edge falls on the 548 right
    /// margin.
    /// </summary>
    private static int ColumnRight(int index, int columnCount)
    {
        if (columnCount <= 4)
        {
            return index switch
            {
                1 => 352,
                2 => 448,
                _ => 548
            };
        }

        return index switch
        {
            1 => 332,
            2 => 386,
            3 => 444,
            4 => 496,
            _ => 548
        };
    }

    /// <summary>
    /// A word longer than maxChars stays whole on its own line, and each newline starts a new line.
    /// For example, "alpha beta gamma" at 10 gives "alpha beta" and "gamma". Blank input returns one
    /// empty line, so callers can always read line 0.
    /// </summary>
    private static IReadOnlyList<string> Wrap(string value, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return [string.Empty];
        }

        // Each newline-separated part is wrapped on its own, and a blank part yields one empty
        // line, so blank lines in the input stay as empty output lines.
        if (value.Contains('\n')) return value.Split('\n').SelectMany(part => Wrap(part, maxChars)).ToArray();

        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var lines = new List<string>();
        var current = new StringBuilder();
        foreach (var word in words)
        {
            // The extra 1 counts the joining space. With "alpha beta" (10 characters) and maxChars
            // 15, adding "gamma" needs 16, so it starts a new line.
            if (current.Length > 0 && current.Length + word.Length + 1 > maxChars)
            {
                lines.Add(current.ToString());
                current.Clear();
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

        return lines.Count == 0 ? [value] : lines;
    }

    /// <summary>
    /// Takes the uppercased first character of the first two space-separated words, so "north river
    /// traders" gives "NR". A blank name gives an empty string.
    /// </summary>
    private static string Initials(string value)
        => string.Concat(value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(part => char.ToUpperInvariant(part[0])));

    /// <summary>
    /// The ampersand is replaced first so that the entities added by the later replacements are not
    /// escaped again.
    /// </summary>
    private static string EscapeHtml(string value)
        => value.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
}
