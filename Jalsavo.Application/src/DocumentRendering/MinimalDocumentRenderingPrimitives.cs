/*
 * Turns a minimal document spec into either a single A4 HTML page with inline CSS or a list of PDF
 * page contents drawn at fixed coordinates. The HTML path first narrows the settings through
 * MinimalSettings, builds escaped fragments for the parties, table, totals and action, and
 * interpolates them into one template. The PDF path moves a shared y cursor down each page through
 * ref parameters, and a local EnsureSpace starts a new page with the header and table header
 * repeated when a row would cross the bottom margin. Both paths share PresentFields, Wrap and
 * Initials. The public Money, Date, Quantity, Lines and Field helpers format values for callers
 * that build specs.
 */
using System.Globalization;
using System.Text;

namespace Jalsavo.Application.DocumentRendering;

internal static class MinimalDocumentRenderingPrimitives
{
    /// <summary>
    /// Money uses this fixed culture, so currency text keeps the en-AU format whatever the thread
    /// culture is.
    /// </summary>
    private static readonly CultureInfo AustralianCulture = CultureInfo.GetCultureInfo("en-AU");

    /// <summary>
    /// Each piece of spec text goes through EscapeHtml once. The prebuilt fragments
    /// (companyDetails, partyBlocks, headers, rows, watermark) are inserted as they are because
    /// they are already escaped. The $$ raw literal keeps single CSS braces literal, and only
    /// {{...}} is interpolated.
    /// </summary>
    public static string RenderHtml(MinimalDocumentSpec spec)
    {
        var settings = MinimalSettings(spec.Settings);
        // The scale is clamped and written in invariant culture so CSS always gets a dot decimal:
        // 1.3 becomes "1.14", 1.0 becomes "1" and 0.95 stays "0.95".
        var scale = Math.Clamp(settings.FontScale, 0.90m, 1.14m)
            .ToString("0.##", CultureInfo.InvariantCulture);
        // The HTML shows at most four address lines, where the PDF header shows three. Email and
        // tax number each add a line only when they are not blank.
        var companyDetails = settings.ShowCompanyDetails
            ? string.Join(string.Empty, spec.Company.AddressLines.Take(4).Select(line => "<div>" + EscapeHtml(line) + "</div>"))
              + OptionalLine(spec.Company.Email)
              + OptionalLine(spec.Company.TaxNumber)
            : string.Empty;
        var partyBlocks = string.Join(
            Environment.NewLine,
            spec.Parties.Select(RenderBlock));
        // Only the first column is left aligned. Every later header and cell gets the num class
        // for right-aligned tabular digits.
        var headers = string.Join(
            string.Empty,
            spec.Table.Headers.Select((header, index) =>
                $"<th{(index == 0 ? string.Empty : " class=\"num\"")}>{EscapeHtml(header)}</th>"));
        // Cells are emitted in row order with no padding, so each row is expected to follow the
        // header column order.
        var rows = string.Join(
            Environment.NewLine,
            spec.Table.Rows.Select(row => "<tr>" +
                string.Join(string.Empty, row.Select((cell, index) =>
                    $"<td{(index == 0 ? string.Empty : " class=\"num\"")}>{EscapeHtml(cell)}</td>")) +
                "</tr>"));
        // Both the setting and a case-insensitive "DRAFT" in spec.Watermark are required. The text
        // shown is always the literal DRAFT, not the spec value.
        var watermark = settings.ShowDraftWatermark
            && spec.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase)
                ? "<div class=\"draft-watermark\">DRAFT</div>"
                : string.Empty;

        // Every CSS font size is multiplied by --scale. The party grid clamps its column count to
        // 1–3 while all parties are rendered, so any party past the column count flows onto a
        // further grid row.
        return $$"""
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <title>{{EscapeHtml(spec.Title)}} {{EscapeHtml(spec.DocumentNumber)}}</title>
  <style>
    @page { size: A4; margin: 13mm; }
    :root {
      --scale: {{scale}};
      --primary: {{EscapeHtml(settings.PrimaryColor)}};
      --secondary: {{EscapeHtml(settings.SecondaryColor)}};
      --accent: {{EscapeHtml(settings.AccentColor)}};
    }
    * { box-sizing: border-box; }
    {{DocumentFontAssets.CssFontFaceFor(settings.FontFamily)}}
    body {
      margin: 0;
      font-family: {{CssFontStack(settings.FontFamily)}};
      color: #111111;
      background: #FFFFFF;
      font-size: calc(11px * var(--scale));
      line-height: 1.55;
    }
    .page {
      position: relative;
      min-height: 1015px;
      padding: 28px 32px 22px;
      border: 1px solid var(--secondary);
      background: #FFFFFF;
      overflow: hidden;
    }
    .draft-watermark {
      position: absolute;
      inset: 45% auto auto 27%;
      transform: rotate(-22deg);
      font-size: calc(62px * var(--scale));
      color: #111111;
      opacity: .045;
      font-weight: 900;
    }
    header {
      display: grid;
      grid-template-columns: minmax(0, 1fr) 250px;
      gap: 26px;
      align-items: start;
    }
    .identity { display: grid; grid-template-columns: auto minmax(0, 1fr); gap: 14px; align-items: start; }
    .identity.logo-centre, .identity.logo-center, .identity.logo-right, .identity.logo-hidden { display: block; }
    .logo-slot { display: flex; justify-content: flex-start; }
    .identity.logo-centre .logo-slot, .identity.logo-center .logo-slot { justify-content: center; margin-bottom: 6px; }
    .identity.logo-right .logo-slot { justify-content: flex-end; margin-bottom: 6px; }
    .logo-img { width: {{LogoWidth(settings)}}; max-height: 48px; object-fit: contain; }
    .logo-mark { width: 42px; height: 30px; display: grid; place-items: center; color: var(--primary); font-weight: 900; font-size: calc(11px * var(--scale)); }
    .company-name { margin: 0 0 4px; font-size: calc(12px * var(--scale)); font-weight: 850; color: var(--primary); }
    .company-detail { color: #333333; font-size: calc(9px * var(--scale)); }
    .doc-title { margin: 0 0 9px; color: var(--primary); text-align: {{TextAlign(settings.HeaderAlignment)}}; font-size: calc(21px * var(--scale)); line-height: 1; font-weight: 850; }
    .meta { display: grid; gap: 3px; text-align: {{TextAlign(settings.HeaderAlignment)}}; color: #111111; }
    .meta-line { font-size: calc(10px * var(--scale)); }
    .meta-line strong { font-weight: 800; }
    .party-grid {
      display: grid;
      grid-template-columns: repeat({{Math.Clamp(spec.Parties.Count, 1, 3)}}, minmax(0, 1fr));
      gap: 34px;
      margin-top: 56px;
    }
    .block h2, .action h2 { margin: 0 0 8px; font-size: calc(9px * var(--scale)); color: #111111; font-weight: 800; }
    .emphasis { margin-bottom: 3px; font-weight: 850; }
    p { margin: 0 0 3px; }
    .fields { display: grid; grid-template-columns: 96px 1fr; gap: 3px 10px; }
    .fields span { color: #555555; }
    .fields strong { font-weight: 760; }
    table { width: 100%; margin-top: 30px; border-collapse: collapse; }
    th { padding: 8px 0; border-bottom: 1px solid #D1D5DB; color: #111111; text-align: left; font-size: calc(9px * var(--scale)); font-weight: 780; }
    td { padding: 9px 0; border-bottom: 1px solid #F0F1F3; vertical-align: top; }
    .num { text-align: right; white-space: nowrap; font-variant-numeric: tabular-nums; }
    .after-table {
      display: grid;
      grid-template-columns: minmax(0, 1fr) 285px;
      gap: 28px;
      margin-top: 16px;
    }
    .totals { display: grid; gap: 7px; }
    .total-row { display: grid; grid-template-columns: 1fr auto; gap: 18px; }
    .total-row.final { margin-top: 5px; padding-top: 10px; border-top: 1px solid #111111; font-size: calc(13px * var(--scale)); font-weight: 850; }
    .action {
      margin-top: 32px;
      padding-top: 18px;
      border-top: 1px solid #E5E7EB;
    }
    .action-grid {
      display: grid;
      grid-template-columns: minmax(0, 1fr) auto;
      gap: 28px;
      align-items: end;
    }
    .signature-line { display: inline-block; min-width: 124px; border-top: 1px solid #D1D5DB; padding-top: 6px; margin-left: 18px; color: #555555; font-size: calc(9px * var(--scale)); }
    footer {
      position: absolute;
      left: 32px;
      right: 32px;
      bottom: 18px;
      color: #6B7280;
      font-size: calc(8.5px * var(--scale));
      display: flex;
      justify-content: space-between;
      gap: 20px;
    }
    footer strong { color: var(--accent); font-weight: 700; }
    .template-note { color: #9CA3AF; }
  </style>
</head>
<body>
  <div class="page minimal-document" data-template="{{EscapeHtml(spec.TemplateId)}}" data-template-version="{{spec.TemplateVersion}}">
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
        <div class="meta">{{RenderMeta(spec.DocumentNumber, spec.Metadata)}}</div>
      </section>
    </header>
    <section class="party-grid">{{partyBlocks}}</section>
    <table>
      <thead><tr>{{headers}}</tr></thead>
      <tbody>{{rows}}</tbody>
    </table>
    <section class="after-table">
      <div></div>
      <aside class="totals">{{RenderTotals(spec.Totals)}}</aside>
    </section>
    <section class="action">
      <div class="action-grid">
        <article>{{RenderBlockInner(spec.Action)}}</article>
        {{SignatureHtml(spec.Action)}}
      </div>
    </section>
    <footer><span>{{EscapeHtml(spec.Disclaimer)}} <span class="template-note">Template {{EscapeHtml(spec.TemplateId)}} v{{spec.TemplateVersion}}</span></span><strong>{{EscapeHtml(spec.FooterText)}}</strong></footer>
  </div>
</body>
</html>
""";
    }

    /// <summary>
    /// y is measured in points and decreases down the page. Each page starts at 802, inside the
    /// border rectangle drawn from 24 to 816. The local functions capture page and y, so every
    /// drawing call after a page break targets the new page.
    /// </summary>
    public static IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(MinimalDocumentSpec spec)
    {
        var pages = new List<InvoiceDocumentRenderer.PdfPageContent>();
        // The first NewPage call below assigns this before anything draws.
        InvoiceDocumentRenderer.PdfPageContent page = null!;
        var y = 0;

        // The header is redrawn on every page. repeatTable is false only for the first page,
        // because the parties must sit between the header and the table there.
        void NewPage(bool repeatTable)
        {
            page = new InvoiceDocumentRenderer.PdfPageContent(PdfBaseFontFor(spec.Settings.FontFamily));
            pages.Add(page);
            y = 802;
            page.StrokeRect(18, 24, 559, 792, "#E5E7EB", 0.35m);
            DrawHeader(page, spec, ref y);
            if (repeatTable)
            {
                DrawTableHeader(page, spec.Table, ref y);
            }
        }

        // This keeps a 130-point bottom margin for the footer. With y at 150, a 20-point row fits
        // (150 - 20 = 130), but a 29-point row draws the footer on the current page and moves to a
        // fresh one.
        void EnsureSpace(int required)
        {
            if (y - required >= 130)
            {
                return;
            }

            DrawFooter(page, spec);
            NewPage(repeatTable: true);
        }

        // The first page runs header, parties, then the table header. Later pages get the header
        // and table header from NewPage.
        NewPage(repeatTable: false);
        DrawParties(page, spec, ref y);
        DrawTableHeader(page, spec.Table, ref y);
        foreach (var row in spec.Table.Rows)
        {
            // Only the first cell wraps, at 58 characters. The other cells stay one line each. An
            // empty row uses an empty string, and Wrap always returns at least one line, so
            // lines[0] is safe.
            var lines = Wrap(row.FirstOrDefault() ?? string.Empty, 58);
            // The height is 9 points per line plus 9, with a floor of 20: one or two lines give 20
            // and three lines give 36.
            var rowHeight = Math.Max(20, 9 + lines.Count * 9);
            EnsureSpace(rowHeight);
            // The first line uses size 8 and the continuation lines size 7, each 9 points lower.
            page.DrawText(40, y, 8, lines[0], "#111111");
            for (var i = 1; i < lines.Count; i++)
            {
                page.DrawText(40, y - i * 9, 7, lines[i], "#111111");
            }

            for (var column = 1; column < row.Count; column++)
            {
                page.DrawTextRight(ColumnRight(column, row.Count), y, 7, row[column], "#111111");
            }

            // The separator sits 6 points above the row's bottom edge, inside the space the row
            // reserved.
            page.DrawLine(40, y - rowHeight + 6, 555, y - rowHeight + 6, "#F0F1F3", 0.3m);
            y -= rowHeight;
        }

        // This reserves the full margin again for totals and action. If it does not fit, they move
        // to a new page that repeats the table header.
        EnsureSpace(130);
        y -= 10;
        DrawTotals(page, spec, ref y);
        DrawAction(page, spec, ref y);
        // Only the last page gets its footer here. Earlier pages got theirs from EnsureSpace
        // before the break.
        DrawFooter(page, spec);
        return pages;
    }

    public static ModernDocumentField Field(string label, string value) => new(label, value);

    /// <summary>
    /// The amount is formatted with en-AU currency rules, and any code other than AUD
    /// (case-insensitive) is appended. For example, 12.5 with "USD" gives "$12.50 USD", while with
    /// "aud" it gives "$12.50".
    /// </summary>
    public static string Money(decimal amount, string currencyCode)
    {
        var formatted = amount.ToString("C", AustralianCulture);
        return string.Equals(currencyCode, "AUD", StringComparison.OrdinalIgnoreCase)
            ? formatted
            : formatted + " " + currencyCode;
    }

    /// <summary>
    /// The result has a two-digit day, an abbreviated English month name and a four-digit year,
    /// independent of the current culture.
    /// </summary>
    public static string Date(DateOnly value) => value.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Up to two decimals are kept and trailing zeros are dropped: 2.50 gives "2.5" and 3 gives
    /// "3".
    /// </summary>
    public static string Quantity(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null, empty and whitespace entries are dropped and the rest trimmed. The "\n" separator is
    /// what Paragraphs and Wrap later split on.
    /// </summary>
    public static string Lines(params string[] lines) => string.Join(
        "\n",
        lines.Where(line => !string.IsNullOrWhiteSpace(line)).Select(line => line.Trim()));

    /// <summary>
    /// The record `with` returns a modified copy and leaves the input settings unchanged. Because
    /// LogoSize is forced to "small", LogoWidth falls to its default 42px for HTML output.
    /// </summary>
    public static InvoiceTemplateSettings MinimalSettings(InvoiceTemplateSettings settings) => settings with
    {
        ShowLineItemAccount = false,
        ShowLineItemTax = false,
        ShowLineItemDiscount = false,
        TaxDisplayMode = "summary-only",
        LogoSize = "small",
        LayoutDensity = "spacious",
    };

    /// <summary>
    /// The header always uses 118 points, whatever it contains. A logo image is drawn from the data
    /// URI when one can be created. Otherwise initials appear, unless the placement is "hidden"
    /// (case-insensitive).
    /// </summary>
    private static void DrawHeader(InvoiceDocumentRenderer.PdfPageContent page, MinimalDocumentSpec spec, ref int y)
    {
        var hasLogo = !string.Equals(spec.Settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase);
        if (hasLogo &&
            InvoiceDocumentRenderer.TryCreatePdfImage(spec.Company.LogoDataUri, out var image))
        {
            page.DrawImage(image, 40, y - 34, 38, 28);
        }
        else if (hasLogo)
        {
            page.DrawText(40, y - 18, 10, Initials(spec.Company.Name), "#111111");
        }

        // The company name sits at y - 42, under the 28-point logo area, and the address lines
        // follow at 8-point steps.
        page.DrawText(40, y - 42, 9, spec.Company.Name, "#111111");
        var detailY = y - 56;
        foreach (var line in spec.Company.AddressLines.Take(3))
        {
            page.DrawText(40, detailY, 6, line, "#333333");
            detailY -= 8;
        }

        if (!string.IsNullOrWhiteSpace(spec.Company.TaxNumber))
        {
            page.DrawText(40, detailY, 6, spec.Company.TaxNumber, "#333333");
        }

        // The title, document number and up to five non-blank metadata fields are right-aligned to
        // the 555 right edge, 10 points apart.
        page.DrawTextRight(555, y - 12, 17, spec.Title, "#111111");
        page.DrawTextRight(555, y - 32, 7, spec.DocumentNumber, "#111111");
        var metaY = y - 46;
        foreach (var field in PresentFields(spec.Metadata).Take(5))
        {
            page.DrawTextRight(555, metaY, 7, field.Label + ": " + field.Value, "#111111");
            metaY -= 10;
        }

        y -= 118;
    }

    /// <summary>
    /// Up to three columns share a 515-point width by integer division: two parties get 257 each
    /// and three get 171. Parties past the third are not drawn in the PDF.
    /// </summary>
    private static void DrawParties(InvoiceDocumentRenderer.PdfPageContent page, MinimalDocumentSpec spec, ref int y)
    {
        var columns = Math.Clamp(spec.Parties.Count, 1, 3);
        var width = 515 / columns;
        var x = 40;
        foreach (var block in spec.Parties.Take(columns))
        {
            page.DrawText(x, y, 7, block.Title, "#111111");
            var lineY = y - 14;
            if (!string.IsNullOrWhiteSpace(block.Emphasis))
            {
                page.DrawText(x, lineY, 8, block.Emphasis!, "#111111");
                lineY -= 10;
            }

            // The body wraps at 34 characters and is capped at five lines. Up to three non-blank
            // fields follow, and emphasis appears only when present.
            foreach (var line in Wrap(block.Body ?? string.Empty, 34).Take(5))
            {
                page.DrawText(x, lineY, 7, line, "#111111");
                lineY -= 9;
            }

            foreach (var field in PresentFields(block.Fields ?? Array.Empty<ModernDocumentField>()).Take(3))
            {
                page.DrawText(x, lineY, 7, field.Label + ": " + field.Value, "#111111");
                lineY -= 9;
            }

            x += width;
        }

        // The section always advances 92 points, whatever the blocks actually used.
        y -= 92;
    }

    /// <summary>
    /// This expects at least one header, because Headers[0] is read directly. It uses 34 points in
    /// total: a rule, the labels, then a second rule.
    /// </summary>
    private static void DrawTableHeader(InvoiceDocumentRenderer.PdfPageContent page, ModernDocumentTable table, ref int y)
    {
        page.DrawLine(40, y, 555, y, "#D1D5DB", 0.4m);
        y -= 12;
        page.DrawText(40, y, 7, table.Headers[0], "#111111");
        for (var column = 1; column < table.Headers.Count; column++)
        {
            page.DrawTextRight(ColumnRight(column, table.Headers.Count), y, 7, table.Headers[column], "#111111");
        }

        y -= 10;
        page.DrawLine(40, y, 555, y, "#D1D5DB", 0.4m);
        y -= 12;
    }

    /// <summary>
    /// Only fields with a value are drawn. The field equal to the last present one gets a rule 8
    /// points above it, size 9 text and a 16-point step. The others use size 7 and 12 points.
    /// </summary>
    private static void DrawTotals(InvoiceDocumentRenderer.PdfPageContent page, MinimalDocumentSpec spec, ref int y)
    {
        foreach (var field in PresentFields(spec.Totals))
        {
            var final = field == PresentFields(spec.Totals).Last();
            if (final)
            {
                page.DrawLine(390, y + 8, 555, y + 8, "#111111", 0.45m);
            }

            page.DrawText(390, y, final ? 9 : 7, field.Label, "#111111");
            page.DrawTextRight(555, y, final ? 9 : 7, field.Value, "#111111");
            y -= final ? 16 : 12;
        }
    }

    /// <summary>
    /// The body wraps at 84 characters, capped at four lines, then up to four fields are printed as
    /// "label: value". The HTML instead shows these fields both in the block and as signature
    /// lines.
    /// </summary>
    private static void DrawAction(InvoiceDocumentRenderer.PdfPageContent page, MinimalDocumentSpec spec, ref int y)
    {
        y -= 8;
        page.DrawLine(40, y, 555, y, "#E5E7EB", 0.35m);
        y -= 16;
        page.DrawText(40, y, 7, spec.Action.Title, "#111111");
        y -= 11;
        foreach (var line in Wrap(spec.Action.Body ?? string.Empty, 84).Take(4))
        {
            page.DrawText(40, y, 7, line, "#111111");
            y -= 9;
        }

        foreach (var field in PresentFields(spec.Action.Fields ?? Array.Empty<ModernDocumentField>()).Take(4))
        {
            page.DrawText(40, y, 7, field.Label + ": " + field.Value, "#111111");
            y -= 9;
        }
    }

    /// <summary>
    /// The footer always sits at y = 42, below the 130-point margin that EnsureSpace keeps free.
    /// </summary>
    private static void DrawFooter(InvoiceDocumentRenderer.PdfPageContent page, MinimalDocumentSpec spec)
    {
        page.DrawText(40, 42, 6, spec.Disclaimer, "#6B7280");
        page.DrawTextRight(555, 42, 7, spec.FooterText, "#111111");
    }

    /// <summary>
    /// The document number goes first as an unlabelled field, so it renders bold on its own. It
    /// bypasses PresentFields, so a blank number still emits a meta line.
    /// </summary>
    private static string RenderMeta(string documentNumber, IEnumerable<ModernDocumentField> fields)
    {
        var values = new[] { new ModernDocumentField(string.Empty, documentNumber) }
            .Concat(PresentFields(fields));
        return string.Join(
            string.Empty,
            values.Select(field => string.IsNullOrWhiteSpace(field.Label)
                ? "<div class=\"meta-line\"><strong>" + EscapeHtml(field.Value) + "</strong></div>"
                : $"<div class=\"meta-line\">{EscapeHtml(field.Label)} <strong>{EscapeHtml(field.Value)}</strong></div>"));
    }

    private static string RenderBlock(ModernDocumentCard block)
        => "<article class=\"block\">" + RenderBlockInner(block) + "</article>";

    /// <summary>
    /// Emphasis, paragraphs and fields each render as empty text when absent, so a block with only
    /// a title is just its h2.
    /// </summary>
    private static string RenderBlockInner(ModernDocumentCard block)
        => $"""
  <h2>{EscapeHtml(block.Title)}</h2>
  {EmphasisHtml(block.Emphasis)}
  {Paragraphs(block.Body)}
  {FieldsHtml(block.Fields)}
""";

    /// <summary>
    /// Each present action field becomes one signature line showing only its label. The value is
    /// not shown, and no wrapper is emitted when there are no fields.
    /// </summary>
    private static string SignatureHtml(ModernDocumentCard action)
    {
        var fields = PresentFields(action.Fields ?? Array.Empty<ModernDocumentField>()).ToArray();
        return fields.Length == 0
            ? string.Empty
            : "<div>" + string.Join(
                string.Empty,
                fields.Select(field => "<span class=\"signature-line\">" + EscapeHtml(field.Label) + "</span>")) + "</div>";
    }

    /// <summary>
    /// The field equal to the last present one gets the final class, which adds the top rule and
    /// larger bold text.
    /// </summary>
    private static string RenderTotals(IEnumerable<ModernDocumentField> totals)
    {
        var present = PresentFields(totals).ToArray();
        return string.Join(
            string.Empty,
            present.Select(field => $"<div class=\"total-row{(field == present.Last() ? " final" : string.Empty)}\"><span>{EscapeHtml(field.Label)}</span><strong>{EscapeHtml(field.Value)}</strong></div>"));
    }

    /// <summary>
    /// Null fields count as empty, and the grid wrapper appears only when at least one field has a
    /// value.
    /// </summary>
    private static string FieldsHtml(IReadOnlyList<ModernDocumentField> fields)
        => PresentFields(fields ?? Array.Empty<ModernDocumentField>()).Any()
            ? "<div class=\"fields\">" + RenderFieldsHtml(fields ?? Array.Empty<ModernDocumentField>()) + "</div>"
            : string.Empty;

    private static string RenderFieldsHtml(IEnumerable<ModernDocumentField> fields)
        => string.Join(
            string.Empty,
            PresentFields(fields).Select(field => $"<span>{EscapeHtml(field.Label)}</span><strong>{EscapeHtml(field.Value)}</strong>"));

    /// <summary>
    /// A field is kept when its Value is not blank. Its Label may still be empty.
    /// </summary>
    private static IEnumerable<ModernDocumentField> PresentFields(IEnumerable<ModernDocumentField> fields)
        => fields.Where(field => !string.IsNullOrWhiteSpace(field.Value));

    private static string EmphasisHtml(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : "<div class=\"emphasis\">" + EscapeHtml(value) + "</div>";

    /// <summary>
    /// Lines split on '\n' are trimmed, blank ones are dropped, and each remaining line becomes one
    /// paragraph.
    /// </summary>
    private static string Paragraphs(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : string.Join(
                string.Empty,
                value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(line => "<p>" + EscapeHtml(line) + "</p>"));

    private static string OptionalLine(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : "<div>" + EscapeHtml(value) + "</div>";

    /// <summary>
    /// "hidden" in any casing gives no logo. With no data URI, the company initials stand in.
    /// Otherwise the data URI is escaped into the img src.
    /// </summary>
    private static string LogoHtml(RenderParty company, InvoiceTemplateSettings settings)
    {
        if (string.Equals(settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return string.IsNullOrWhiteSpace(company.LogoDataUri)
            ? $"<div class=\"{LogoSlotClass(settings)}\"><div class=\"logo-mark\">{EscapeHtml(Initials(company.Name))}</div></div>"
            : $"<div class=\"{LogoSlotClass(settings)}\"><img class=\"logo-img\" src=\"{EscapeHtml(company.LogoDataUri)}\" alt=\"{EscapeHtml(company.Name)} logo\"></div>";
    }

    private static string IdentityClass(InvoiceTemplateSettings settings)
        => "identity " + LogoPlacementClass(settings);

    private static string LogoSlotClass(InvoiceTemplateSettings settings)
        => "logo-slot " + LogoPlacementClass(settings);

    /// <summary>
    /// Matching is exact-case for the listed spellings only. Anything else, including null, gives
    /// logo-left.
    /// </summary>
    private static string LogoPlacementClass(InvoiceTemplateSettings settings)
        => settings.LogoPlacement switch
        {
            "top-centre" or "top-center" or "TopCentre" or "TopCenter" => "logo-centre",
            "top-right" or "TopRight" => "logo-right",
            "hidden" or "Hidden" => "logo-hidden",
            _ => "logo-left",
        };

    private static string LogoWidth(InvoiceTemplateSettings settings)
        => settings.LogoSize switch
        {
            "large" or "Large" => "58px",
            "medium" or "Medium" => "50px",
            _ => "42px",
        };

    /// <summary>
    /// Any value outside the listed spellings, including null, aligns right.
    /// </summary>
    private static string TextAlign(string? value)
        => value switch
        {
            "centre" or "center" or "Centre" or "Center" => "center",
            "left" or "Left" => "left",
            _ => "right",
        };

    private static string CssFontStack(string fontFamily)
    {
        // Quotes, backslashes, angle brackets, semicolons, braces and control characters are removed
        // so the name cannot close the quoted CSS font string or the style block. A blank
        // name falls back to Helvetica.
        var clean = string.IsNullOrWhiteSpace(fontFamily) ? "Helvetica" : new string(fontFamily.Where(c => c is not ('"' or '\\' or '<' or '>' or ';' or '{' or '}') && !char.IsControl(c)).ToArray());
        // The cleaned name is quoted and tried first, ahead of the fixed fallback fonts.
        return $"\"{clean}\", \"Avenir Next\", Helvetica, Arial, sans-serif";
    }

    /// <summary>
    /// The family is mapped by substring to one of three standard PDF base fonts. Courier is
    /// checked first, so a name containing both "Times" and "Mono" gives Courier.
    /// </summary>
    private static string PdfBaseFontFor(string fontFamily)
    {
        if (fontFamily.Contains("Courier", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("Mono", StringComparison.OrdinalIgnoreCase))
        {
            return "Courier";
        }

        return fontFamily.Contains("Times", StringComparison.OrdinalIgnoreCase) ||
               fontFamily.Contains("Georgia", StringComparison.OrdinalIgnoreCase)
            ? "Times-Roman"
            : "Helvetica";
    }

    /// <summary>
    /// These are right edges for the numeric columns. With up to four columns, 1 maps to 360, 2 to
    /// 455 and later columns to 555. With five or more, the edges are 300, 380, 465, then 555.
    /// </summary>
    private static int ColumnRight(int index, int columnCount)
        => columnCount <= 4
            ? index switch { 1 => 360, 2 => 455, _ => 555 }
            : index switch { 1 => 300, 2 => 380, 3 => 465, _ => 555 };

    /// <summary>
    /// This splits on spaces, and each newline starts a new line. A single word longer than
    /// maxChars is kept whole on its own line rather than broken.
    /// </summary>
    private static IReadOnlyList<string> Wrap(string value, int maxChars)
    {
        // Blank input returns one empty line, which lets callers index lines[0] without a check.
        if (string.IsNullOrWhiteSpace(value))
        {
            return [string.Empty];
        }

        // Each newline-separated part is wrapped on its own. A blank part yields an empty line, so
        // blank lines are kept.
        if (value.Contains('\n')) return value.Split('\n').SelectMany(part => Wrap(part, maxChars)).ToArray();

        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var lines = new List<string>();
        var current = new StringBuilder();
        foreach (var word in words)
        {
            // This is greedy filling: the current line is flushed when adding a space and the next
            // word would exceed maxChars. With maxChars 10, "alpha beta gamma" gives "alpha beta"
            // (exactly 10), then "gamma".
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
    /// The initials are the uppercased first characters of the first two space-separated words:
    /// "acme trading co" gives "AT", and an empty name gives an empty string.
    /// </summary>
    private static string Initials(string value)
        => string.Concat(value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(part => char.ToUpperInvariant(part[0])));

    /// <summary>
    /// "&amp;" is replaced first so the entities added afterwards are not escaped a second time.
    /// Double quotes are escaped because every attribute in this file is double-quoted.
    /// </summary>
    private static string EscapeHtml(string value)
        => value.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
}
