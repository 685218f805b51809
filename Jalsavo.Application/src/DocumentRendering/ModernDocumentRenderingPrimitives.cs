/*
 * Turns one ModernDocumentSpec into either a complete A4 HTML page with inline CSS or a list of
 * PDF page contents. The two paths share the settings-driven helpers (font scale, logo placement
 * and size, field filtering, escaping, initials), so both outputs follow the same template
 * choices. The PDF path lays content out with a y cursor that starts near the top of each page and
 * moves down. Local functions that share that cursor start a new page when space runs out, and
 * they redraw the header and table header on each new page. The public formatting helpers (Money,
 * Date, Quantity, TaxLabel, Lines) build the strings that go into a spec, and the renderers print
 * those strings without changing them.
 */
using System.Globalization;
using System.Text;

namespace Jalsavo.Application.DocumentRendering;

internal static class ModernDocumentRenderingPrimitives
{
    /// <summary>
    /// Used only by Money, so currency symbols and group separators follow en-AU whatever the
    /// thread culture is.
    /// </summary>
    private static readonly CultureInfo AustralianCulture = CultureInfo.GetCultureInfo("en-AU");

    /// <summary>
    /// Builds the HTML in two stages. First it prepares fragments that need loops or conditions
    /// (cards, table rows, company details, watermark). Then it puts them into one raw template
    /// string. Every user-supplied value goes through EscapeHtml before it is inserted.
    /// </summary>
    public static string RenderHtml(ModernDocumentSpec spec)
    {
        var settings = spec.Settings;
        // Capped to the range 0.75 to 1.35 and written with the invariant culture, so the CSS
        // custom property always gets a dot decimal. For example, a scale of 1.1 becomes "1.1",
        // never "1,1".
        var fontScale = ClampedFontScale(settings);
        var cssScale = fontScale.ToString("0.##", CultureInfo.InvariantCulture);
        // Only these exact spellings select compact or spacious padding. Any other value,
        // including other casings, gets the 14px default.
        var tableCellPadding = settings.LayoutDensity switch
        {
            "compact" or "Compact" => "10px 12px",
            "spacious" or "Spacious" => "18px 16px",
            _ => "14px 14px"
        };
        // The draft banner always shows the literal text "DRAFT". It needs both the setting and a
        // Watermark value containing that word in any case.
        var watermark = settings.ShowDraftWatermark && spec.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase)
            ? "<div class=\"draft-watermark\">DRAFT</div>"
            : string.Empty;
        var leadCards = string.Join(Environment.NewLine, spec.LeadCards.Select(RenderCardHtml));
        var footerCards = string.Join(Environment.NewLine, spec.FooterCards.Select(RenderCardHtml));
        var tableHeaders = string.Join(string.Empty, spec.Table.Headers.Select(header => $"<th>{EscapeHtml(header)}</th>"));
        // The first cell of each row is left plain. Every later cell gets the "num" class, which
        // the CSS right-aligns and keeps from wrapping.
        var tableRows = string.Join(Environment.NewLine, spec.Table.Rows.Select(row =>
            "<tr>" + string.Join(string.Empty, row.Select((cell, index) => $"<td{(index == 0 ? string.Empty : " class=\"num\"")}>{EscapeHtml(cell)}</td>")) + "</tr>"));
        // HTML shows every address line plus the email and tax number when they are not blank. The
        // PDF header shows at most three address lines and neither of the other two.
        var companyDetails = settings.ShowCompanyDetails
            ? string.Join(string.Empty, spec.Company.AddressLines.Select(line => $"<div>{EscapeHtml(line)}</div>")) +
              OptionalLine(spec.Company.Email) +
              OptionalLine(spec.Company.TaxNumber)
            : string.Empty;

        // With a double-dollar raw literal, single braces stay literal CSS and only {{...}}
        // interpolates. CssScaledPx fills many font sizes with calc() against the --scale variable
        // set just below, so one value resizes all scaled text.
        return $$"""
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <title>{{EscapeHtml(spec.Title)}} {{EscapeHtml(spec.DocumentNumber)}}</title>
  <style>
    @page { size: A4; margin: 12mm; }
    :root { --scale: {{cssScale}}; }
    * { box-sizing: border-box; }
    {{DocumentFontAssets.CssFontFaceFor(settings.FontFamily)}}
    body {
      margin: 0;
      font-family: {{CssFontFamilyStack(settings.FontFamily)}};
      color: #071126;
      background: #FFFFFF;
      font-size: calc(12px * var(--scale));
    }
    .page {
      position: relative;
      min-height: 1010px;
      padding: 34px 36px 28px;
      border: 1px solid #D6DEE9;
      overflow: hidden;
    }
    .page::after {
      content: "";
      position: absolute;
      right: -34px;
      bottom: -38px;
      width: 190px;
      height: 190px;
      background: {{EscapeHtml(settings.SecondaryColor)}};
      border-radius: 999px 0 0 0;
      opacity: .8;
      z-index: 0;
    }
    .page > * { position: relative; z-index: 1; }
    .header {
      display: grid;
      grid-template-columns: minmax(0,1fr) 340px;
      gap: 34px;
      align-items: start;
      padding-bottom: 24px;
      border-bottom: 1px solid #D7E1EC;
    }
    .identity {
      display: grid;
      grid-template-columns: auto minmax(0,1fr);
      gap: 20px;
      align-items: start;
    }
    .identity.logo-centre, .identity.logo-center, .identity.logo-right, .identity.logo-hidden { display: block; }
    .logo-slot { display: flex; justify-content: flex-start; }
    .identity.logo-centre .logo-slot, .identity.logo-center .logo-slot { justify-content: center; margin-bottom: 10px; }
    .identity.logo-right .logo-slot { justify-content: flex-end; margin-bottom: 10px; }
    .logo-img { max-width: {{LogoWidth(settings)}}; max-height: 92px; object-fit: contain; }
    .logo-mark {
      width: 76px;
      height: 76px;
      display: grid;
      place-items: center;
      border-radius: 22px;
      color: {{EscapeHtml(settings.PrimaryColor)}};
      background: {{EscapeHtml(settings.SecondaryColor)}};
      font-weight: 900;
      font-size: {{CssScaledPx(20)}};
    }
    .company-name { color: {{EscapeHtml(settings.PrimaryColor)}}; font-size: {{CssScaledPx(25)}}; font-weight: 850; margin: 0 0 8px; }
    .company-detail { color: #3D4B63; line-height: 1.55; }
    .title { margin: 0 0 14px; color: {{EscapeHtml(settings.PrimaryColor)}}; font-size: {{CssScaledPx(35)}}; font-weight: 900; text-align: {{TextAlign(settings.HeaderAlignment)}}; letter-spacing: 0; }
    .meta-card {
      padding-left: 26px;
      border-left: 1px solid #C8D5E3;
    }
    .meta-grid { display: grid; grid-template-columns: 140px 1fr; gap: 8px 18px; align-items: center; }
    .meta-grid span:nth-child(odd) { color: #42516A; }
    .meta-grid strong { color: #071126; font-weight: 800; }
    .pill {
      display: inline-flex;
      align-items: center;
      width: fit-content;
      min-height: 22px;
      padding: 4px 10px;
      border-radius: 999px;
      background: {{EscapeHtml(settings.SecondaryColor)}};
      color: {{EscapeHtml(settings.PrimaryColor)}};
      font-weight: 850;
      font-size: {{CssScaledPx(11)}};
    }
    .lead {
      display: grid;
      grid-template-columns: repeat(2, minmax(0, 1fr)) 360px;
      gap: 18px;
      margin-top: 26px;
      align-items: stretch;
    }
    .card {
      border: 1px solid #D7E1EC;
      border-radius: 8px;
      padding: 20px 22px;
      background: #FFFFFF;
      min-height: 126px;
      box-shadow: 0 10px 28px rgba(7,17,38,.035);
    }
    .card h2 {
      margin: 0 0 12px;
      color: {{EscapeHtml(settings.PrimaryColor)}};
      font-size: {{CssScaledPx(13)}};
      font-weight: 900;
      text-transform: uppercase;
    }
    .card p { margin: 0 0 9px; line-height: 1.55; }
    .card .emphasis { color: {{EscapeHtml(settings.AccentColor)}}; font-weight: 900; font-size: {{CssScaledPx(18)}}; margin-bottom: 8px; }
    .field-grid { display: grid; grid-template-columns: 132px 1fr; gap: 7px 12px; line-height: 1.4; }
    .field-grid span:nth-child(odd) { color: #42516A; }
    .field-grid strong { color: #071126; font-weight: 800; }
    .hero {
      border-radius: 8px;
      overflow: hidden;
      border: 1px solid #ADC5DF;
      background: #FFFFFF;
      min-height: 156px;
    }
    .hero-head {
      padding: 22px 18px 20px;
      background: {{EscapeHtml(settings.PrimaryColor)}};
      color: #FFFFFF;
      text-align: center;
    }
    .hero-head .label { font-size: {{CssScaledPx(13)}}; font-weight: 900; text-transform: uppercase; opacity: .94; }
    .hero-head .amount { display: block; margin-top: 7px; font-size: {{CssScaledPx(30)}}; font-weight: 900; }
    .hero-row { display: flex; justify-content: space-between; gap: 14px; padding: 13px 18px; border-top: 1px solid #D7E1EC; }
    .hero-row strong { color: {{EscapeHtml(settings.PrimaryColor)}}; }
    table { width: 100%; border-collapse: separate; border-spacing: 0; margin-top: 24px; border: 1px solid #D7E1EC; border-radius: 8px; overflow: hidden; }
    th { background: {{EscapeHtml(settings.PrimaryColor)}}; color: #FFFFFF; text-align: left; padding: 12px 14px; font-size: {{CssScaledPx(11)}}; text-transform: uppercase; }
    td { border-top: 1px solid #E2E8F0; padding: {{tableCellPadding}}; vertical-align: top; line-height: 1.35; }
    td:first-child { font-weight: 700; }
    .num { text-align: right; white-space: nowrap; }
    .after-table {
      display: grid;
      grid-template-columns: minmax(0, 1fr) 360px;
      gap: 24px;
      margin-top: 22px;
      align-items: start;
    }
    .totals {
      border: 1px solid #D7E1EC;
      border-radius: 8px;
      overflow: hidden;
      background: #FFFFFF;
    }
    .totals h2 { margin: 0; padding: 15px 18px; background: {{EscapeHtml(settings.SecondaryColor)}}; color: {{EscapeHtml(settings.PrimaryColor)}}; font-size: {{CssScaledPx(13)}}; text-transform: uppercase; }
    .totals .field-grid { padding: 16px 18px; grid-template-columns: 1fr auto; }
    .totals .field-grid strong:last-child { color: {{EscapeHtml(settings.AccentColor)}}; font-size: {{CssScaledPx(17)}}; }
    .footer-cards {
      display: grid;
      grid-template-columns: repeat(3, minmax(0, 1fr));
      gap: 18px;
      margin-top: 26px;
    }
    footer {
      margin-top: 24px;
      padding-top: 14px;
      border-top: 1px solid #BFD0E4;
      color: #607089;
      text-align: center;
      font-size: {{CssScaledPx(11)}};
      line-height: 1.5;
    }
    footer strong { display: block; color: {{EscapeHtml(settings.PrimaryColor)}}; margin-top: 4px; }
    .draft-watermark { position: absolute; inset: 44% auto auto 23%; transform: rotate(-22deg); font-size: {{CssScaledPx(78)}}; color: #B45309; opacity: .08; font-weight: 900; pointer-events: none; }
  </style>
</head>
<body>
  <div class="page">
    {{watermark}}
    <header class="header">
      <section class="{{IdentityClass(settings)}}">
        {{LogoHtml(spec.Company, settings)}}
        <div>
          <h1 class="company-name">{{EscapeHtml(spec.Company.Name)}}</h1>
          <div class="company-detail">{{companyDetails}}</div>
        </div>
      </section>
      <section class="meta-card">
        <h1 class="title">{{EscapeHtml(spec.Title)}}</h1>
        <div class="meta-grid">
          {{RenderFieldsHtml(spec.Metadata)}}
          <span>Status:</span><strong><span class="pill">{{EscapeHtml(spec.Status)}}</span></strong>
        </div>
      </section>
    </header>
    <section class="lead">
      {{leadCards}}
      {{RenderHeroHtml(spec.Hero)}}
    </section>
    <table>
      <thead><tr>{{tableHeaders}}</tr></thead>
      <tbody>{{tableRows}}</tbody>
    </table>
    <section class="after-table">
      <div></div>
      {{RenderTotalsHtml(spec.Totals)}}
    </section>
    <section class="footer-cards">{{footerCards}}</section>
    <footer>
      {{EscapeHtml(spec.Disclaimer)}}<br>
      Template {{EscapeHtml(spec.TemplateId)}} v{{spec.TemplateVersion}}.
      <strong>{{EscapeHtml(spec.FooterText)}}</strong>
    </footer>
  </div>
</body>
</html>
""";
    }

    /// <summary>
    /// Produces one PdfPageContent per page. Coordinates have their origin at the bottom left, and
    /// y grows upward. The page frame spans 24 to 816, and the cursor starts at 802 and counts down
    /// as content is drawn.
    /// </summary>
    public static IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(ModernDocumentSpec spec)
    {
        var primary = spec.Settings.PrimaryColor;
        var secondary = spec.Settings.SecondaryColor;
        var accent = spec.Settings.AccentColor;
        var pages = new List<InvoiceDocumentRenderer.PdfPageContent>();
        // Assigned by the first NewPage call before any drawing, so it is never used while null.
        InvoiceDocumentRenderer.PdfPageContent page = null!;
        var y = 0;
        var typography = ModernPdfTypography.For(spec.Settings);

        // A closure over page, pages and y. Every page break replaces the page that later drawing
        // calls write to, and it resets the shared cursor.
        void NewPage(bool repeatTable)
        {
            page = new InvoiceDocumentRenderer.PdfPageContent(PdfBaseFontFor(spec.Settings.FontFamily));
            pages.Add(page);
            y = 802;
            // The outer frame and a filled block in the bottom-right corner are redrawn on every
            // page. Together they echo the HTML page border and corner decoration.
            page.StrokeRect(18, 24, 559, 792, "#D6DEE9", .6m);
            page.FillRect(500, 24, 77, 72, secondary);
            if (spec.Settings.ShowDraftWatermark && spec.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase))
                page.DrawTextCentered(300, 420, typography.Watermark, "DRAFT", "#F7E9CF");
            DrawPdfHeader(page, spec, typography, primary, secondary, ref y);
            if (repeatTable)
            {
                // On continuation pages only, a 14-point gap separates the repeated header from
                // the repeated table column band.
                y -= 14;
                DrawPdfTableHeader(page, spec.Table.Headers, typography, primary, ref y);
            }
        }

        // The 112-point floor keeps body content clear of the footer area. For example, with y at
        // 150 and a 42-point row, 150 - 42 = 108 < 112, so a new page starts first.
        void EnsureSpace(int required)
        {
            if (y - required < 112)
                NewPage(true);
        }

        // The first page skips the repeated table header because the lead cards come between the
        // page header and the table.
        NewPage(false);
        DrawPdfLead(page, spec, typography, primary, secondary, accent, ref y);
        y -= 18;
        DrawPdfTableHeader(page, spec.Table.Headers, typography, primary, ref y);
        foreach (var row in spec.Table.Rows)
        {
            // An empty row yields an empty description. Wrap then returns one empty line, so
            // DrawPdfRow can always read descriptionLines[0].
            var descriptionLines = Wrap(row.FirstOrDefault() ?? string.Empty, 58);
            // At scale 1, RowGap is 22, RowBasePadding is 12 and LineHeight is 10. A one-line row
            // is max(22, 22) = 22, and a three-line row is max(22, 42) = 42.
            var rowHeight = Math.Max(typography.RowGap, typography.RowBasePadding + descriptionLines.Count * typography.LineHeight);
            EnsureSpace(rowHeight);
            DrawPdfRow(page, row, typography, y, descriptionLines);
            // The separator sits one line height below the last description line. With three lines
            // at scale 1, it falls at y - 10 - 20 = y - 30.
            page.DrawLine(40, y - typography.LineHeight - ((descriptionLines.Count - 1) * typography.LineHeight), 555, y - typography.LineHeight - ((descriptionLines.Count - 1) * typography.LineHeight), "#D7E1EC", .45m);
            y -= rowHeight;
        }

        // Reserves room for the totals box and the footer cards. If less than 210 points remain
        // above the floor, both move to a fresh page with the header and table band repeated.
        EnsureSpace(210);
        y -= 14;
        DrawPdfTotals(page, spec.Totals, typography, primary, secondary, accent, ref y);
        y -= 24;
        DrawPdfFooterCards(page, spec, typography, primary, ref y);
        // Called once, so disclaimer, template and footer text appear only on the last page.
        DrawPdfFooter(page, spec, typography, primary);
        return pages;
    }

    /// <summary>
    /// The amount is formatted as en-AU currency, and the code is appended unless it is AUD in any
    /// case. For example, (1234.5m, "NZD") gives "$1,234.50 NZD" and (1234.5m, "aud") gives
    /// "$1,234.50".
    /// </summary>
    public static string Money(decimal amount, string currencyCode)
        => amount.ToString("C", AustralianCulture) + (string.Equals(currencyCode, "AUD", StringComparison.OrdinalIgnoreCase) ? string.Empty : " " + currencyCode);

    /// <summary>
    /// Two-digit day, abbreviated English month name and four-digit year, whatever the current
    /// culture is.
    /// </summary>
    public static string Date(DateOnly value)
        => value.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Up to two decimals with trailing zeros dropped. For example, 2.50m gives "2.5" and 3m gives
    /// "3".
    /// </summary>
    public static string Quantity(decimal value)
        => value.ToString("0.##", CultureInfo.InvariantCulture);

    public static ModernDocumentField Field(string label, string value)
        => new(label, value);

    /// <summary>
    /// A percentage wins when present. For example, 10.00m gives "10%", and only a null percent
    /// falls back to the rate name.
    /// </summary>
    public static string TaxLabel(string taxRateName, decimal? taxPercent)
        => taxPercent.HasValue ? $"{taxPercent:0.##}%" : taxRateName;

    /// <summary>
    /// Drops blank entries, trims the rest and joins with "\n". Paragraphs and the PDF card body
    /// split on that same character later.
    /// </summary>
    public static string Lines(params string[] lines)
        => string.Join("\n", lines.Where(line => !string.IsNullOrWhiteSpace(line)).Select(line => line.Trim()));

    /// <summary>
    /// Draws the logo or initials, the wordmark, up to three address lines, the title, up to seven
    /// metadata rows and the status pill. It then moves y down a fixed 162 points, whatever the
    /// content height.
    /// </summary>
    private static void DrawPdfHeader(
        InvoiceDocumentRenderer.PdfPageContent page,
        ModernDocumentSpec spec,
        ModernPdfTypography typography,
        string primary,
        string secondary,
        ref int y)
    {
        if (!string.Equals(spec.Settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(spec.Settings.LogoPlacement, "Hidden", StringComparison.OrdinalIgnoreCase))
        {
            // Logo sizes are square, in points. Unlisted values fall back to 48.
            var logoSize = spec.Settings.LogoSize switch
            {
                "small" or "Small" => 36,
                "large" or "Large" => 62,
                _ => 48
            };
            // Centre starts at 245. Right ends 12 points before the divider at 382, so a 48-point
            // logo starts at 322. Anything else, including other casings, starts at 40.
            var x = spec.Settings.LogoPlacement switch
            {
                "top-centre" or "top-center" or "TopCentre" or "TopCenter" => 245,
                "top-right" or "TopRight" => 382 - 12 - logoSize,
                _ => 40
            };
            var logoY = y - logoSize;
            // Without a usable data URI image, a secondary-colour square with the company initials
            // stands in for the logo.
            if (InvoiceDocumentRenderer.TryCreatePdfImage(spec.Company.LogoDataUri, out var logo))
            {
                page.DrawImage(logo!, x, logoY, logoSize, logoSize);
            }
            else
            {
                page.FillRect(x, logoY, logoSize, logoSize, secondary);
                page.DrawTextCentered(x + logoSize / 2, logoY + logoSize / 2 - 5, typography.LogoInitials, Initials(spec.Company.Name), primary);
            }
            // The wordmark follows the logo when it can start at x = 350 or less, left of the
            // divider drawn at x = 382. Otherwise it starts at the left edge.
            page.DrawText(x + logoSize + 12 <= 350 ? x + logoSize + 12 : 40, y - 15, typography.Wordmark, DisplayName(spec.Company.Name), primary);
        }
        else
        {
            page.DrawText(40, y - 15, typography.Wordmark, DisplayName(spec.Company.Name), primary);
        }

        // Address lines start 36 points under the top at a fixed x of 100 and step down 10 points
        // each.
        var detailY = y - 36;
        if (spec.Settings.ShowCompanyDetails)
        {
            foreach (var line in spec.Company.AddressLines.Take(3))
            {
                page.DrawText(100, detailY, typography.Tiny, line, "#3D4B63");
                detailY -= 10;
            }
        }

        // This vertical divider at x = 382 separates company identity on the left from title and
        // metadata on the right.
        page.DrawLine(382, y - 2, 382, y - 120, "#C8D5E3", .5m);
        page.DrawTextRight(555, y - 12, typography.Title, spec.Title, primary);
        var metaY = y - 40;
        // Fields with blank values are skipped before the cap of seven, so empty metadata leaves
        // no gap. Each row steps 13 points down from y - 40.
        foreach (var field in PresentFields(spec.Metadata).Take(7))
        {
            page.DrawText(398, metaY, typography.Tiny, field.Label + ":", "#42516A");
            page.DrawTextRight(555, metaY, typography.Tiny, field.Value, "#071126");
            metaY -= 13;
        }

        // The status pill is placed just below the last metadata row, so it moves up when fewer
        // fields are present.
        page.FillRect(486, metaY - 3, 69, 14, secondary);
        page.DrawTextCentered(520, metaY + 1, typography.Tiny, spec.Status, primary);
        y -= 138;
        page.DrawLine(40, y, 555, y, "#D7E1EC", .5m);
        y -= 24;
    }

    /// <summary>
    /// Places up to two lead cards and the hero box in one 116-point-high band. It then moves y
    /// down 132, which leaves a 16-point gap. The HTML renders every lead card, but the PDF renders
    /// only the first two.
    /// </summary>
    private static void DrawPdfLead(
        InvoiceDocumentRenderer.PdfPageContent page,
        ModernDocumentSpec spec,
        ModernPdfTypography typography,
        string primary,
        string secondary,
        string accent,
        ref int y)
    {
        var cards = spec.LeadCards.Take(2).ToArray();
        DrawPdfCard(page, 40, y - 116, 155, 116, cards.ElementAtOrDefault(0), typography, primary);
        DrawPdfCard(page, 212, y - 116, 155, 116, cards.ElementAtOrDefault(1), typography, primary);
        page.StrokeRect(385, y - 116, 170, 116, "#ADC5DF", .7m);
        page.FillRect(385, y - 44, 170, 44, primary);
        page.DrawTextCentered(470, y - 18, typography.Fine, spec.Hero.Label, "#FFFFFF");
        page.DrawTextCentered(470, y - 35, typography.HeroAmount, spec.Hero.Value, "#FFFFFF");
        var rowY = y - 60;
        // A null Rows list is treated as empty. Only the first three rows with values are drawn,
        // 14 points apart.
        foreach (var row in PresentFields(spec.Hero.Rows ?? Array.Empty<ModernDocumentField>()).Take(3))
        {
            page.DrawText(397, rowY, typography.Tiny, row.Label, "#42516A");
            page.DrawTextRight(545, rowY, typography.Tiny, row.Value, primary);
            rowY -= 14;
        }

        y -= 132;
    }

    /// <summary>
    /// Here y is the card's bottom edge. Content is placed downward from y + height. A null card
    /// draws nothing, and the caller keeps its slot empty.
    /// </summary>
    private static void DrawPdfCard(
        InvoiceDocumentRenderer.PdfPageContent page,
        int x,
        int y,
        int width,
        int height,
        ModernDocumentCard? card,
        ModernPdfTypography typography,
        string primary)
    {
        if (card is null)
            return;
        page.StrokeRect(x, y, width, height, "#D7E1EC", .6m);
        page.DrawText(x + 10, y + height - 20, typography.Fine, card.Title.ToUpperInvariant(), primary);
        var textY = y + height - 38;
        if (!string.IsNullOrWhiteSpace(card.Emphasis))
        {
            page.DrawText(x + 10, textY, typography.Body, card.Emphasis, "#071126");
            textY -= 13;
        }

        // Body text is split on "\n", wrapped at 30 characters, then capped at four lines in
        // total, so long bodies are truncated.
        foreach (var line in (card.Body ?? string.Empty).Split('\n').SelectMany(part => Wrap(part, 30)).Take(4))
        {
            page.DrawText(x + 10, textY, typography.Tiny, line, "#071126");
            textY -= 10;
        }

        foreach (var field in PresentFields(card.Fields ?? Array.Empty<ModernDocumentField>()).Take(4))
        {
            page.DrawText(x + 10, textY, typography.Tiny, field.Label + ": " + field.Value, "#071126");
            textY -= 10;
        }
    }

    /// <summary>
    /// Fills an 18-point band in the primary colour. The first header is left-aligned at x = 46,
    /// and the rest are right-aligned to the same edges the row cells use. y then drops 30, which
    /// leaves 12 points below the band before the first row.
    /// </summary>
    private static void DrawPdfTableHeader(
        InvoiceDocumentRenderer.PdfPageContent page,
        IReadOnlyList<string> headers,
        ModernPdfTypography typography,
        string primary,
        ref int y)
    {
        page.FillRect(40, y - 18, 515, 18, primary);
        var left = 46;
        for (var i = 0; i < headers.Count; i++)
        {
            if (i == 0)
                page.DrawText(left, y - 12, typography.Tiny, headers[i].ToUpperInvariant(), "#FFFFFF");
            else
                page.DrawTextRight(ColumnRight(i, headers.Count), y - 12, typography.Tiny, headers[i].ToUpperInvariant(), "#FFFFFF");
        }

        y -= 30;
    }

    /// <summary>
    /// The first description line uses Body size, and continuation lines use Tiny, each one
    /// LineHeight lower. Other cells are right-aligned on the first line's baseline only.
    /// </summary>
    private static void DrawPdfRow(
        InvoiceDocumentRenderer.PdfPageContent page,
        IReadOnlyList<string> row,
        ModernPdfTypography typography,
        int y,
        IReadOnlyList<string> descriptionLines)
    {
        var bodySize = typography.Body;
        var smallSize = typography.Tiny;
        page.DrawText(46, y, bodySize, descriptionLines[0], "#071126");
        for (var i = 1; i < descriptionLines.Count; i++)
            page.DrawText(46, y - (i * typography.LineHeight), smallSize, descriptionLines[i], "#071126");
        for (var i = 1; i < row.Count; i++)
            page.DrawTextRight(ColumnRight(i, row.Count), y, smallSize, row[i], "#071126");
    }

    /// <summary>
    /// Right edges for cell columns. With four or fewer columns, index 1 is at 345, index 2 at 445,
    /// and index 3 and beyond at 548. With more columns the edges are tighter, and every index from
    /// 5 on shares 548.
    /// </summary>
    private static int ColumnRight(int index, int columnCount)
    {
        if (columnCount <= 4)
        {
            return index switch
            {
                1 => 345,
                2 => 445,
                _ => 548
            };
        }

        return index switch
        {
            1 => 312,
            2 => 372,
            3 => 440,
            4 => 490,
            _ => 548
        };
    }

    /// <summary>
    /// Draws a 175-by-96 box at x = 380 with a 22-point header band, then lists up to five fields
    /// with values, 14 points apart.
    /// </summary>
    private static void DrawPdfTotals(
        InvoiceDocumentRenderer.PdfPageContent page,
        ModernDocumentCard totals,
        ModernPdfTypography typography,
        string primary,
        string secondary,
        string accent,
        ref int y)
    {
        page.StrokeRect(380, y - 96, 175, 96, "#D7E1EC", .6m);
        page.FillRect(380, y - 22, 175, 22, secondary);
        page.DrawText(390, y - 15, typography.Fine, totals.Title.ToUpperInvariant(), primary);
        y -= 38;
        foreach (var field in PresentFields(totals.Fields ?? Array.Empty<ModernDocumentField>()).Take(5))
        {
            // The highlight goes to the field equal to the last field with a value in the whole
            // list. If more than five fields have values, that last one is beyond the five drawn,
            // so normally nothing is highlighted.
            var isTotal = field == PresentFields(totals.Fields ?? Array.Empty<ModernDocumentField>()).Last();
            page.DrawText(390, y, typography.Tiny, field.Label, "#42516A");
            page.DrawTextRight(545, y, isTotal ? typography.Body : typography.Tiny, field.Value, isTotal ? accent : "#071126");
            y -= 14;
        }
    }

    private static void DrawPdfFooterCards(
        InvoiceDocumentRenderer.PdfPageContent page,
        ModernDocumentSpec spec,
        ModernPdfTypography typography,
        string primary,
        ref int y)
    {
        var cards = spec.FooterCards.Take(3).ToArray();
        // The cards' top edge is capped at 186, so they sit in a fixed band near the bottom of the
        // last page even when more space is free above.
        var top = Math.Min(y, 186);
        DrawPdfCard(page, 40, top - 92, 155, 92, cards.ElementAtOrDefault(0), typography, primary);
        DrawPdfCard(page, 212, top - 92, 155, 92, cards.ElementAtOrDefault(1), typography, primary);
        // The third card is 171 points wide instead of 155 so its right edge lines up with the
        // table at 555.
        DrawPdfCard(page, 384, top - 92, 171, 92, cards.ElementAtOrDefault(2), typography, primary);
        y = top - 104;
    }

    /// <summary>
    /// Uses fixed coordinates below the 112-point content floor, so it never collides with rows
    /// placed through EnsureSpace.
    /// </summary>
    private static void DrawPdfFooter(
        InvoiceDocumentRenderer.PdfPageContent page,
        ModernDocumentSpec spec,
        ModernPdfTypography typography,
        string primary)
    {
        page.DrawLine(40, 58, 555, 58, "#BFD0E4", .5m);
        page.DrawTextCentered(300, 45, typography.Tiny, spec.Disclaimer, "#607089");
        page.DrawTextCentered(300, 32, typography.Tiny, $"Template {spec.TemplateId} v{spec.TemplateVersion}.", "#94A3B8");
        page.DrawTextCentered(300, 20, typography.Fine, spec.FooterText, primary);
    }

    private static string RenderCardHtml(ModernDocumentCard card)
    {
        var emphasis = string.IsNullOrWhiteSpace(card.Emphasis) ? string.Empty : $"<div class=\"emphasis\">{EscapeHtml(card.Emphasis)}</div>";
        var body = string.IsNullOrWhiteSpace(card.Body) ? string.Empty : Paragraphs(card.Body);
        // The field grid is emitted only when at least one field has a value, which avoids an
        // empty grid element.
        var fields = PresentFields(card.Fields ?? Array.Empty<ModernDocumentField>()).Any()
            ? "<div class=\"field-grid\">" + RenderFieldsHtml(card.Fields ?? Array.Empty<ModernDocumentField>()) + "</div>"
            : string.Empty;
        return $$"""
<article class="card">
  <h2>{{EscapeHtml(card.Title)}}</h2>
  {{emphasis}}
  {{body}}
  {{fields}}
</article>
""";
    }

    private static string RenderHeroHtml(ModernDocumentHeroCard hero)
    {
        var rows = string.Join(string.Empty, PresentFields(hero.Rows ?? Array.Empty<ModernDocumentField>())
            .Select(field => $"<div class=\"hero-row\"><span>{EscapeHtml(field.Label)}</span><strong>{EscapeHtml(field.Value)}</strong></div>"));
        return $$"""
<aside class="hero">
  <div class="hero-head"><span class="label">{{EscapeHtml(hero.Label)}}</span><span class="amount">{{EscapeHtml(hero.Value)}}</span></div>
  {{rows}}
</aside>
""";
    }

    private static string RenderTotalsHtml(ModernDocumentCard totals)
    {
        return $$"""
<aside class="totals">
  <h2>{{EscapeHtml(totals.Title)}}</h2>
  <div class="field-grid">{{RenderFieldsHtml(totals.Fields ?? Array.Empty<ModernDocumentField>())}}</div>
</aside>
""";
    }

    /// <summary>
    /// Each field becomes a label/value span pair. The meta and field grids style odd spans as
    /// labels and rely on that pairing.
    /// </summary>
    private static string RenderFieldsHtml(IEnumerable<ModernDocumentField> fields)
        => string.Join(string.Empty, PresentFields(fields).Select(field => $"<span>{EscapeHtml(field.Label)}:</span><strong>{EscapeHtml(field.Value)}</strong>"));

    /// <summary>
    /// Only blank values are filtered. A field with a blank label but a value is kept.
    /// </summary>
    private static IEnumerable<ModernDocumentField> PresentFields(IEnumerable<ModernDocumentField> fields)
        => fields.Where(field => !string.IsNullOrWhiteSpace(field.Value));

    /// <summary>
    /// The result is empty when the logo is hidden. An uploaded data URI becomes an img tag.
    /// Otherwise a box with the company initials is used. The slot's class carries the placement so
    /// the CSS can align it.
    /// </summary>
    private static string LogoHtml(RenderParty company, InvoiceTemplateSettings settings)
    {
        if (string.Equals(settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(settings.LogoPlacement, "Hidden", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(company.LogoDataUri))
        {
            return $"<div class=\"{LogoSlotClass(settings)}\"><img class=\"logo-img\" src=\"{EscapeHtml(company.LogoDataUri)}\" alt=\"{EscapeHtml(company.Name)} logo\"></div>";
        }

        var initials = Initials(company.Name);
        return $"<div class=\"{LogoSlotClass(settings)}\"><div class=\"logo-mark\">{EscapeHtml(initials)}</div></div>";
    }

    private static string IdentityClass(InvoiceTemplateSettings settings)
        => "identity " + LogoPlacementClass(settings);

    private static string LogoSlotClass(InvoiceTemplateSettings settings)
        => "logo-slot " + LogoPlacementClass(settings);

    /// <summary>
    /// The class names returned here match the .identity.logo-* rules in the template. The exact
    /// spellings listed are the only ones recognised, and anything else is treated as left.
    /// </summary>
    private static string LogoPlacementClass(InvoiceTemplateSettings settings)
        => settings.LogoPlacement switch
        {
            "top-centre" or "top-center" or "TopCentre" or "TopCenter" => "logo-centre",
            "top-right" or "TopRight" => "logo-right",
            "hidden" or "Hidden" => "logo-hidden",
            _ => "logo-left"
        };

    private static string LogoWidth(InvoiceTemplateSettings settings)
        => settings.LogoSize switch
        {
            "small" or "Small" => "74px",
            "large" or "Large" => "136px",
            _ => "100px"
        };

    /// <summary>
    /// Any value not listed as centre or left, including empty, aligns right.
    /// </summary>
    private static string TextAlign(string value)
        => value switch
        {
            "centre" or "center" or "Centre" or "Center" => "center",
            "left" or "Left" => "left",
            _ => "right"
        };

    /// <summary>
    /// For example, a FontScale of 2 becomes 1.35 and 0.5 becomes 0.75.
    /// </summary>
    private static double ClampedFontScale(InvoiceTemplateSettings settings)
        => Math.Clamp((double)settings.FontScale, 0.75, 1.35);

    /// <summary>
    /// For example, 20 gives "calc(20px * var(--scale))", so the size follows the clamped scale at
    /// render time.
    /// </summary>
    private static string CssScaledPx(int basePixels)
        => "calc(" + basePixels.ToString(CultureInfo.InvariantCulture) + "px * var(--scale))";

    /// <summary>
    /// A blank family falls back to Inter. Backslashes and quotes are escaped for a quoted CSS
    /// name. For example, "Roboto" gives "\"Roboto\", Inter, Segoe UI, Arial, sans-serif".
    /// </summary>
    private static string CssFontFamilyStack(string fontFamily)
    {
        var name = EscapeHtml((string.IsNullOrWhiteSpace(fontFamily) ? "Inter" : fontFamily.Trim())
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal));
        return "\"" + name + "\", Inter, Segoe UI, Arial, sans-serif";
    }

    /// <summary>
    /// Trimmed lines that end up empty are dropped, so "a\n\nb" gives two paragraphs.
    /// </summary>
    private static string Paragraphs(string text)
        => string.Join(string.Empty, text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(line => "<p>" + EscapeHtml(line) + "</p>"));

    private static string OptionalLine(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : "<div>" + EscapeHtml(value) + "</div>";

    /// <summary>
    /// A greedy word wrap on single spaces. For example, with maxChars 10, "alpha beta gamma" gives
    /// "alpha beta", which is exactly 10, and "gamma". A word longer than maxChars gets its own
    /// line, cut to its first maxChars characters. Input with no words returns one empty string.
    /// </summary>
    private static IReadOnlyList<string> Wrap(string value, int maxChars)
    {
        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var lines = new List<string>();
        var current = new StringBuilder();
        foreach (var word in words)
        {
            if (current.Length > 0 && current.Length + word.Length + 1 > maxChars)
            {
                lines.Add(current.ToString());
                current.Clear();
            }

            if (word.Length > maxChars)
            {
                lines.Add(word[..maxChars]);
                continue;
            }

            if (current.Length > 0)
                current.Append(' ');
            current.Append(word);
        }

        if (current.Length > 0)
            lines.Add(current.ToString());
        return lines.Count == 0 ? new[] { string.Empty } : lines;
    }

    private static string Initials(string name)
    {
        // Takes the first character of the first two space-separated words and upper-cases them.
        // For example, "acme widgets co" gives "AW". A name with no words falls back to "A1".
        var initials = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(part => part[0]));
        return string.IsNullOrWhiteSpace(initials) ? "A1" : initials.ToUpperInvariant();
    }

    /// <summary>
    /// These suffixes are removed wherever they occur, ignoring case, only for the PDF wordmark.
    /// The HTML header keeps the full name.
    /// </summary>
    private static string DisplayName(string name)
        => name.Replace(" Pty Ltd", string.Empty, StringComparison.OrdinalIgnoreCase).Replace(" Limited", string.Empty, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps the chosen family to one of the three standard PDF base font families by substring.
    /// Monospace hints are checked first, so "Courier New" gives Courier. Serif hints give
    /// Times-Roman, as in "Georgia" or "Times New Roman". Everything else gives Helvetica.
    /// </summary>
    private static string PdfBaseFontFor(string fontFamily)
    {
        if (fontFamily.Contains("mono", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("menlo", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("consolas", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("courier", StringComparison.OrdinalIgnoreCase))
        {
            return "Courier";
        }

        if (fontFamily.Contains("georgia", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("merriweather", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("playfair", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("garamond", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("palatino", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("times", StringComparison.OrdinalIgnoreCase) ||
            fontFamily.Contains("baskerville", StringComparison.OrdinalIgnoreCase))
        {
            return "Times-Roman";
        }

        return "Helvetica";
    }

    /// <summary>
    /// The ampersand is replaced first so that entities produced by the later replacements are not
    /// escaped again. Single quotes are left alone, so values may only go inside double-quoted
    /// attributes, as all of them in this file do.
    /// </summary>
    private static string EscapeHtml(string value)
        => value.Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal).Replace(">", "&gt;", StringComparison.Ordinal).Replace("\"", "&quot;", StringComparison.Ordinal);

    /// <summary>
    /// PDF sizes and spacings in points, scaled by the same clamped font scale as the HTML.
    /// </summary>
    private sealed record ModernPdfTypography(double Scale)
    {
        public static ModernPdfTypography For(InvoiceTemplateSettings settings)
            => new(ClampedFontScale(settings));

        public int Tiny => Size(7);
        public int Fine => Size(8);
        public int Body => Size(9);
        public int LogoInitials => Size(13);
        public int Wordmark => Size(16);
        public int HeroAmount => Size(15);
        public int Title => Size(25);
        public int Watermark => Size(52);
        public int RowGap => Size(22);
        public int RowBasePadding => Size(12);
        public int LineHeight => Size(10);

        /// <summary>
        /// Rounds away from zero with a floor of 5. At scale 1.35, LineHeight 10 becomes 13.5,
        /// which rounds to 14. At scale 0.75, Tiny 7 becomes 5.25, which rounds to 5.
        /// </summary>
        private int Size(double baseSize)
            => Math.Max(5, (int)Math.Round(baseSize * Scale, MidpointRounding.AwayFromZero));
    }
}
