/*
 * Turns one CompactDocumentSpec into either a complete A4 HTML document or a single PDF page, so
 * the same company, metadata, context blocks, line table, totals and bottom panels appear in both
 * forms. RenderHtml builds escaped fragments first and then places them in one raw-string template
 * whose inline CSS takes its colours, scale, font and logo layout from the spec's settings.
 * RenderPdfPages draws the same sections at fixed coordinates on an
 * InvoiceDocumentRenderer.PdfPageContent, with y decreasing as content moves down the page. Both
 * paths use PresentFields, so fields with blank values never appear, and both use EscapeHtml or
 * Wrap for text. The public Field, Money, Date, Quantity, TaxLabel, Lines and ShowTax helpers
 * format values before they are placed in a spec.
 */
using System.Globalization;
using System.Text;

namespace Jalsavo.Application.DocumentRendering;

internal static class FormalDocumentRenderingPrimitives
{
    /// <summary>
    /// Used only by Money, so currency amounts always get the en-AU symbol, grouping and two
    /// decimals whatever the thread culture is.
    /// </summary>
    private static readonly CultureInfo AustralianCulture = CultureInfo.GetCultureInfo("en-AU");

    public static string RenderHtml(CompactDocumentSpec spec)
    {
        var s = spec.Settings;
        // The scale is clamped and then written with the invariant culture, so CSS always gets a
        // '.' decimal; for example 1.2 becomes "1.16", 1.10 becomes "1.1" and 0.5 becomes "0.9".
        var scale = Math.Clamp(s.FontScale, 0.90m, 1.16m).ToString("0.##", CultureInfo.InvariantCulture);
        // Up to four address lines come first, then email and tax number, each added only when it
        // is not blank; the block is empty when company details are turned off.
        var details = s.ShowCompanyDetails
            ? string.Join("", spec.Company.AddressLines.Take(4).Select(line => $"<div>{EscapeHtml(line)}</div>")) + OptionalLine(spec.Company.Email) + OptionalLine(spec.Company.TaxNumber)
            : string.Empty;
        var contextBlocks = string.Join(Environment.NewLine, spec.ContextBlocks.Select(RenderFormalBlock));
        var panels = string.Join(Environment.NewLine, spec.BottomPanels.Select(RenderFormalPanel));
        // Header 0 belongs to the generated row-number column, header 1 to the left-aligned
        // description, and the rest are right-aligned numbers, so Headers is expected to hold one
        // more entry than each row.
        var tableHeader = string.Join("", spec.Table.Headers.Select((header, index) => $"<th{(index == 0 ? " class=\"row-no\"" : index == 1 ? string.Empty : " class=\"num\"")}>{EscapeHtml(header)}</th>"));
        // Each row gets a 1-based row number cell, then its own cells, of which cell 0 is text and
        // the rest use the right-aligned "num" class.
        var tableBody = string.Join(Environment.NewLine, spec.Table.Rows.Select((row, index) => $"<tr><td class=\"row-no\">{index + 1}</td>{string.Join("", row.Select((cell, cellIndex) => $"<td{(cellIndex == 0 ? string.Empty : " class=\"num\"")}>{EscapeHtml(cell)}</td>"))}</tr>"));
        // The watermark needs both the setting and a Watermark text containing "DRAFT" in any
        // case, and it always prints the literal word DRAFT.
        var draft = s.ShowDraftWatermark && spec.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase) ? "<div class=\"draft-watermark\">DRAFT</div>" : string.Empty;

        // The $$ raw string makes single braces literal CSS and double braces interpolations. The
        // context and bottom grids clamp their column counts to 1–4 and 1–3, so an empty list
        // still gives one column. The totals rule styles only the last span/strong pair, which
        // highlights the final total.
        return $$"""
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <title>{{EscapeHtml(spec.Title)}} {{EscapeHtml(spec.DocumentNumber)}}</title>
  <style>
    @page { size: A4; margin: 10mm; }
    :root { --scale: {{scale}}; --primary: {{EscapeHtml(s.PrimaryColor)}}; --secondary: {{EscapeHtml(s.SecondaryColor)}}; --accent: {{EscapeHtml(s.AccentColor)}}; }
    * { box-sizing: border-box; }
    {{DocumentFontAssets.CssFontFaceFor(s.FontFamily)}}
    body {
      margin: 0;
      font-family: {{CssFontStack(s.FontFamily)}};
      color: #06132B;
      background: #FFFFFF;
      font-size: calc(11px * var(--scale));
      line-height: 1.45;
    }
    .page {
      position: relative;
      min-height: 1050px;
      padding: 28px 30px 22px;
      border: 1px solid var(--secondary);
      overflow: hidden;
    }
    .draft-watermark {
      position: absolute;
      inset: 44% auto auto 24%;
      transform: rotate(-22deg);
      font-size: calc(70px * var(--scale));
      color: var(--accent);
      opacity: .07;
      font-weight: 900;
    }
    header {
      display: grid;
      grid-template-columns: minmax(0, 1fr) 310px;
      gap: 28px;
      padding-bottom: 24px;
      border-bottom: 2px solid var(--accent);
    }
    .identity {
      display: grid;
      grid-template-columns: auto minmax(0, 1fr);
      gap: 20px;
      align-items: start;
    }
    .identity.logo-centre, .identity.logo-center, .identity.logo-right, .identity.logo-hidden { display: block; }
    .logo-slot { display: flex; justify-content: flex-start; }
    .identity.logo-centre .logo-slot, .identity.logo-center .logo-slot { justify-content: center; margin-bottom: 10px; }
    .identity.logo-right .logo-slot { justify-content: flex-end; margin-bottom: 10px; }
    .logo-img { width: {{LogoWidth(s)}}; max-height: 96px; object-fit: contain; }
    .logo-mark {
      width: 78px;
      height: 58px;
      display: grid;
      place-items: center;
      border: 1px solid var(--secondary);
      color: var(--primary);
      font-family: Georgia, "Times New Roman", serif;
      font-weight: 900;
      font-size: calc(17px * var(--scale));
    }
    .company-name {
      margin: 0 0 8px;
      color: var(--primary);
      font-family: Georgia, "Times New Roman", serif;
      font-size: calc(21px * var(--scale));
      font-weight: 800;
    }
    .company-detail { color: #17233A; }
    .title-wrap { border-left: 1px solid var(--secondary); padding-left: 18px; }
    .doc-title {
      margin: 0 0 8px;
      color: var(--primary);
      font-family: Georgia, "Times New Roman", serif;
      font-size: calc(29px * var(--scale));
      font-weight: 900;
      text-align: {{TextAlign(s.HeaderAlignment)}};
      line-height: 1;
      border-bottom: 1px solid var(--accent);
      padding-bottom: 6px;
    }
    .doc-number {
      margin: 0 0 12px auto;
      padding: 6px 12px;
      background: var(--primary);
      color: #FFFFFF;
      text-align: center;
      font-weight: 850;
      letter-spacing: 0;
      border-bottom: 3px solid var(--accent);
    }
    .meta { display: grid; grid-template-columns: 128px 1fr; gap: 6px 12px; }
    .meta span { color: #27364D; }
    .meta strong { color: #06132B; font-weight: 800; }
    .pill { color: var(--accent); font-weight: 900; }
    .context {
      display: grid;
      grid-template-columns: repeat({{Math.Clamp(spec.ContextBlocks.Count, 1, 4)}}, minmax(0, 1fr));
      gap: 0;
      margin: 20px 0 18px;
      border: 1px solid var(--secondary);
      background: var(--secondary);
    }
    .formal-block {
      min-height: 132px;
      padding: 14px 16px;
      border-right: 1px solid var(--secondary);
      background: #FFFFFF;
    }
    .formal-block:last-child { border-right: 0; }
    h2 {
      margin: 0 0 10px;
      color: var(--primary);
      font-size: calc(11px * var(--scale));
      font-weight: 900;
      text-transform: uppercase;
      letter-spacing: .02em;
    }
    .emphasis { margin-bottom: 7px; font-weight: 850; color: #06132B; }
    p { margin: 0 0 7px; }
    .fields { display: grid; grid-template-columns: 120px 1fr; gap: 5px 10px; }
    .fields span { color: #334155; }
    .fields strong { font-weight: 800; }
    table {
      width: 100%;
      border-collapse: collapse;
      margin-top: 2px;
      border: 1px solid var(--secondary);
    }
    th {
      padding: 9px 10px;
      background: var(--primary);
      color: #FFFFFF;
      text-align: left;
      text-transform: uppercase;
      font-size: calc(9.8px * var(--scale));
      border-right: 1px solid rgba(255,255,255,.32);
    }
    td {
      padding: 9px 10px;
      border-top: 1px solid var(--secondary);
      border-right: 1px solid var(--secondary);
      vertical-align: top;
    }
    td:first-child + td { font-weight: 700; }
    .row-no { width: 34px; text-align: center; }
    .num { text-align: right; white-space: nowrap; }
    .after-table {
      display: grid;
      grid-template-columns: minmax(0, 1fr) 340px;
      gap: 24px;
      margin-top: 14px;
    }
    .totals {
      border: 1px solid var(--secondary);
      padding: 12px 14px;
      background: var(--secondary);
    }
    .totals .fields { grid-template-columns: 1fr auto; gap: 7px 14px; }
    .totals .fields span:nth-last-child(2), .totals .fields strong:last-child {
      border-top: 2px solid var(--accent);
      padding-top: 8px;
      margin-top: 2px;
      color: var(--accent);
      font-size: calc(14px * var(--scale));
    }
    .bottom {
      display: grid;
      grid-template-columns: repeat({{Math.Clamp(spec.BottomPanels.Count, 1, 3)}}, minmax(0, 1fr));
      gap: 0;
      margin-top: 22px;
      border: 1px solid var(--secondary);
      background: var(--secondary);
    }
    .panel { min-height: 116px; padding: 14px 16px; border-right: 1px solid var(--secondary); background: #FFFFFF; }
    .panel:last-child { border-right: 0; }
    footer {
      margin-top: 16px;
      padding-top: 10px;
      border-top: 2px solid var(--accent);
      text-align: center;
      color: #5A6678;
      font-size: calc(9.5px * var(--scale));
    }
    footer strong { display: block; margin-top: 5px; color: var(--accent); font-family: Georgia, "Times New Roman", serif; }
  </style>
</head>
<body>
  <div class="page">
    {{draft}}
    <header>
      <section class="{{IdentityClass(s)}}">
        {{LogoHtml(spec.Company, s)}}
        <div>
          <h1 class="company-name">{{EscapeHtml(spec.Company.Name)}}</h1>
          <div class="company-detail">{{details}}</div>
        </div>
      </section>
      <section class="title-wrap">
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
      <thead><tr>{{tableHeader}}</tr></thead>
      <tbody>{{tableBody}}</tbody>
    </table>
    <section class="after-table">
      <div></div>
      <aside class="totals"><div class="fields">{{RenderFieldsHtml(spec.Totals.Fields ?? Array.Empty<ModernDocumentField>())}}</div></aside>
    </section>
    <section class="bottom">{{panels}}</section>
    <footer>{{EscapeHtml(spec.Disclaimer)}}<br>Template {{EscapeHtml(spec.TemplateId)}} v{{spec.TemplateVersion}}.<strong>{{EscapeHtml(spec.FooterText)}}</strong></footer>
  </div>
</body>
</html>
""";
    }

    /// <summary>
    /// Always returns exactly one page. Sections are placed from a running y that starts at 802,
    /// and table rows that no longer fit above y 170 are not drawn. The bottom panels and footer
    /// sit at fixed positions, whatever the height of the content above them.
    /// </summary>
    public static IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(CompactDocumentSpec spec)
    {
        var page = new InvoiceDocumentRenderer.PdfPageContent(PdfBaseFontFor(spec.Settings.FontFamily));
        var y = 802;
        page.StrokeRect(18, 24, 559, 792, "#8A98AE", 0.7m);
        // The company name and address start at x 116, while the title, number badge and metadata
        // are aligned to the right edge at 555.
        page.DrawText(116, y - 18, 18, spec.Company.Name, spec.Settings.PrimaryColor);
        page.DrawTextRight(555, y - 12, 23, spec.Title, spec.Settings.PrimaryColor);
        page.FillRect(420, y - 40, 135, 18, spec.Settings.PrimaryColor);
        page.DrawTextCentered(488, y - 34, 9, spec.DocumentNumber, "#FFFFFF");
        var companyY = y - 40;
        foreach (var detail in spec.Company.AddressLines.Take(3))
        {
            page.DrawText(116, companyY, 8, detail, "#17233A");
            companyY -= 10;
        }
        // Up to seven present metadata fields, 11 units apart, then the status; with seven fields
        // they occupy 740 down to 663, and the status sits at 663.
        var metaY = y - 62;
        foreach (var field in PresentFields(spec.Metadata).Take(7))
        {
            page.DrawText(420, metaY, 8, field.Label + ":", "#27364D");
            page.DrawTextRight(555, metaY, 8, field.Value, "#06132B");
            metaY -= 11;
        }
        page.DrawText(420, metaY, 8, "Status:", "#27364D");
        page.DrawTextRight(555, metaY, 8, spec.Status, spec.Settings.PrimaryColor);

        // 802 - 138 puts the divider at 664, and the context boxes then start at 646.
        y -= 138;
        page.DrawLine(40, y, 555, y, "#6D7890", 0.6m);
        y -= 18;
        // Integer division splits 515 units among the columns, so three blocks are 171 wide each
        // and leave 2 units unused; with no blocks nothing is drawn, although the count is clamped
        // to 1.
        var columns = Math.Clamp(spec.ContextBlocks.Count, 1, 4);
        var contextWidth = 515 / columns;
        var x = 40;
        foreach (var block in spec.ContextBlocks.Take(columns))
        {
            page.StrokeRect(x, y - 112, contextWidth, 112, "#BCC6D4", 0.45m);
            page.DrawText(x + 8, y - 15, 8, block.Title.ToUpperInvariant(), spec.Settings.PrimaryColor);
            var blockY = y - 30;
            if (!string.IsNullOrWhiteSpace(block.Emphasis))
            {
                page.DrawText(x + 8, blockY, 9, block.Emphasis, "#06132B");
                blockY -= 11;
            }
            // Body text is wrapped at 30 characters and cut to six lines, and at most four fields
            // follow it, all in the same 112-unit box.
            foreach (var line in Wrap(block.Body ?? string.Empty, 30).Take(6))
            {
                page.DrawText(x + 8, blockY, 7, line, "#06132B");
                blockY -= 9;
            }
            foreach (var field in PresentFields(block.Fields ?? Array.Empty<ModernDocumentField>()).Take(4))
            {
                page.DrawText(x + 8, blockY, 7, field.Label + ": " + field.Value, "#06132B");
                blockY -= 9;
            }
            x += contextWidth;
        }

        // The table header starts 132 below the context start, at 514, and DrawTableHeader then
        // moves y down by its own 30.
        y -= 132;
        DrawTableHeader(page, spec, ref y);
        foreach (var row in spec.Table.Rows)
        {
            // Only the first cell wraps, at 52 characters; the height is the larger of 22 and 10
            // per line plus 10, so one line gives 22, two give 30 and three give 40.
            var detailLines = Wrap(row.FirstOrDefault() ?? string.Empty, 52);
            var rowHeight = Math.Max(22, 10 + detailLines.Count * 10);
            // The loop stops at the first row whose bottom would cross 170, which keeps the area
            // above the fixed bottom panels clear.
            if (y - rowHeight < 170)
            {
                break;
            }

            // Wrap always returns at least one element, so detailLines[0] exists even for an empty
            // description; later lines are 9 units apart in a smaller size.
            page.DrawText(66, y, 8, detailLines[0], "#06132B");
            for (var lineIndex = 1; lineIndex < detailLines.Count; lineIndex++)
            {
                page.DrawText(66, y - lineIndex * 9, 7, detailLines[lineIndex], "#06132B");
            }
            // Cells from index 1 on are right-aligned at ColumnRight(i, row.Count), and
            // DrawTableHeader uses the same index mapping so headers and values line up.
            for (var i = 1; i < row.Count; i++)
            {
                page.DrawTextRight(ColumnRight(i, row.Count), y, 7, row[i], "#06132B");
            }
            page.DrawLine(40, y - rowHeight + 6, 555, y - rowHeight + 6, "#CCD4DF", 0.35m);
            y -= rowHeight;
        }

        y -= 8;
        // Only present totals are listed, 14 units apart; the last one gets a rule above it and
        // larger text in the primary colour.
        var totals = PresentFields(spec.Totals.Fields ?? Array.Empty<ModernDocumentField>()).ToArray();
        foreach (var field in totals)
        {
            var emphasized = field == totals.Last();
            if (emphasized)
            {
                page.DrawLine(380, y + 8, 555, y + 8, "#7F8DA4", 0.6m);
            }
            page.DrawText(380, y, emphasized ? 9 : 8, field.Label, emphasized ? spec.Settings.PrimaryColor : "#06132B");
            page.DrawTextRight(555, y, emphasized ? 10 : 8, field.Value, emphasized ? spec.Settings.PrimaryColor : "#06132B");
            y -= 14;
        }

        // The panels and footer use absolute y values, so they are drawn in the same place on
        // every document.
        DrawBottomPanels(page, spec);
        page.DrawLine(40, 55, 555, 55, "#7F8DA4", 0.45m);
        page.DrawTextCentered(300, 43, 7, spec.Disclaimer, "#5A6678");
        page.DrawTextCentered(300, 31, 7, $"Template {spec.TemplateId} v{spec.TemplateVersion}.", "#94A3B8");
        page.DrawTextCentered(300, 19, 8, spec.FooterText, spec.Settings.PrimaryColor);
        return [page];
    }

    public static ModernDocumentField Field(string label, string value) => new(label, value);
    /// <summary>
    /// Formats with the en-AU currency pattern and appends the code unless it is AUD in any case;
    /// for example 1234.5 with "USD" gives "$1,234.50 USD", and with "aud" gives "$1,234.50".
    /// </summary>
    public static string Money(decimal amount, string currencyCode) =>
        amount.ToString("C", AustralianCulture) + (string.Equals(currencyCode, "AUD", StringComparison.OrdinalIgnoreCase) ? string.Empty : " " + currencyCode);
    public static string Date(DateOnly value) => value.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
    /// <summary>
    /// Drops trailing zeros and keeps at most two decimals: 2.50 becomes "2.5" and 3 becomes "3".
    /// </summary>
    public static string Quantity(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// A percentage takes precedence, so 10 gives "10%"; otherwise the rate name is returned
    /// unchanged.
    /// </summary>
    public static string TaxLabel(string? taxRateName, decimal? taxPercent) => taxPercent.HasValue ? $"{taxPercent:0.##}%" : taxRateName!;
    /// <summary>
    /// Trims the lines, drops blank ones and joins the rest with "\n", the separator that
    /// Paragraphs and Wrap split on.
    /// </summary>
    public static string Lines(params string?[] lines) => string.Join("\n", lines.Where(line => !string.IsNullOrWhiteSpace(line)).Select(line => line!.Trim()));
    /// <summary>
    /// Line tax is shown only when the setting is on and the display mode is not "summary-only" in
    /// any case.
    /// </summary>
    public static bool ShowTax(InvoiceTemplateSettings settings) => settings.ShowLineItemTax && !string.Equals(settings.TaxDisplayMode, "summary-only", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Header 0, the row-number column, is skipped. Header 1 is left-aligned at 66, and header n is
    /// right-aligned at ColumnRight(n - 1, Count - 1) so it matches row cell n - 1.
    /// </summary>
    private static void DrawTableHeader(InvoiceDocumentRenderer.PdfPageContent page, CompactDocumentSpec spec, ref int y)
    {
        page.FillRect(40, y - 18, 515, 18, spec.Settings.PrimaryColor);
        for (var column = 1; column < spec.Table.Headers.Count; column++)
        {
            if (column == 1) page.DrawText(66, y - 12, 7, spec.Table.Headers[column].ToUpperInvariant(), "#FFFFFF");
            else page.DrawTextRight(ColumnRight(column - 1, spec.Table.Headers.Count - 1), y - 12, 7, spec.Table.Headers[column].ToUpperInvariant(), "#FFFFFF");
        }
        y -= 30;
    }

    /// <summary>
    /// Up to three panels share 515 units in a fixed band from 59 to 145; each shows its title, up
    /// to four body lines wrapped at 31 characters and up to four present fields.
    /// </summary>
    private static void DrawBottomPanels(InvoiceDocumentRenderer.PdfPageContent page, CompactDocumentSpec spec)
    {
        var panels = spec.BottomPanels.Take(3).ToArray();
        var width = 515 / Math.Max(1, panels.Length);
        var x = 40;
        foreach (var panel in panels)
        {
            page.StrokeRect(x, 59, width, 86, "#BCC6D4", 0.45m);
            page.DrawText(x + 8, 131, 8, panel.Title.ToUpperInvariant(), spec.Settings.PrimaryColor);
            var y = 116;
            foreach (var line in Wrap(panel.Body ?? string.Empty, 31).Take(4))
            {
                page.DrawText(x + 8, y, 7, line, "#06132B"); y -= 9;
            }
            foreach (var field in PresentFields(panel.Fields ?? Array.Empty<ModernDocumentField>()).Take(4))
            {
                page.DrawText(x + 8, y, 7, field.Label + ": " + field.Value, "#06132B"); y -= 9;
            }
            x += width;
        }
    }

    /// <summary>
    /// Produces the same markup as RenderFormalPanel except for the class, which decides whether
    /// the context grid or the bottom grid styles it.
    /// </summary>
    private static string RenderFormalBlock(ModernDocumentCard card) => $"""
<article class="formal-block">
  <h2>{EscapeHtml(card.Title)}</h2>
  {EmphasisHtml(card.Emphasis)}
  {Paragraphs(card.Body)}
  {FieldsHtml(card.Fields)}
</article>
""";

    private static string RenderFormalPanel(ModernDocumentCard card) => $"""
<article class="panel">
  <h2>{EscapeHtml(card.Title)}</h2>
  {EmphasisHtml(card.Emphasis)}
  {Paragraphs(card.Body)}
  {FieldsHtml(card.Fields)}
</article>
""";

    /// <summary>
    /// Returns nothing when every field value is blank, so no empty grid container is written.
    /// </summary>
    private static string FieldsHtml(IReadOnlyList<ModernDocumentField> fields) =>
        PresentFields(fields ?? Array.Empty<ModernDocumentField>()).Any() ? "<div class=\"fields\">" + RenderFieldsHtml(fields ?? Array.Empty<ModernDocumentField>()) + "</div>" : string.Empty;

    private static string RenderFieldsHtml(IEnumerable<ModernDocumentField> fields) =>
        string.Join("", PresentFields(fields).Select(field => $"<span>{EscapeHtml(field.Label)}:</span><strong>{EscapeHtml(field.Value)}</strong>"));

    /// <summary>
    /// A field whose value is null, empty or whitespace is left out everywhere, along with its
    /// label.
    /// </summary>
    private static IEnumerable<ModernDocumentField> PresentFields(IEnumerable<ModernDocumentField> fields) =>
        fields.Where(field => !string.IsNullOrWhiteSpace(field.Value));

    private static string EmphasisHtml(string value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : $"<div class=\"emphasis\">{EscapeHtml(value)}</div>";

    /// <summary>
    /// Splits on "\n", trims each piece and drops empty ones, so blank lines in the body give no
    /// empty paragraphs.
    /// </summary>
    private static string Paragraphs(string value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : string.Join("", value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(line => $"<p>{EscapeHtml(line)}</p>"));

    private static string OptionalLine(string value) => string.IsNullOrWhiteSpace(value) ? string.Empty : $"<div>{EscapeHtml(value)}</div>";

    /// <summary>
    /// The "hidden" check here ignores case, while LogoPlacementClass recognises only the spellings
    /// it lists. A data URI is used as the image source; without one, the company initials appear
    /// in a bordered box.
    /// </summary>
    private static string LogoHtml(RenderParty company, InvoiceTemplateSettings settings)
    {
        if (string.Equals(settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(company.LogoDataUri))
        {
            return $"<div class=\"{LogoSlotClass(settings)}\"><img class=\"logo-img\" src=\"{EscapeHtml(company.LogoDataUri)}\" alt=\"{EscapeHtml(company.Name)} logo\"></div>";
        }

        return $"<div class=\"{LogoSlotClass(settings)}\"><div class=\"logo-mark\">{EscapeHtml(Initials(company.Name))}</div></div>";
    }

    private static string IdentityClass(InvoiceTemplateSettings settings) =>
        "identity " + LogoPlacementClass(settings);

    private static string LogoSlotClass(InvoiceTemplateSettings settings) =>
        "logo-slot " + LogoPlacementClass(settings);

    /// <summary>
    /// Any value not listed, including "top-left" or null, maps to "logo-left", which keeps the
    /// two-column identity grid; the other classes stack the logo above the name.
    /// </summary>
    private static string LogoPlacementClass(InvoiceTemplateSettings settings) => settings.LogoPlacement switch
    {
        "top-centre" or "top-center" or "TopCentre" or "TopCenter" => "logo-centre",
        "top-right" or "TopRight" => "logo-right",
        "hidden" or "Hidden" => "logo-hidden",
        _ => "logo-left"
    };

    /// <summary>
    /// Unknown sizes get the 92px default.
    /// </summary>
    private static string LogoWidth(InvoiceTemplateSettings settings) => settings.LogoSize switch
    {
        "large" or "Large" => "112px",
        "small" or "Small" => "74px",
        _ => "92px"
    };

    /// <summary>
    /// Anything other than the listed centre or left spellings aligns right, including an empty
    /// value.
    /// </summary>
    private static string TextAlign(string value) => value switch
    {
        "centre" or "center" or "Centre" or "Center" => "center",
        "left" or "Left" => "left",
        _ => "right"
    };

    private static string CssFontStack(string fontFamily)
    {
        // Double quotes, backslashes and angle brackets are removed so the family name cannot close
        // the quoted CSS string or the style element. A blank name falls back to Georgia.
        var primary = string.IsNullOrWhiteSpace(fontFamily) ? "Georgia" : fontFamily.Replace("\"", string.Empty, StringComparison.Ordinal).Replace("\\", string.Empty, StringComparison.Ordinal).Replace("<", string.Empty, StringComparison.Ordinal).Replace(">", string.Empty, StringComparison.Ordinal); return $"\"{primary}\", Georgia, \"Times New Roman\", serif";
    }

    /// <summary>
    /// Names containing Courier or Mono map to the standard PDF Courier font, and all other names
    /// map to Times-Roman.
    /// </summary>
    private static string PdfBaseFontFor(string fontFamily) =>
        fontFamily.Contains("Courier", StringComparison.OrdinalIgnoreCase) || fontFamily.Contains("Mono", StringComparison.OrdinalIgnoreCase)
            ? "Courier"
            : "Times-Roman";

    /// <summary>
    /// Gives the x of each right-aligned column's right edge. With four columns or fewer, indices
    /// 1, 2 and 3+ map to 352, 448 and 548; wider tables use five steps, so index 4 of 5 gives 496.
    /// </summary>
    private static int ColumnRight(int index, int columnCount) => columnCount <= 4
        ? (index switch { 1 => 352, 2 => 448, _ => 548 })
        : (index switch { 1 => 332, 2 => 386, 3 => 444, 4 => 496, _ => 548 });

    private static IReadOnlyList<string> Wrap(string value, int maxChars)
    {
        // Returns one empty line instead of none, so callers can always read element 0. Each
        // newline starts a new line.
        if (string.IsNullOrWhiteSpace(value)) return new[] { string.Empty };
        // Each segment is wrapped on its own, so a blank segment keeps its place as an empty line.
        if (value.Contains('\n')) return value.Split('\n').SelectMany(part => Wrap(part, maxChars)).ToArray();
        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var lines = new List<string>();
        var current = new StringBuilder();
        foreach (var word in words)
        {
            // Greedy fill by word: "alpha beta gamma" at 10 gives "alpha beta" (5+1+4 = 10, not
            // over) and then "gamma". A word longer than maxChars stays whole on its own line.
            if (current.Length > 0 && current.Length + word.Length + 1 > maxChars)
            {
                lines.Add(current.ToString());
                current.Clear();
            }

            if (current.Length > 0) current.Append(' ');
            current.Append(word);
        }

        if (current.Length > 0) lines.Add(current.ToString());
        return lines.Count == 0 ? new[] { value } : lines;
    }

    /// <summary>
    /// Takes the uppercased first letters of the first two words, so "acme widget co" gives "AW"; a
    /// name with no words gives an empty string.
    /// </summary>
    private static string Initials(string value) => string.Concat(value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(part => char.ToUpperInvariant(part[0])));

    /// <summary>
    /// The ampersand is replaced first, so the entities added by the later replacements are not
    /// escaped a second time.
    /// </summary>
    private static string EscapeHtml(string value) => value.Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal).Replace(">", "&gt;", StringComparison.Ordinal).Replace("\"", "&quot;", StringComparison.Ordinal);
}
