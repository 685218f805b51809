/*
 * Turns an invoice render model and a layout template into an HTML page, a PDF file or a short
 * text preview, and wraps the HTML and PDF bytes in a RenderedDocument with a SHA-256 checksum.
 * HTML and PDF use the composition that InvoiceDocumentCompositionRegistry resolves for the
 * template. The internal BuildHtmlCore and BuildPdfPagesCore build the markup and the page
 * drawings from the template settings, and both derive their style flags from the template id. The
 * PDF path draws onto PdfPageContent pages in absolute points and moves a shared y cursor down
 * each page, starting a new page when space runs out. SimplePdfWriter then serialises those pages,
 * and logo data URIs are turned into embeddable JPEG or flattened PNG image data.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Jalsavo.Application.DocumentRendering;

/// <summary>
/// Holds no instance state: the three public entry points read only their arguments, and all the
/// helpers and nested types are static or self-contained.
/// </summary>
public sealed class InvoiceDocumentRenderer
{
    /// <summary>
    /// Builds the print HTML by resolving a composition for the template and encoding its markup as
    /// UTF-8. A null template falls back to InvoiceLayoutTemplate.Default. That same template
    /// object is then handed to the composition and recorded as the result's template id and
    /// version.
    /// </summary>
    public RenderedDocument RenderHtml(
        InvoiceRenderModel model,
        InvoiceLayoutTemplate? template = null,
        DateTimeOffset? renderedAtUtc = null)
    {
        template ??= InvoiceLayoutTemplate.Default;
        var composition = InvoiceDocumentCompositionRegistry.Resolve(template);
        var html = composition.RenderHtml(model, template);
        // The page count comes from EstimatePageCount, which works only from the wrapped
        // description rows and not from the HTML itself.
        return CreateDocument("PrintHtml", "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html), template, renderedAtUtc, EstimatePageCount(model));
    }

    /// <summary>
    /// Produces the PDF bytes: the resolved composition supplies the drawn pages and
    /// SimplePdfWriter serialises them into one file. The reported page count again comes from
    /// EstimatePageCount rather than from the page list.
    /// </summary>
    public RenderedDocument RenderPdf(
        InvoiceRenderModel model,
        InvoiceLayoutTemplate? template = null,
        DateTimeOffset? renderedAtUtc = null)
    {
        template ??= InvoiceLayoutTemplate.Default;
        var bytes = SimplePdfWriter.Write(InvoiceDocumentCompositionRegistry.Resolve(template).RenderPdfPages(model, template));
        return CreateDocument("Pdf", "application/pdf", bytes, template, renderedAtUtc, EstimatePageCount(model));
    }

    /// <summary>
    /// Builds a six-line plain-text summary: template name and version, watermark and number,
    /// parties, dates and currency, line count with totals, and the three status fields. It
    /// resolves no composition and renders no document.
    /// </summary>
    public string BuildPreviewText(InvoiceRenderModel model, InvoiceLayoutTemplate? template = null)
    {
        template ??= InvoiceLayoutTemplate.Default;
        var builder = new StringBuilder();
        builder.AppendLine($"{template.Name} v{template.Version}");
        builder.AppendLine($"{model.State.Watermark} {model.InvoiceNumber}");
        builder.AppendLine($"{model.Company.Name} -> {model.Customer.Name}");
        // The / in these formats is the current culture's date separator, so the text follows the
        // thread culture. Amounts go through Money, which always formats with en-AU settings.
        builder.AppendLine($"Issued {model.IssueDate:dd/MM/yyyy}; due {model.DueDate:dd/MM/yyyy}; {model.CurrencyCode}");
        builder.AppendLine($"Lines {model.Lines.Count:N0}; total {Money(model.Totals.Total, model.CurrencyCode)}; due {Money(model.Totals.Due, model.CurrencyCode)}");
        builder.AppendLine($"Source {model.State.SourceStatus}; local {model.State.LocalOperationalStatus}; sync {model.State.RemoteSyncStatus}");
        return builder.ToString();
    }

    /// <summary>
    /// Common wrapper for both channels. The checksum is lowercase hex SHA-256 of exactly the bytes
    /// returned, so identical renders hash alike. The timestamp defaults to the current UTC time
    /// when the caller passes none.
    /// </summary>
    private static RenderedDocument CreateDocument(
        string channel,
        string contentType,
        byte[] bytes,
        InvoiceLayoutTemplate template,
        DateTimeOffset? renderedAtUtc,
        int pageCount)
    {
        var checksum = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return new RenderedDocument(
            channel,
            contentType,
            bytes,
            template.DocumentTemplateId.ToString(),
            template.Version,
            renderedAtUtc ?? DateTimeOffset.UtcNow,
            checksum,
            pageCount);
    }

    /// <summary>
    /// Builds the complete HTML page as one string. Settings come from the template itself or, when
    /// it has none, from the catalog entry for its template id. Modern and classic need an exact
    /// case-insensitive id match, while ledger, friendly and minimal match as substrings, so more
    /// than one flag can be true at once. Names, addresses, notes and similar text go through
    /// EscapeHtml, colours through CssColour, and sizes through CssScaledPx.
    /// </summary>
    internal static string BuildHtmlCore(InvoiceRenderModel model, InvoiceLayoutTemplate template)
    {
        var settings = template.Settings ?? InvoiceTemplateCatalog.Find(template.TemplateId);
        var isModern = string.Equals(settings.TemplateId, "invoice/modern", StringComparison.OrdinalIgnoreCase);
        var isClassic = string.Equals(settings.TemplateId, "invoice/classic", StringComparison.OrdinalIgnoreCase);
        var isLedger = settings.TemplateId.Contains("ledger", StringComparison.OrdinalIgnoreCase);
        var isFriendly = settings.TemplateId.Contains("friendly", StringComparison.OrdinalIgnoreCase);
        var isMinimal = settings.TemplateId.Contains("minimal", StringComparison.OrdinalIgnoreCase);
        var fontScale = ClampedFontScale(settings);
        // Cell padding for line-item rows. The match is case-sensitive: "compact" is tightest,
        // "spacious" widest, and any other value, including null or different casing, gets the
        // middle padding. isCompact, used for the page padding, compares without regard to case.
        var density = settings.LayoutDensity switch
        {
            "compact" => "6px 8px",
            "spacious" => "12px 10px",
            _ => "9px 10px"
        };
        // The HTML title reads TAX INVOICE only for classic and ledger ids; the PDF path also
        // counts formal ids.
        var title = isClassic || isLedger ? "TAX INVOICE" : "INVOICE";
        // Per-line tax cells appear only when line tax is switched on and the tax display mode is
        // not summary-only in any casing.
        var showTax = settings.ShowLineItemTax
            && !string.Equals(settings.TaxDisplayMode, "summary-only", StringComparison.OrdinalIgnoreCase);
        var showAccount = settings.ShowLineItemAccount;
        // Colours are filtered here because they are interpolated unquoted into the CSS custom
        // properties of the style block.
        var primaryColor = CssColour(settings.PrimaryColor);
        var secondaryColor = CssColour(settings.SecondaryColor);
        var accentColor = CssColour(settings.AccentColor);
        // Table header colours: classic uses a primary fill with white text and friendly an accent
        // fill with white text. Modern and every other template share a secondary fill with
        // primary text.
        var tableHeaderStyle = isClassic
            ? $"background:{primaryColor}; color:#FFFFFF;"
            : isModern
                ? $"background:{secondaryColor}; color:{primaryColor};"
                : isFriendly
                    ? $"background:{accentColor}; color:#FFFFFF;"
                    : $"background:{secondaryColor}; color:{primaryColor};";
        var logoHtml = BuildLogoHtml(model.Company, settings, isModern, isClassic);
        // When company details are off the block is left out entirely. The tax number and email
        // lines appear only when they are non-blank.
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
        // Terms is the whole-day gap between issue and due date. For example, issued 1 March and
        // due 31 March gives a DayNumber difference of 30, printed as 30 Days.
        var metaRowsHtml = $"""
<div class="meta-row"><span>Invoice No:</span><strong>{EscapeHtml(model.InvoiceNumber)}</strong></div>
<div class="meta-row"><span>Invoice Date:</span><strong>{model.IssueDate:dd MMM yyyy}</strong></div>
<div class="meta-row"><span>Due Date:</span><strong>{model.DueDate:dd MMM yyyy}</strong></div>
<div class="meta-row"><span>Terms:</span><strong>{EscapeHtml((model.DueDate.DayNumber - model.IssueDate.DayNumber).ToString(CultureInfo.InvariantCulture))} Days</strong></div>
""";
        var customerAddressHtml = settings.ShowCustomerAddress
            ? $"""
<section class="bill-to">
  <div class="section-label">BILL TO</div>
  <strong>{EscapeHtml(model.Customer.Name)}</strong><br>
  {string.Join("<br>", model.Customer.AddressLines.Select(EscapeHtml))}
</section>
"""
            : string.Empty;
        // Builds one table row per line. The cell order must match the header row built below
        // (code, description, account, qty, unit, tax, amount). Optional cells become empty
        // strings so the columns stay aligned. Ledger templates number rows from 0001 using the
        // list index.
        var lineRows = string.Join(Environment.NewLine, model.Lines.Select((line, index) =>
        {
            var accountCell = showAccount ? $"<td>{EscapeHtml(line.Account)}</td>" : string.Empty;
            var taxCell = showTax ? $"<td>{EscapeHtml(line.TaxType)}</td>" : string.Empty;
            // The Discount tag depends only on a negative line amount together with the template
            // switch, not on any discount field of the line.
            var discount = settings.ShowLineItemDiscount && line.LineAmount < 0 ? "<small>Discount</small>" : string.Empty;
            return $"""
<tr>
  {(isLedger ? $"<td>{index + 1:0000}</td>" : string.Empty)}
  <td><strong>{EscapeHtml(line.Description)}</strong>{discount}</td>
  {accountCell}
  <td class="num">{line.Quantity:0.##}</td>
  <td class="num">{Money(line.UnitAmount, model.CurrencyCode)}</td>
  {taxCell}
  <td class="num">{Money(line.LineAmount, model.CurrencyCode)}</td>
</tr>
""";
        }));
        // The header cells use the same on/off flags as the row cells above, so the header and
        // body columns line up.
        var accountHeader = showAccount ? "<th>Account</th>" : string.Empty;
        var taxHeader = showTax ? "<th>GST</th>" : string.Empty;
        var codeHeader = isLedger ? "<th>Code</th>" : string.Empty;
        // The PAID stamp needs the due total to be exactly zero, so a negative due total shows no
        // stamp.
        var paidStamp = settings.ShowPaidStamp && model.Totals.Due == 0 ? "<div class=\"stamp\">PAID</div>" : string.Empty;
        // The watermark shows when the template allows it and the model's watermark text contains
        // DRAFT in any casing, for example "Draft copy".
        var draftWatermark = settings.ShowDraftWatermark && model.State.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase)
            ? "<div class=\"draft-watermark\">DRAFT</div>"
            : string.Empty;
        // With no payments, one placeholder paragraph is written. Otherwise there is one paragraph
        // per payment with its reference, amount and note.
        var paymentRows = model.Payments.Count == 0
            ? "<p>No payment allocations recorded.</p>"
            : string.Join(Environment.NewLine, model.Payments.Select(payment => $"<p><strong>{EscapeHtml(payment.Reference)}</strong> {Money(payment.Amount, model.CurrencyCode)} - {EscapeHtml(payment.Note)}</p>"));

        // In the $$ raw string, single braces are literal CSS and only double-brace holes are
        // interpolated, so CSS rules can be written unescaped. Scaled sizes use CssScaledPx, which
        // multiplies by the --scale property set from the clamped font scale. ExtraTemplateCss
        // comes last in the style block, so its rules win over earlier rules of equal specificity.
        return $$"""
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <title>Invoice {{EscapeHtml(model.InvoiceNumber)}}</title>
  <style>
    @page { size: A4; margin: 14mm; }
    :root {
      --primary: {{primaryColor}};
      --secondary: {{secondaryColor}};
      --accent: {{accentColor}};
      --scale: {{fontScale.ToString("0.##", CultureInfo.InvariantCulture)}};
    }
    * { box-sizing: border-box; }
    {{DocumentFontAssets.CssFontFaceFor(settings.FontFamily)}}
    body {
      margin: 0;
      font-family: {{CssFontFamilyStack(settings.FontFamily)}};
      color: #050B18;
      background: #FFFFFF;
      font-size: calc(12px * var(--scale));
    }
    .page {
      position: relative;
      min-height: 1010px;
      padding: {{(isCompact(settings) ? "26px 28px" : "42px 48px")}};
      border: 1px solid var(--secondary);
      overflow: hidden;
    }
    .page::before { content: ""; display: block; position: absolute; inset: 0 0 auto 0; height: 8px; background: var(--accent); }
    .modern-corner { display: {{(isModern ? "block" : "none")}}; position: absolute; right: -18px; bottom: -18px; width: 160px; height: 160px; background: var(--accent); border-radius: 95px 0 0 0; }
    .header {
      display: grid;
      grid-template-columns: 1fr 300px;
      gap: 34px;
      align-items: start;
    }
    .brand-logo { color: var(--primary); font-weight: 900; font-size: {{CssScaledPx(isModern ? 22 : 28)}}; line-height: 1; letter-spacing: 0; text-transform: uppercase; margin-bottom: 18px; }
    .brand-logo small { display: block; font-size: {{CssScaledPx(12)}}; letter-spacing: 4px; margin-top: 4px; }
    .logo-slot { display: flex; justify-content: flex-start; text-align: left; }
    .brand.logo-centre, .brand.logo-center, .brand.logo-right, .brand.logo-hidden { display: block; }
    .brand.logo-centre .logo-slot, .brand.logo-center .logo-slot { justify-content: center; text-align: center; margin-bottom: 10px; }
    .brand.logo-right .logo-slot { justify-content: flex-end; text-align: right; margin-bottom: 10px; }
    .logo-mark { display: inline-grid; place-items: center; width: {{(isModern ? "54px" : "92px")}}; height: {{(isModern ? "54px" : "70px")}}; color: var(--primary); font-weight: 900; margin-right: {{(isModern ? "12px" : "0")}}; }
    .logo-img { max-width: {{LogoWidth(settings)}}; max-height: 88px; object-fit: contain; }
    .brand-row { display: flex; align-items: center; gap: 12px; }
    .document-title { margin: {{(isClassic ? "8px 0 30px" : "8px 0 36px")}}; color: var(--primary); font-size: {{CssScaledPx(isModern ? 34 : 31)}}; font-weight: 900; text-align: {{TextAlign(settings.HeaderAlignment)}}; letter-spacing: 0; }
    .company-detail { margin-top: 10px; line-height: 1.55; }
    .meta { color: {{(isModern ? "var(--primary)" : "#000000")}}; }
    .meta-row { display: grid; grid-template-columns: 125px 1fr; gap: 18px; margin-bottom: 14px; }
    .meta-row strong { color: #000000; font-weight: 600; }
    .top-content {
      display: grid;
      grid-template-columns: 1fr 250px;
      gap: 70px;
      margin-top: 20px;
      align-items: start;
    }
    .section-label { color: var(--primary); font-weight: 900; font-size: {{CssScaledPx(12)}}; margin-bottom: 8px; }
    .bill-to { line-height: 1.5; border-top: {{(isModern ? "1px solid var(--primary)" : "1px solid var(--secondary)")}}; padding-top: 16px; }
    .total-card { border: 1px solid var(--secondary); border-radius: {{(isModern ? "4px" : "3px")}}; overflow: hidden; text-align: center; background: #FFFFFF; }
    .total-card h2 { margin: 0; padding: {{(isModern ? "18px 12px" : "16px 12px")}}; background: {{(isModern ? "var(--accent)" : "var(--secondary)")}}; color: {{(isModern ? "#FFFFFF" : "var(--primary)")}}; font-size: {{CssScaledPx(13)}}; text-transform: uppercase; }
    .total-card .due { display: block; margin-top: 8px; color: {{(isModern ? "#FFFFFF" : "var(--accent)")}}; font-size: {{CssScaledPx(26)}}; }
    .total-card .amount-row { display: flex; justify-content: space-between; border-top: 1px solid #B8C4D2; padding: 13px 18px; text-align: left; }
    table { width: 100%; border-collapse: collapse; margin-top: 28px; }
    th { {{tableHeaderStyle}} text-align: left; padding: 10px; font-size: {{CssScaledPx(12)}}; text-transform: uppercase; }
    td { border-bottom: 1px solid {{(isClassic ? "var(--secondary)" : "#D5E2E5")}}; padding: {{density}}; vertical-align: top; }
    .num { text-align: right; white-space: nowrap; }
    .totals { width: 300px; margin: 24px 8px 0 auto; }
    .totals div { display: flex; justify-content: space-between; padding: 8px 0; }
    .totals .total { color: var(--primary); border-top: 2px solid {{(isModern ? "var(--primary)" : "var(--accent)")}}; font-weight: 900; font-size: {{CssScaledPx(16)}}; text-transform: uppercase; }
    .totals .total strong { color: var(--accent); }
    .payment {
      margin-top: 42px;
      padding: {{(isModern ? "22px 26px" : "0")}};
      background: {{(isModern ? "var(--secondary)" : "var(--secondary)")}};
      border-radius: {{(isModern ? "12px" : "0")}};
      display: grid;
      grid-template-columns: {{(isModern ? "1.15fr 0.85fr" : "1fr")}};
      gap: 30px;
      line-height: 1.55;
    }
    .payment h3 { margin: 0 0 12px; color: var(--primary); font-size: {{CssScaledPx(13)}}; text-transform: uppercase; }
    .thank-you { margin-top: {{(isModern ? "0" : "34px")}}; text-align: {{(isClassic ? "center" : "left")}}; color: {{(isFriendly ? "var(--accent)" : "var(--primary)")}}; font-size: {{CssScaledPx(isClassic ? 24 : 16)}}; font-style: {{(isClassic ? "italic" : "normal")}}; }
    .stamp { position: absolute; right: 48px; top: 140px; border: 3px solid var(--accent); color: var(--accent); transform: rotate(-9deg); padding: 8px 18px; font-size: {{CssScaledPx(26)}}; font-weight: 900; opacity: .78; }
    .draft-watermark { position: absolute; inset: 45% auto auto 24%; transform: rotate(-22deg); font-size: {{CssScaledPx(78)}}; color: var(--accent); opacity: .09; font-weight: 900; pointer-events: none; }
    footer { position: relative; margin-top: 28px; color: #5F6B7A; font-size: {{CssScaledPx(11)}}; }
    footer strong, .template-meta strong { color: var(--accent); }
    .template-meta { color: #94A3B8; }
    {{ExtraTemplateCss(settings, isLedger, isMinimal)}}
  </style>
</head>
<body>
  <div class="{{(isFriendly ? "page friendly-document" : "page")}}">
    <div class="modern-corner"></div>
    {{draftWatermark}}
    {{paidStamp}}
    <header class="header">
      <section class="{{IdentityClass(settings)}}">
        {{logoHtml}}
        {{companyDetailsHtml}}
      </section>
      <section class="meta">
        <h1 class="document-title">{{title}}</h1>
        {{metaRowsHtml}}
      </section>
    </header>
    <main>
      <section class="top-content">
        {{customerAddressHtml}}
        <aside class="total-card">
          <h2>Total Due <span class="due">{{Money(model.Totals.Due, model.CurrencyCode)}}</span></h2>
          <div class="amount-row"><span>Amount Due</span><strong>{{Money(model.Totals.Due, model.CurrencyCode)}}</strong></div>
          <div class="amount-row"><span>Amount Paid</span><strong>{{Money(model.Totals.Paid, model.CurrencyCode)}}</strong></div>
        </aside>
      </section>
      <table>
        <thead>
          <tr>{{codeHeader}}<th>Description</th>{{accountHeader}}<th class="num">Qty</th><th class="num">Unit Price</th>{{taxHeader}}<th class="num">Amount</th></tr>
        </thead>
        <tbody>
          {{lineRows}}
        </tbody>
      </table>
      <section class="totals">
        <div><span>Subtotal</span><strong>{{Money(model.Totals.Subtotal, model.CurrencyCode)}}</strong></div>
        <div><span>GST (10%)</span><strong>{{Money(model.Totals.Tax, model.CurrencyCode)}}</strong></div>
        <div><span>Payments Received</span><strong>{{Money(model.Totals.Paid, model.CurrencyCode)}}</strong></div>
        <div class="total"><span>Total Due</span><strong>{{Money(model.Totals.Due, model.CurrencyCode)}}</strong></div>
      </section>
      <section class="payment">
        <div>
          <h3>Payment Instructions</h3>
          <p>{{EscapeHtml(settings.PaymentInstructions)}}</p>
          <p>{{EscapeHtml(model.Remittance)}}</p>
          {{paymentRows}}
        </div>
        <div class="thank-you">{{EscapeHtml(settings.FooterText)}}</div>
      </section>
    </main>
    <footer>
      {{EscapeHtml(model.Notes)}}<br>
      <span class="template-meta">Template {{EscapeHtml(template.TemplateId)}} v{{template.Version}}. {{EscapeHtml(template.Footer)}}</span>
    </footer>
  </div>
</body>
</html>
""";
    }

    /// <summary>
    /// Keeps the template's font scale between 0.75 and 1.35, so 2 becomes 1.35 and 0.5 becomes
    /// 0.75. Both the HTML --scale value and PdfTypography use this result.
    /// </summary>
    private static double ClampedFontScale(InvoiceTemplateSettings settings) =>
        Math.Clamp((double)settings.FontScale, 0.75d, 1.35d);

    /// <summary>
    /// Keeps only ASCII letters, digits and the punctuation that notations such as #hex or rgb(...)
    /// use, and drops everything else. For example, "#1F2937;}" becomes "#1F2937", and null yields
    /// an empty string.
    /// </summary>
    private static string CssColour(string? colour) =>
        new string((colour ?? string.Empty)
            .Where(character => char.IsAsciiLetterOrDigit(character)
                || character is '#' or '(' or ')' or ',' or '.' or '%' or ' ' or '-' or '/')
            .ToArray());

    /// <summary>
    /// Returns a calc() expression rather than a number, so every scaled size follows the --scale
    /// variable. For example, 12 gives calc(12px * var(--scale)).
    /// </summary>
    private static string CssScaledPx(int basePixels) =>
        $"calc({basePixels.ToString(CultureInfo.InvariantCulture)}px * var(--scale))";

    /// <summary>
    /// Builds the CSS font-family value. A blank name falls back to Arial, backslashes and double
    /// quotes are escaped for a CSS string, and Arial and sans-serif follow as fallbacks.
    /// </summary>
    private static string CssFontFamilyStack(string fontFamily)
    {
        var normalized = string.IsNullOrWhiteSpace(fontFamily) ? "Arial" : fontFamily.Trim();
        var escaped = EscapeHtml(normalized
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal));
        return $"\"{escaped}\", Arial, sans-serif";
    }

    /// <summary>
    /// Chooses the logo markup in priority order: nothing when placement is hidden in any casing,
    /// an img tag when the company has a logo data URI, and otherwise a text mark. The text mark
    /// depends on the template. Modern shows initials beside the name with " Pty Ltd" removed,
    /// classic shows a triangle mark with the first word of the name, and the rest show the full
    /// name.
    /// </summary>
    private static string BuildLogoHtml(RenderParty company, InvoiceTemplateSettings settings, bool isModern, bool isClassic)
    {
        if (string.Equals(settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(company.LogoDataUri))
        {
            return $"<div class=\"{LogoSlotClass(settings)}\"><img class=\"logo-img\" src=\"{EscapeHtml(company.LogoDataUri)}\" alt=\"{EscapeHtml(company.Name)} logo\"></div>";
        }

        // Initials are the first characters of the first two space-separated words, upper-cased;
        // "acme widget co" gives AW, and a one-word name gives a single letter.
        var initials = string.Concat(company.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(part => part[0])).ToUpperInvariant();
        if (isModern)
        {
            return $$"""
<div class="{{LogoSlotClass(settings)}}">
<div class="brand-row">
  <div class="logo-mark">{{EscapeHtml(initials)}}</div>
  <div class="brand-logo">{{EscapeHtml(company.Name.Replace(" Pty Ltd", string.Empty, StringComparison.OrdinalIgnoreCase))}}<small>CONSULTING</small></div>
</div>
</div>
""";
        }

        if (isClassic)
        {
            return $$"""
<div class="{{LogoSlotClass(settings)}}">
<div class="brand-logo">
  <div class="logo-mark">△</div>
  {{EscapeHtml(company.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0])}}<small>SOLUTIONS</small>
</div>
</div>
""";
        }

        return $"<div class=\"{LogoSlotClass(settings)}\"><div class=\"brand-logo\">{EscapeHtml(company.Name)}</div></div>";
    }

    /// <summary>
    /// The slot class and the identity class carry the same placement class, so the centre and
    /// right placement rules can target the wrapper and the slot together.
    /// </summary>
    private static string LogoSlotClass(InvoiceTemplateSettings settings) =>
        "logo-slot " + LogoPlacementClass(settings);

    private static string IdentityClass(InvoiceTemplateSettings settings) =>
        "brand " + LogoPlacementClass(settings);

    /// <summary>
    /// Maps the placement setting to a CSS class. Matching is case-sensitive on the listed
    /// spellings, so "TOP-RIGHT" falls through to logo-left. The PDF header recognises only the
    /// lowercase hyphenated forms.
    /// </summary>
    private static string LogoPlacementClass(InvoiceTemplateSettings settings) =>
        settings.LogoPlacement switch
        {
            "top-centre" or "top-center" or "TopCentre" or "TopCenter" => "logo-centre",
            "top-right" or "TopRight" => "logo-right",
            "hidden" or "Hidden" => "logo-hidden",
            _ => "logo-left"
        };

    /// <summary>
    /// Sets the maximum logo image width, and unknown or null sizes get the 112px middle width. The
    /// PDF header reads the same small and large keys for its 34-, 62- or 48-point logo box.
    /// </summary>
    private static string LogoWidth(InvoiceTemplateSettings settings) =>
        settings.LogoSize switch
        {
            "small" => "76px",
            "large" => "150px",
            _ => "112px"
        };

    /// <summary>
    /// Header alignment: only the exact lowercase values centre, center and left are recognised,
    /// and anything else, including null, aligns right.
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
    /// Adds CSS per template family, checked in the order ledger, minimal, formal, so an id
    /// containing both ledger and minimal gets only the ledger rules. Ledger and minimal both hide
    /// the total card, as the PDF path does when it skips its card for those templates.
    /// </summary>
    private static string ExtraTemplateCss(InvoiceTemplateSettings settings, bool isLedger, bool isMinimal)
    {
        if (isLedger)
        {
            return """
.page { border-color: #6B7280; }
table, th, td { border: 1px solid #9CA3AF; }
.total-card { display: none; }
.top-content { grid-template-columns: 1fr 220px; }
""";
        }

        if (isMinimal)
        {
            return """
.page { border-color: #C9CDD3; }
.total-card { display: none; }
.brand-logo { text-transform: lowercase; font-size: calc(26px * var(--scale)); }
th { background: #FFFFFF !important; color: #111111 !important; border-bottom: 1px solid #111111; }
.payment { margin-top: 30px; }
""";
        }

        return settings.TemplateId.Contains("formal", StringComparison.OrdinalIgnoreCase)
            ? ".page { border-color: #8AA1B5; }"
            : string.Empty;
    }

    /// <summary>
    /// Case-insensitive test for compact density; it decides only the page padding in the style
    /// block.
    /// </summary>
    private static bool isCompact(InvoiceTemplateSettings settings) =>
        string.Equals(settings.LayoutDensity, "compact", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lays the invoice out as PDF pages in points on an A4 page whose origin is the bottom-left
    /// corner, so y starts near the top and decreases. The local y is shared with the nested
    /// NewPage and EnsureSpace functions and is passed by ref to the Draw helpers, each of which
    /// moves it below what it drew. The customer block and total card appear on the first page
    /// only. Later pages repeat the header and the table header.
    /// </summary>
    internal static IReadOnlyList<PdfPageContent> BuildPdfPagesCore(InvoiceRenderModel model, InvoiceLayoutTemplate template)
    {
        var settings = template.Settings ?? InvoiceTemplateCatalog.Find(template.TemplateId);
        var pages = new List<PdfPageContent>();
        // The first NewPage call assigns this before any use; the null-forgiving value only
        // satisfies definite assignment.
        PdfPageContent current = null!;
        var y = 0;
        var showTax = settings.ShowLineItemTax
            && !string.Equals(settings.TaxDisplayMode, "summary-only", StringComparison.OrdinalIgnoreCase);
        var showAccount = settings.ShowLineItemAccount;
        var isClassic = string.Equals(settings.TemplateId, "invoice/classic", StringComparison.OrdinalIgnoreCase);
        var isModern = string.Equals(settings.TemplateId, "invoice/modern", StringComparison.OrdinalIgnoreCase);
        var isFriendly = settings.TemplateId.Contains("friendly", StringComparison.OrdinalIgnoreCase);
        var isLedger = settings.TemplateId.Contains("ledger", StringComparison.OrdinalIgnoreCase);
        var isMinimal = settings.TemplateId.Contains("minimal", StringComparison.OrdinalIgnoreCase);
        var isFormal = settings.TemplateId.Contains("formal", StringComparison.OrdinalIgnoreCase);
        var title = isClassic || isLedger || isFormal ? "TAX INVOICE" : "INVOICE";
        // These are the raw setting colours, not the CssColour-filtered ones. PdfPageContent
        // parses them as hex and draws anything it cannot parse as black.
        var primary = settings.PrimaryColor;
        var secondary = settings.SecondaryColor;
        var accent = settings.AccentColor;
        var rowBorder = isClassic ? "#9AA8BA" : "#D4DEE8";
        // Header band colours: the fill is primary for classic, accent for friendly, white for
        // minimal and secondary otherwise. The text is white for classic and friendly and primary
        // for the rest.
        var tableHeaderFill = isClassic ? primary : isFriendly ? accent : isMinimal ? "#FFFFFF" : secondary;
        var tableHeaderInk = isClassic || isFriendly ? "#FFFFFF" : primary;
        var typography = PdfTypography.For(settings);

        // Starts a page: it resets y to 802, 40 points below the 842-point top edge, then draws
        // the frame, the draft and paid marks, and the header. Later pages pass true so the table
        // header repeats 10 points under the header block.
        void NewPage(bool repeatTable)
        {
            current = new PdfPageContent(PdfBaseFontFor(settings.FontFamily));
            pages.Add(current);
            y = 802;
            DrawPdfPageFrame(current, settings, isModern);
            DrawPdfDocumentStateMarks(current, model, settings, typography);
            DrawPdfHeader(current, model, template, settings, typography, title, primary, accent, isModern, isClassic, isLedger, isMinimal, ref y);
            if (repeatTable)
            {
                y -= 10;
                DrawPdfTableHeader(current, settings, typography, showAccount, showTax, isLedger, tableHeaderFill, tableHeaderInk, ref y);
            }
        }

        // Breaks to a new page when drawing the required points would take y below 92, which keeps
        // rows clear of the notes and template lines at y 34 and 24. For example, y = 150 with 70
        // required gives 80, which is below 92, so a new page starts before the row is drawn.
        void EnsureSpace(int required)
        {
            if (y - required < 92)
            {
                NewPage(true);
            }
        }

        // Sets the minimum row height: compact density uses 20 and any other density 26 at scale
        // 1, both scaled by the typography.
        var rowGap = string.Equals(settings.LayoutDensity, "compact", StringComparison.OrdinalIgnoreCase)
            ? typography.CompactRowGap
            : typography.StandardRowGap;
        // The first page is created without a table header because the customer block must sit
        // between the header and the table.
        NewPage(false);
        DrawPdfCustomerAndTotal(current, model, settings, typography, primary, accent, isModern, isFriendly, isLedger, isMinimal, ref y);
        // DrawPdfCustomerAndTotal leaves y at 470 or lower, so on page one the table header starts
        // at 450 or lower.
        y -= 20;
        DrawPdfTableHeader(current, settings, typography, showAccount, showTax, isLedger, tableHeaderFill, tableHeaderInk, ref y);
        foreach (var line in model.Lines)
        {
            // The description wrap width narrows when another column takes space: 40 characters
            // with an account column, 36 for ledger, otherwise 52.
            var wrapWidth = showAccount ? 40 : isLedger ? 36 : 52;
            var descriptionLines = Wrap(line.Description, wrapWidth);
            // Row height is the larger of the row gap and the base padding plus the wrapped lines.
            // At scale 1 with standard density and two lines, that is max(26, 14 + 2 × 10) = 34.
            var rowHeight = Math.Max(rowGap, typography.RowBasePadding + (descriptionLines.Count * typography.LineHeight));
            EnsureSpace(rowHeight);
            // y is passed by value here, and the loop itself moves y down by the row height after
            // drawing.
            DrawPdfLine(current, line, model.CurrencyCode, showAccount, showTax, isLedger, rowBorder, typography, y, descriptionLines);
            y -= rowHeight;
        }

        // Reserves 190 points for the totals and the payment footer together so they stay on one
        // page. If less remains, both move to a new page under a repeated table header.
        EnsureSpace(190);
        y -= 12;
        DrawPdfTotals(current, model, typography, primary, accent, isModern, isFriendly, isMinimal, ref y);
        y -= 28;
        DrawPdfPaymentFooter(current, model, template, settings, typography, primary, accent, isClassic, isModern, isFriendly, ref y);
        return pages;
    }

    /// <summary>
    /// The thin border is the same on every page. Modern adds an accent block inside the
    /// bottom-right corner of the frame.
    /// </summary>
    private static void DrawPdfPageFrame(PdfPageContent page, InvoiceTemplateSettings settings, bool isModern)
    {
        page.StrokeRect(18, 24, 559, 792, "#CBD5E1", 0.6m);
        if (isModern)
        {
            page.FillRect(500, 24, 77, 72, settings.AccentColor);
        }
    }

    /// <summary>
    /// Marks are drawn before the header, so later text paints over them. The draft text is a fixed
    /// pale colour, and the paid stamp is a green box spanning x 460 to 532 with its text centred
    /// at x 496.
    /// </summary>
    private static void DrawPdfDocumentStateMarks(PdfPageContent page, InvoiceRenderModel model, InvoiceTemplateSettings settings, PdfTypography typography)
    {
        if (settings.ShowDraftWatermark && model.State.Watermark.Contains("DRAFT", StringComparison.OrdinalIgnoreCase))
        {
            page.DrawTextCentered(300, 420, typography.Watermark, "DRAFT", "#F7E9CF");
        }

        if (settings.ShowPaidStamp && model.Totals.Due == 0)
        {
            page.StrokeRect(460, 694, 72, 30, "#059669", 1.2m);
            page.DrawTextCentered(496, 704, typography.PaidStamp, "PAID", "#059669");
        }
    }

    /// <summary>
    /// Draws the logo or its placeholder, the wordmark, the title, the optional company details and
    /// the invoice meta column, then a rule, and leaves y below the rule. The meta column at x 390
    /// shares rows with the company details instead of following them.
    /// </summary>
    private static void DrawPdfHeader(
        PdfPageContent page,
        InvoiceRenderModel model,
        InvoiceLayoutTemplate template,
        InvoiceTemplateSettings settings,
        PdfTypography typography,
        string title,
        string primary,
        string accent,
        bool isModern,
        bool isClassic,
        bool isLedger,
        bool isMinimal,
        ref int y)
    {
        if (!string.Equals(settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase))
        {
            var logoSize = settings.LogoSize switch
            {
                "small" => 34,
                "large" => 62,
                _ => 48
            };
            var logoY = y - logoSize;
            // Sets the logo x: centred placements centre the box on x 260, top-right starts at
            // 330, and every other value starts at 40. A large centred logo gives 260 - 31 = 229.
            var logoX = settings.LogoPlacement switch
            {
                "top-centre" or "top-center" => 260 - (logoSize / 2),
                "top-right" => 330,
                _ => 40
            };
            // A data URI that decodes to a supported JPEG or PNG is embedded. Otherwise an
            // outlined box with the company initials, centred inside it, takes its place.
            if (TryCreatePdfImage(model.Company.LogoDataUri, out var logo))
            {
                page.DrawImage(logo, logoX, logoY, logoSize, logoSize);
            }
            else
            {
                page.StrokeRect(logoX, logoY, logoSize, logoSize, primary, 0.8m);
                page.DrawTextCentered(logoX + (logoSize / 2), logoY + (logoSize / 2) - 5, typography.LogoInitials, CompanyInitials(model.Company.Name), primary);
            }

            // The wordmark sits 10 points right of the logo but never past 390, where the meta
            // column starts. Left placement with a 48-point logo gives 40 + 48 + 10 = 98.
            var wordmarkX = Math.Min(logoX + logoSize + 10, 390);
            if (settings.LogoPlacement == "top-right")
            {
                page.DrawTextRight(555, y - 42, isModern ? typography.WordmarkLarge : typography.WordmarkSmall, CompanyDisplayName(model.Company.Name), primary);
            }
            else
            {
                page.DrawText(wordmarkX, y - 14, isModern ? typography.Wordmark : typography.WordmarkLarge, CompanyDisplayName(model.Company.Name), primary);
                if (isModern)
                {
                    page.DrawText(wordmarkX, y - 30, typography.Fine, "CONSULTING", primary);
                }
            }
        }
        else
        {
            // With the logo hidden, only the display name is drawn, and ledger templates draw it
            // at the smaller initials size.
            page.DrawText(40, y - 15, isLedger ? typography.LogoInitials : typography.Wordmark, CompanyDisplayName(model.Company.Name), primary);
        }

        page.DrawTextRight(555, y - 14, isModern ? typography.DocumentTitleLarge : typography.DocumentTitle, title, primary);
        // Moves y below the logo and title band. The company details then move y down 12 after the
        // name and 11 for each of up to three address lines and for the tax number. The email line
        // does not move it.
        y -= 58;
        if (settings.ShowCompanyDetails)
        {
            page.DrawText(40, y, typography.Fine, model.Company.Name, "#000000");
            y -= 12;
            foreach (var addressLine in model.Company.AddressLines.Take(3))
            {
                page.DrawText(40, y, typography.Fine, addressLine, "#000000");
                y -= 11;
            }

            if (!string.IsNullOrWhiteSpace(model.Company.TaxNumber))
            {
                page.DrawText(40, y, typography.Fine, model.Company.TaxNumber, "#000000");
                y -= 11;
            }

            if (!string.IsNullOrWhiteSpace(model.Company.Email))
            {
                page.DrawText(40, y, typography.Fine, model.Company.Email, "#000000");
            }
        }

        // With company details off, the meta column starts at the top of the details area instead
        // of 45 points above where the details ended.
        var metaY = settings.ShowCompanyDetails ? y + 45 : y;
        page.DrawText(390, metaY, typography.Fine, "Invoice No:", primary);
        page.DrawTextRight(555, metaY, typography.Fine, model.InvoiceNumber, "#000000");
        metaY -= 16;
        page.DrawText(390, metaY, typography.Fine, "Invoice Date:", primary);
        page.DrawTextRight(555, metaY, typography.Fine, model.IssueDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture), "#000000");
        metaY -= 16;
        page.DrawText(390, metaY, typography.Fine, "Due Date:", primary);
        page.DrawTextRight(555, metaY, typography.Fine, model.DueDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture), "#000000");
        metaY -= 16;
        page.DrawText(390, metaY, typography.Fine, "Terms:", primary);
        page.DrawTextRight(555, metaY, typography.Fine, $"{model.DueDate.DayNumber - model.IssueDate.DayNumber} Days", "#000000");
        // The template line at y 44 is skipped for minimal templates and for versions of 0 or
        // below. The payment footer separately writes a template line at y 24 on the last page.
        if (template.Version > 0 && !isMinimal)
        {
            page.DrawTextRight(555, 44, typography.Micro, $"Template {template.TemplateId} v{template.Version}", "#94A3B8");
        }

        // Caps the rule at y 635 so short headers still leave the same top band. With company
        // details off, y is 802 - 58 = 744, so the rule is drawn at 635 and y then moves on to
        // 609, or 613 for ledger.
        y = Math.Min(y, 635);
        page.DrawLine(40, y, 555, y, isModern ? accent : primary, 0.7m);
        y -= isLedger ? 22 : 26;
    }

    private static void DrawPdfCustomerAndTotal(
        PdfPageContent page,
        InvoiceRenderModel model,
        InvoiceTemplateSettings settings,
        PdfTypography typography,
        string primary,
        string accent,
        bool isModern,
        bool isFriendly,
        bool isLedger,
        bool isMinimal,
        ref int y)
    {
        // The customer block starts at the current y and shows at most five address lines, 10
        // points apart.
        if (settings.ShowCustomerAddress)
        {
            page.DrawText(40, y, typography.Fine, "BILL TO", isFriendly ? accent : primary);
            y -= 13;
            page.DrawText(40, y, typography.BodyStrong, model.Customer.Name, "#000000");
            y -= 12;
            foreach (var addressLine in model.Customer.AddressLines.Take(5))
            {
                page.DrawText(40, y, typography.Fine, addressLine, "#000000");
                y -= 10;
            }
        }

        // The total card sits at a fixed position, x 420 to 555 and y 520 to 602, whatever y is.
        // Ledger and minimal templates leave it out.
        if (!isLedger && !isMinimal)
        {
            var cardX = 420;
            var cardY = 520;
            page.StrokeRect(cardX, cardY, 135, 82, isFriendly ? accent : primary, 0.8m);
            // Modern and friendly fill the top 38 points of the card with the accent colour and
            // write the heading and amount in white. Other templates write them in ink and add a
            // thin divider below the amount.
            if (isModern || isFriendly)
            {
                page.FillRect(cardX, cardY + 44, 135, 38, accent);
                page.DrawTextCentered(cardX + 67, cardY + 64, typography.Fine, "TOTAL DUE", "#FFFFFF");
                page.DrawTextCentered(cardX + 67, cardY + 47, typography.TotalAmount, Money(model.Totals.Due, model.CurrencyCode), "#FFFFFF");
            }
            else
            {
                page.DrawTextCentered(cardX + 67, cardY + 62, typography.Fine, "TOTAL DUE", primary);
                page.DrawTextCentered(cardX + 67, cardY + 45, typography.TotalAmount, Money(model.Totals.Due, model.CurrencyCode), "#000000");
                page.DrawLine(cardX + 10, cardY + 35, cardX + 125, cardY + 35, "#B8C4D2", 0.5m);
            }

            page.DrawText(cardX + 12, cardY + 22, typography.Tiny, "Amount Due", "#000000");
            page.DrawTextRight(cardX + 122, cardY + 22, typography.Tiny, Money(model.Totals.Due, model.CurrencyCode), "#000000");
            page.DrawText(cardX + 12, cardY + 7, typography.Tiny, "Amount Paid", "#000000");
            page.DrawTextRight(cardX + 122, cardY + 7, typography.Tiny, Money(model.Totals.Paid, model.CurrencyCode), "#000000");
        }

        // Clamping y to 470 keeps the table below the card's bottom edge at 520, even when the
        // customer block is short or hidden.
        y = Math.Min(y, 470);
    }

    /// <summary>
    /// Draws a column header band 17 points tall directly below y, then moves y down 28 to leave
    /// room before the first row's baseline. Templates whose id contains minimal get an underline
    /// instead of a filled band.
    /// </summary>
    private static void DrawPdfTableHeader(
        PdfPageContent page,
        InvoiceTemplateSettings settings,
        PdfTypography typography,
        bool showAccount,
        bool showTax,
        bool isLedger,
        string fill,
        string ink,
        ref int y)
    {
        if (!settings.TemplateId.Contains("minimal", StringComparison.OrdinalIgnoreCase))
        {
            page.FillRect(40, y - 17, 515, 17, fill);
        }
        else
        {
            page.DrawLine(40, y - 17, 555, y - 17, "#111111", 0.8m);
        }

        if (isLedger)
        {
            page.DrawText(46, y - 12, typography.Tiny, "CODE", ink);
            page.DrawText(86, y - 12, typography.Tiny, "DESCRIPTION", ink);
            page.DrawTextRight(375, y - 12, typography.Tiny, "QTY", ink);
            page.DrawTextRight(425, y - 12, typography.Tiny, "UNIT", ink);
            // Ledger always has a tax heading, labelled GST when line tax is shown and TAX
            // otherwise.
            page.DrawTextRight(475, y - 12, typography.Tiny, showTax ? "GST" : "TAX", ink);
            page.DrawTextRight(548, y - 12, typography.Tiny, "AMOUNT", ink);
        }
        else
        {
            page.DrawText(46, y - 12, typography.Tiny, "DESCRIPTION", ink);
            if (showAccount)
            {
                page.DrawText(224, y - 12, typography.Tiny, "ACCOUNT", ink);
            }

            page.DrawTextRight(350, y - 12, typography.Tiny, "QTY", ink);
            page.DrawTextRight(432, y - 12, typography.Tiny, "UNIT PRICE", ink);
            if (showTax)
            {
                page.DrawText(446, y - 12, typography.Tiny, "GST", ink);
            }

            page.DrawTextRight(548, y - 12, typography.Tiny, "AMOUNT", ink);
        }

        y -= 28;
    }

    /// <summary>
    /// Draws one table row with its baseline at y. The first description line uses the body size
    /// and later wrapped lines use the fine size, each one LineHeight lower. Quantity, unit price,
    /// the optional tax label and the amount share the first line. Ledger rows put the short
    /// account code in the code column; other rows show it only when the account column is on.
    /// </summary>
    private static void DrawPdfLine(
        PdfPageContent page,
        InvoiceRenderLine line,
        string currencyCode,
        bool showAccount,
        bool showTax,
        bool isLedger,
        string rowBorder,
        PdfTypography typography,
        int y,
        IReadOnlyList<string> descriptionLines)
    {
        var bodySize = typography.Body;
        var fineSize = typography.Fine;
        if (isLedger)
        {
            page.DrawText(46, y, bodySize, ShortAccountCode(line.Account), "#000000");
            page.DrawText(86, y, bodySize, descriptionLines[0], "#000000");
            for (var index = 1; index < descriptionLines.Count; index++)
            {
                page.DrawText(86, y - (index * typography.LineHeight), fineSize, descriptionLines[index], "#000000");
            }
        }
        else
        {
            page.DrawText(46, y, bodySize, descriptionLines[0], "#000000");
            for (var index = 1; index < descriptionLines.Count; index++)
            {
                page.DrawText(46, y - (index * typography.LineHeight), fineSize, descriptionLines[index], "#000000");
            }

            if (showAccount)
            {
                page.DrawText(224, y, fineSize, ShortAccountCode(line.Account), "#000000");
            }
        }

        page.DrawTextRight(350, y, bodySize, line.Quantity.ToString("0.##", CultureInfo.InvariantCulture), "#000000");
        page.DrawTextRight(432, y, fineSize, Money(line.UnitAmount, currencyCode), "#000000");
        if (showTax)
        {
            page.DrawText(446, y, fineSize, TaxLabel(line.TaxType), "#000000");
        }

        page.DrawTextRight(548, y, fineSize, Money(line.LineAmount, currencyCode), "#000000");
        // The row rule is y minus lines × LineHeight, one LineHeight below the last description
        // line. With two lines and a LineHeight of 10 it sits 20 points below y, inside the
        // 34-point row the caller reserved.
        var borderY = y - typography.LineHeight - ((descriptionLines.Count - 1) * typography.LineHeight);
        page.DrawLine(40, borderY, 555, borderY, rowBorder, 0.45m);
    }

    /// <summary>
    /// Draws subtotal, tax, payments and total due, with labels at x 390 and amounts right-aligned
    /// at 555. It steps y down by 16, 16, 9 and 17, so the rule falls between payments and the
    /// total line, and y ends on the total line's baseline.
    /// </summary>
    private static void DrawPdfTotals(
        PdfPageContent page,
        InvoiceRenderModel model,
        PdfTypography typography,
        string primary,
        string accent,
        bool isModern,
        bool isFriendly,
        bool isMinimal,
        ref int y)
    {
        var totalColour = isFriendly ? accent : primary;
        var labelX = 390;
        var rightX = 555;
        page.DrawText(labelX, y, typography.Fine, "Subtotal", "#000000");
        page.DrawTextRight(rightX, y, typography.Fine, Money(model.Totals.Subtotal, model.CurrencyCode), "#000000");
        y -= 16;
        page.DrawText(labelX, y, typography.Fine, "GST (10%)", "#000000");
        page.DrawTextRight(rightX, y, typography.Fine, Money(model.Totals.Tax, model.CurrencyCode), "#000000");
        y -= 16;
        page.DrawText(labelX, y, typography.Fine, "Payments Received", "#000000");
        page.DrawTextRight(rightX, y, typography.Fine, Money(model.Totals.Paid, model.CurrencyCode), "#000000");
        y -= 9;
        page.DrawLine(labelX, y, rightX, y, isMinimal ? "#111111" : isModern ? accent : primary, 0.8m);
        y -= 17;
        page.DrawText(labelX, y, typography.BodyStrong, "TOTAL DUE", totalColour);
        page.DrawTextRight(rightX, y, typography.BodyStrong, Money(model.Totals.Due, model.CurrencyCode), totalColour);
    }

    /// <summary>
    /// Draws the payment instructions and the remittance text, each wrapped at 58 characters and
    /// held to three lines. Then it draws the footer text, and at fixed y 34 and 24 in the bottom
    /// margin, the notes and the template line.
    /// </summary>
    private static void DrawPdfPaymentFooter(
        PdfPageContent page,
        InvoiceRenderModel model,
        InvoiceLayoutTemplate template,
        InvoiceTemplateSettings settings,
        PdfTypography typography,
        string primary,
        string accent,
        bool isClassic,
        bool isModern,
        bool isFriendly,
        ref int y)
    {
        var headingColour = isFriendly ? accent : primary;
        if (isModern)
        {
            // Modern draws a secondary-colour panel from y - 54 to y + 16 behind the block, with
            // an accent divider at x 360.
            page.FillRect(40, y - 54, 515, 70, settings.SecondaryColor);
            page.DrawLine(360, y - 44, 360, y + 4, accent, 0.5m);
        }

        page.DrawText(48, y, typography.Fine, "PAYMENT INSTRUCTIONS", headingColour);
        y -= 17;
        foreach (var instructionLine in Wrap(settings.PaymentInstructions, 58).Take(3))
        {
            page.DrawText(48, y, typography.Fine, instructionLine, "#000000");
            y -= 11;
        }

        foreach (var remittanceLine in Wrap(model.Remittance, 58).Take(3))
        {
            page.DrawText(48, y, typography.Fine, remittanceLine, "#000000");
            y -= 11;
        }

        if (model.Payments.Count == 0)
        {
            page.DrawText(48, y, typography.Fine, "No payment allocations recorded.", "#000000");
            y -= 11;
        }

        // The footer text sits 24 points below the last text line but never below y 58. A last
        // line at y 120 gives 96, while one at y 70 is held at 58.
        var footerY = Math.Max(58, y - 24);
        if (isClassic)
        {
            page.DrawLine(40, footerY + 8, 240, footerY + 8, primary, 0.5m);
            page.DrawLine(360, footerY + 8, 555, footerY + 8, primary, 0.5m);
            page.DrawTextCentered(300, footerY, typography.FooterClassic, settings.FooterText, primary);
        }
        else
        {
            page.DrawText(isModern ? 390 : 48, footerY, isFriendly ? typography.SmallTitle : typography.Body, settings.FooterText, isFriendly ? accent : primary);
        }

        page.DrawText(40, 34, typography.Micro, model.Notes, "#64748B");
        page.DrawText(40, 24, typography.Micro, $"Template {template.TemplateId} v{template.Version}. {template.Footer}", "#94A3B8");
    }

    /// <summary>
    /// Holds image pixels together with the PDF filter they are stored under: raw JPEG bytes with
    /// DCTDecode, or zlib-compressed RGB with FlateDecode.
    /// </summary>
    internal sealed record PdfImageData(
        byte[] Bytes,
        int PixelWidth,
        int PixelHeight,
        string Filter);

    /// <summary>
    /// Gives point sizes for every PDF text role and row metric, each a base size times the clamped
    /// font scale.
    /// </summary>
    private sealed record PdfTypography(double Scale)
    {
        public static PdfTypography For(InvoiceTemplateSettings settings) =>
            new(ClampedFontScale(settings));

        public int Micro => Size(6);
        public int Tiny => Size(7);
        public int Fine => Size(8);
        public int Body => Size(8.2);
        public int BodyStrong => Size(10);
        public int SmallTitle => Size(11);
        public int LogoInitials => Size(13);
        public int WordmarkSmall => Size(12);
        public int WordmarkLarge => Size(14);
        public int Wordmark => Size(16);
        public int TotalAmount => Size(16);
        public int PaidStamp => Size(18);
        public int DocumentTitle => Size(22);
        public int DocumentTitleLarge => Size(24);
        public int FooterClassic => Size(16);
        public int Watermark => Size(52);
        public int LineHeight => Size(10);
        public int RowBasePadding => Size(14);
        public int CompactRowGap => Size(20);
        public int StandardRowGap => Size(26);

        /// <summary>
        /// Rounds half away from zero and never returns less than 5. Body 8.2 at scale 1 gives 8,
        /// Micro 6 at 0.75 gives 4.5, which rounds to 5, and LineHeight 10 at 1.35 gives 14.
        /// </summary>
        private int Size(double baseSize) =>
            Math.Max(5, (int)Math.Round(baseSize * Scale, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Collects one page's content-stream operators as text, along with the images they reference.
    /// Every text command selects the font resource /F1, which SimplePdfWriter binds to one font
    /// object shared by all pages.
    /// </summary>
    internal sealed class PdfPageContent
    {
        private readonly StringBuilder _commands = new();
        private readonly List<PdfImageResource> _images = new();

        /// <summary>
        /// A blank name falls back to Helvetica, and SimplePdfWriter later turns any name other
        /// than Courier, Times-Roman or Helvetica into Helvetica as well.
        /// </summary>
        public PdfPageContent(string baseFont = "Helvetica")
        {
            BaseFont = string.IsNullOrWhiteSpace(baseFont) ? "Helvetica" : baseFont;
        }

        public string BaseFont { get; }

        /// <summary>
        /// Sets the fill colour, then writes one text object: it selects /F1 at the given size,
        /// moves to x,y and shows the escaped string. Each call sets its own colour, so calls do
        /// not depend on one another.
        /// </summary>
        public void DrawText(int x, int y, int size, string text, string colour = "#111827")
        {
            _commands
                .Append(PdfColour(colour, fill: true))
                .AppendLine();
            _commands
                .Append("BT /F1 ").Append(size.ToString(CultureInfo.InvariantCulture)).Append(" Tf ")
                .Append(x.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(y.ToString(CultureInfo.InvariantCulture)).Append(" Td (")
                .Append(EscapePdf(text)).AppendLine(") Tj ET");
        }

        /// <summary>
        /// The text's right edge lands near rightX only approximately, because the offset comes
        /// from estimated width rather than real glyph metrics.
        /// </summary>
        public void DrawTextRight(int rightX, int y, int size, string text, string colour = "#111827")
        {
            var estimatedWidth = EstimateTextWidth(text, size);
            DrawText(rightX - estimatedWidth, y, size, text, colour);
        }

        /// <summary>
        /// For example, "PAID" at size 18 has an estimated width of ceil(4 × 18 × 0.52) = 38, so it
        /// starts 19 points left of the centre.
        /// </summary>
        public void DrawTextCentered(int centerX, int y, int size, string text, string colour = "#111827")
        {
            var estimatedWidth = EstimateTextWidth(text, size);
            DrawText(centerX - (estimatedWidth / 2), y, size, text, colour);
        }

        /// <summary>
        /// The fill uses the non-stroking colour operator rg with re f. StrokeRect and DrawLine
        /// instead set the stroking colour RG and a line width before painting.
        /// </summary>
        public void FillRect(int x, int y, int width, int height, string colour)
        {
            _commands
                .Append(PdfColour(colour, fill: true))
                .AppendLine();
            _commands
                .Append(x.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(y.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(width.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(height.ToString(CultureInfo.InvariantCulture)).AppendLine(" re f");
        }

        public void StrokeRect(int x, int y, int width, int height, string colour, decimal lineWidth = 1)
        {
            _commands
                .Append(PdfColour(colour, fill: false))
                .AppendLine();
            _commands
                .Append(lineWidth.ToString("0.###", CultureInfo.InvariantCulture)).AppendLine(" w");
            _commands
                .Append(x.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(y.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(width.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(height.ToString(CultureInfo.InvariantCulture)).AppendLine(" re S");
        }

        public void DrawLine(int x1, int y1, int x2, int y2, string colour, decimal lineWidth = 1)
        {
            _commands
                .Append(PdfColour(colour, fill: false))
                .AppendLine();
            _commands
                .Append(lineWidth.ToString("0.###", CultureInfo.InvariantCulture)).AppendLine(" w");
            _commands
                .Append(x1.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(y1.ToString(CultureInfo.InvariantCulture)).Append(" m ")
                .Append(x2.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(y2.ToString(CultureInfo.InvariantCulture)).AppendLine(" l S");
        }

        /// <summary>
        /// Registers the image under the next page-local name (Im1, Im2, and so on). It draws the
        /// image inside q and Q so the cm transform, which scales the unit image square to width ×
        /// height at x,y, does not affect later commands. Drawing the same image twice adds two
        /// resources.
        /// </summary>
        public void DrawImage(PdfImageData image, int x, int y, int width, int height)
        {
            var resource = new PdfImageResource($"Im{_images.Count + 1}", image);
            _images.Add(resource);
            _commands.AppendLine("q");
            _commands
                .Append(width.ToString(CultureInfo.InvariantCulture)).Append(" 0 0 ")
                .Append(height.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(x.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(y.ToString(CultureInfo.InvariantCulture)).AppendLine(" cm");
            _commands.Append('/').Append(resource.Name).AppendLine(" Do");
            _commands.AppendLine("Q");
        }

        public string Commands => _commands.ToString();

        public IReadOnlyList<PdfImageResource> Images => _images;

        private static int EstimateTextWidth(string text, int size)
        {
            // Helvetica-like fallback metrics for left/right alignment without shipping a font program.
            return (int)Math.Ceiling(text.Length * size * 0.52);
        }

        /// <summary>
        /// Converts a colour to PDF operator text with components from 0 to 1; "#FF8000" gives "1
        /// 0.502 0 rg" for a fill.
        /// </summary>
        private static string PdfColour(string colour, bool fill)
        {
            var (r, g, b) = ParseHexColour(colour);
            return string.Create(
                CultureInfo.InvariantCulture,
                $"{r:0.###} {g:0.###} {b:0.###} {(fill ? "rg" : "RG")}");
        }

        /// <summary>
        /// Accepts 6 or 3 hex digits with an optional leading #, and doubles each digit of the
        /// short form, so "#abc" becomes aabbcc. Any other length or a non-hex digit yields black.
        /// </summary>
        private static (decimal R, decimal G, decimal B) ParseHexColour(string colour)
        {
            var normalized = colour.Trim();
            if (normalized.StartsWith('#'))
            {
                normalized = normalized[1..];
            }

            if (normalized.Length == 3)
            {
                normalized = string.Concat(normalized.Select(character => new string(character, 2)));
            }

            if (normalized.Length != 6
                || !int.TryParse(normalized[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r)
                || !int.TryParse(normalized.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g)
                || !int.TryParse(normalized.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
            {
                return (0, 0, 0);
            }

            return (r / 255m, g / 255m, b / 255m);
        }

        /// <summary>
        /// Backslashes are escaped first, so the backslashes added before parentheses are not
        /// doubled. Line breaks become spaces because each call shows one line.
        /// </summary>
        private static string EscapePdf(string value)
        {
            return value
                .Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("(", "\\(", StringComparison.Ordinal)
                .Replace(")", "\\)", StringComparison.Ordinal)
                .Replace("\r", " ", StringComparison.Ordinal)
                .Replace("\n", " ", StringComparison.Ordinal);
        }
    }

    internal sealed record PdfImageResource(string Name, PdfImageData Image);

    /// <summary>
    /// Serialises pages into a PDF 1.4 file: objects are collected in order, their byte offsets are
    /// recorded while writing, and a cross-reference table and trailer follow.
    /// </summary>
    internal static class SimplePdfWriter
    {
        public static byte[] Write(IReadOnlyList<PdfPageContent> pages)
        {
            // Object numbers are the 1-based positions in this list, which AddObject and
            // AddObjectBytes return.
            var objects = new List<byte[]>();
            int AddObject(string value)
            {
                objects.Add(Encoding.ASCII.GetBytes(value));
                return objects.Count;
            }

            int AddObjectBytes(byte[] value)
            {
                objects.Add(value);
                return objects.Count;
            }

            // Only the first page's base font is used, and it applies to every page. With no
            // pages, Helvetica is used and an empty page tree is written.
            var baseFont = pages.Count > 0
                ? SanitizeBaseFont(pages[0].BaseFont)
                : "Helvetica";
            // The catalog names object 2 by literal number, which holds because the pages tree is
            // added second. The tree starts as a placeholder and is rewritten once the page ids
            // are known.
            var catalogId = AddObject("<< /Type /Catalog /Pages 2 0 R >>");
            var pagesId = AddObject("<< /Type /Pages /Kids [] /Count 0 >>");
            var fontId = AddObject($"<< /Type /Font /Subtype /Type1 /BaseFont /{baseFont} >>");
            var pageIds = new List<int>();
            foreach (var page in pages)
            {
                var imageObjectIds = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var image in page.Images)
                {
                    // Image objects are added before each page's content and page objects, so
                    // their ids are known when the /XObject dictionary is built.
                    imageObjectIds[image.Name] = AddObjectBytes(BuildImageObject(image.Image));
                }

                // Encoding.ASCII replaces non-ASCII characters with ?, and /Length counts the same
                // encoded bytes that form the stream body.
                var contentBytes = Encoding.ASCII.GetBytes(page.Commands);
                var contentId = AddObjectBytes(Encoding.ASCII.GetBytes($"<< /Length {contentBytes.Length} >>\nstream\n{page.Commands}endstream"));
                var xObjectResources = imageObjectIds.Count == 0
                    ? string.Empty
                    : " /XObject << " + string.Join(' ', imageObjectIds.Select(pair => $"/{pair.Key} {pair.Value} 0 R")) + " >>";
                // Each page declares an A4 MediaBox of 595 × 842 points and binds the shared font
                // as /F1.
                var pageId = AddObject(
                    $"<< /Type /Page /Parent {pagesId} 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 {fontId} 0 R >>{xObjectResources} >> /Contents {contentId} 0 R >>");
                pageIds.Add(pageId);
            }

            objects[pagesId - 1] = Encoding.ASCII.GetBytes(
                $"<< /Type /Pages /Kids [{string.Join(' ', pageIds.Select(id => $"{id} 0 R"))}] /Count {pages.Count} >>");

            using var stream = new MemoryStream();
            // NewLine is "\n", so each cross-reference entry, which ends in a space plus newline,
            // is exactly the 20 bytes the format requires.
            using var writer = new StreamWriter(stream, Encoding.ASCII, leaveOpen: true) { NewLine = "\n" };
            writer.WriteLine("%PDF-1.4");
            // Entry 0 stands for the free object 0, so offsets[i] is object i's position and
            // Skip(1) lists only real objects.
            var offsets = new List<long> { 0 };
            for (var index = 0; index < objects.Count; index++)
            {
                // The writer is flushed before reading Position and before raw bytes go straight
                // to the stream. Otherwise buffered text would land after the object body and the
                // recorded offsets would be wrong.
                writer.Flush();
                offsets.Add(stream.Position);
                writer.Write(index + 1);
                writer.WriteLine(" 0 obj");
                writer.Flush();
                stream.Write(objects[index]);
                writer.WriteLine();
                writer.WriteLine("endobj");
            }

            writer.Flush();
            // startxref must point at the xref keyword, so its position is taken after flushing.
            var xrefStart = stream.Position;
            writer.WriteLine("xref");
            writer.WriteLine($"0 {objects.Count + 1}");
            writer.WriteLine("0000000000 65535 f ");
            foreach (var offset in offsets.Skip(1))
            {
                writer.WriteLine($"{offset:0000000000} 00000 n ");
            }

            writer.WriteLine("trailer");
            writer.WriteLine($"<< /Size {objects.Count + 1} /Root {catalogId} 0 R >>");
            writer.WriteLine("startxref");
            writer.WriteLine(xrefStart.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine("%%EOF");
            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>
        /// Wraps image bytes in a stream object: a dictionary with size, RGB colour space, 8 bits
        /// per component, filter and exact length, then the bytes, then endstream. It is built as a
        /// byte array because the image data is binary and cannot go through the ASCII text writer.
        /// </summary>
        private static byte[] BuildImageObject(PdfImageData image)
        {
            var prefix = Encoding.ASCII.GetBytes(
                $"<< /Type /XObject /Subtype /Image /Width {image.PixelWidth} /Height {image.PixelHeight} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /{image.Filter} /Length {image.Bytes.Length} >>\nstream\n");
            var suffix = Encoding.ASCII.GetBytes("\nendstream");
            var result = new byte[prefix.Length + image.Bytes.Length + suffix.Length];
            Buffer.BlockCopy(prefix, 0, result, 0, prefix.Length);
            Buffer.BlockCopy(image.Bytes, 0, result, prefix.Length, image.Bytes.Length);
            Buffer.BlockCopy(suffix, 0, result, prefix.Length + image.Bytes.Length, suffix.Length);
            return result;
        }

        private static string SanitizeBaseFont(string baseFont) =>
            baseFont is "Courier" or "Times-Roman" or "Helvetica"
                ? baseFont
                : "Helvetica";
    }

    /// <summary>
    /// Supplies the PDF logo placeholder text: "north star" gives NS, and a blank name gives A1
    /// because no words remain.
    /// </summary>
    private static string CompanyInitials(string companyName)
    {
        var initials = string.Concat(companyName
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(part => part[0]));
        return string.IsNullOrWhiteSpace(initials) ? "A1" : initials.ToUpperInvariant();
    }

    /// <summary>
    /// Removes the suffixes wherever they occur, ignoring case, so "Acme Pty Ltd" becomes "Acme".
    /// </summary>
    private static string CompanyDisplayName(string companyName) =>
        companyName.Replace(" Pty Ltd", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" Limited", string.Empty, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the account text up to the first space, so "200 - Sales" gives 200. With no space,
    /// or a space at index 0, the whole string is returned.
    /// </summary>
    private static string ShortAccountCode(string account)
    {
        var separator = account.IndexOf(' ', StringComparison.Ordinal);
        return separator > 0 ? account[..separator] : account;
    }

    /// <summary>
    /// Shortens the tax label for the narrow PDF column by checking GST, INPUT and OUTPUT in that
    /// order as substrings, so "GST on Income" gives GST. Anything else is cut to eight characters,
    /// so "BAS Excluded" gives "BAS Excl".
    /// </summary>
    private static string TaxLabel(string taxType)
    {
        if (taxType.Contains("GST", StringComparison.OrdinalIgnoreCase))
        {
            return "GST";
        }

        if (taxType.Contains("INPUT", StringComparison.OrdinalIgnoreCase))
        {
            return "INPUT";
        }

        if (taxType.Contains("OUTPUT", StringComparison.OrdinalIgnoreCase))
        {
            return "OUTPUT";
        }

        return taxType.Length <= 8 ? taxType : taxType[..8];
    }

    /// <summary>
    /// Maps the template font name to a standard PDF font by substring: monospace names to Courier,
    /// the listed serif names to Times-Roman, and everything else to Helvetica.
    /// </summary>
    private static string PdfBaseFontFor(string fontFamily)
    {
        if (fontFamily.Contains("mono", StringComparison.OrdinalIgnoreCase)
            || fontFamily.Contains("menlo", StringComparison.OrdinalIgnoreCase)
            || fontFamily.Contains("consolas", StringComparison.OrdinalIgnoreCase)
            || fontFamily.Contains("courier", StringComparison.OrdinalIgnoreCase))
        {
            return "Courier";
        }

        if (fontFamily.Contains("georgia", StringComparison.OrdinalIgnoreCase)
            || fontFamily.Contains("merriweather", StringComparison.OrdinalIgnoreCase)
            || fontFamily.Contains("playfair", StringComparison.OrdinalIgnoreCase)
            || fontFamily.Contains("garamond", StringComparison.OrdinalIgnoreCase)
            || fontFamily.Contains("palatino", StringComparison.OrdinalIgnoreCase)
            || fontFamily.Contains("times", StringComparison.OrdinalIgnoreCase)
            || fontFamily.Contains("baskerville", StringComparison.OrdinalIgnoreCase))
        {
            return "Times-Roman";
        }

        return "Helvetica";
    }

    /// <summary>
    /// Accepts only base64 data URIs starting with data:image/ and judges the format from the
    /// metadata before the first comma. JPEG bytes are embedded as they are once a frame size is
    /// found, while PNG must decode as 8-bit RGB or RGBA. On false, image stays null and the header
    /// falls back to the initials box.
    /// </summary>
    internal static bool TryCreatePdfImage(string? dataUri, out PdfImageData image)
    {
        image = null!;
        if (string.IsNullOrWhiteSpace(dataUri))
        {
            return false;
        }

        var commaIndex = dataUri.IndexOf(',', StringComparison.Ordinal);
        if (!dataUri.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) || commaIndex < 0)
        {
            return false;
        }

        var metadata = dataUri[..commaIndex];
        if (!metadata.Contains(";base64", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(dataUri[(commaIndex + 1)..]);
        }
        catch (FormatException)
        {
            return false;
        }

        // A JPEG whose size cannot be read falls through to the PNG test, which fails unless the
        // metadata also mentions png.
        if (metadata.Contains("jpeg", StringComparison.OrdinalIgnoreCase)
            || metadata.Contains("jpg", StringComparison.OrdinalIgnoreCase))
        {
            if (TryReadJpegSize(bytes, out var jpgWidth, out var jpgHeight))
            {
                image = new PdfImageData(bytes, jpgWidth, jpgHeight, "DCTDecode");
                return true;
            }
        }

        if (metadata.Contains("png", StringComparison.OrdinalIgnoreCase)
            && TryReadPngAsRgb(bytes, out var rgb, out var pngWidth, out var pngHeight))
        {
            image = new PdfImageData(rgb, pngWidth, pngHeight, "FlateDecode");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Finds the image size by walking marker segments from the start. Bytes other than 0xFF are
    /// skipped, and the standalone start and end markers carry no length. Every other segment has a
    /// two-byte length that includes itself, so index += length jumps to the next marker.
    /// </summary>
    private static bool TryReadJpegSize(byte[] bytes, out int width, out int height)
    {
        width = 0;
        height = 0;
        // The first two bytes must be the JPEG start-of-image marker.
        if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8)
        {
            return false;
        }

        var index = 2;
        while (index + 9 < bytes.Length)
        {
            if (bytes[index] != 0xFF)
            {
                index++;
                continue;
            }

            var marker = bytes[index + 1];
            index += 2;
            if (marker is 0xD8 or 0xD9)
            {
                continue;
            }

            if (index + 1 >= bytes.Length)
            {
                return false;
            }

            var length = ReadBigEndianUInt16(bytes, index);
            if (length < 2 || index + length > bytes.Length)
            {
                return false;
            }

            // In a start-of-frame segment, measured from the length field, precision sits at
            // offset 2, then height and width as big-endian 16-bit values at offsets 3 and 5.
            var isStartOfFrame = marker is
                0xC0 or 0xC1 or 0xC2 or 0xC3 or 0xC5 or 0xC6 or 0xC7 or
                0xC9 or 0xCA or 0xCB or 0xCD or 0xCE or 0xCF;
            if (isStartOfFrame)
            {
                height = ReadBigEndianUInt16(bytes, index + 3);
                width = ReadBigEndianUInt16(bytes, index + 5);
                return width > 0 && height > 0;
            }

            index += length;
        }

        return false;
    }

    /// <summary>
    /// Reads the chunks, keeping the IHDR size and format and concatenating the IDAT data. It then
    /// inflates that data, reverses each scanline's filter and writes RGB with alpha blended onto
    /// white. The result is recompressed with zlib for FlateDecode.
    /// </summary>
    private static bool TryReadPngAsRgb(byte[] bytes, out byte[] compressedRgbBytes, out int width, out int height)
    {
        compressedRgbBytes = Array.Empty<byte>();
        width = 0;
        height = 0;

        // The first eight bytes must equal the PNG signature. 33 bytes is the smallest length that
        // holds the signature plus a complete IHDR chunk.
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        if (bytes.Length < 33 || !bytes.AsSpan(0, 8).SequenceEqual(signature))
        {
            return false;
        }

        var offset = 8;
        var bitDepth = 0;
        var colourType = 0;
        using var idat = new MemoryStream();
        while (offset + 12 <= bytes.Length)
        {
            // Each chunk is a length, a type, the data and a 4-byte CRC, which is skipped. The
            // bounds test rejects lengths that would run past the end, including negative ones
            // from a high first byte.
            var length = ReadBigEndianInt32(bytes, offset);
            offset += 4;
            if (length < 0 || offset + 4 + length + 4 > bytes.Length)
            {
                return false;
            }

            var type = Encoding.ASCII.GetString(bytes, offset, 4);
            offset += 4;
            if (type == "IHDR")
            {
                width = ReadBigEndianInt32(bytes, offset);
                height = ReadBigEndianInt32(bytes, offset + 4);
                bitDepth = bytes[offset + 8];
                colourType = bytes[offset + 9];
            }
            else if (type == "IDAT")
            {
                idat.Write(bytes, offset, length);
            }
            else if (type == "IEND")
            {
                break;
            }

            offset += length + 4;
        }

        // Rejects palette or greyscale images, any bit depth other than 8, and files without IDAT
        // data.
        if (width <= 0 || height <= 0 || bitDepth != 8 || colourType is not (2 or 6) || idat.Length == 0)
        {
            return false;
        }

        // Each decoded row is one filter byte followed by width × bytesPerPixel bytes. Width 10 in
        // RGBA gives a 40-byte stride and 41 bytes per row, so decoded must hold at least 41 ×
        // height bytes.
        var bytesPerPixel = colourType == 6 ? 4 : 3;
        var stride = width * bytesPerPixel;
        byte[] decoded;
        try
        {
            idat.Position = 0;
            // The IDAT data forms one zlib stream across all chunks, so it is inflated only after
            // concatenation. Corrupt data raises InvalidDataException, and the method returns
            // false.
            using var zlib = new ZLibStream(idat, CompressionMode.Decompress);
            using var decodedStream = new MemoryStream();
            zlib.CopyTo(decodedStream);
            decoded = decodedStream.ToArray();
        }
        catch (InvalidDataException)
        {
            return false;
        }

        if (decoded.Length < (stride + 1) * height)
        {
            return false;
        }

        var rgb = new byte[width * height * 3];
        // previous starts as zeros, which the first row uses as its up and upper-left neighbours.
        // The two buffers swap after each row, so the row just decoded becomes the next row's
        // previous.
        var previous = new byte[stride];
        var current = new byte[stride];
        var sourceOffset = 0;
        var outputOffset = 0;
        for (var row = 0; row < height; row++)
        {
            var filter = decoded[sourceOffset++];
            Array.Copy(decoded, sourceOffset, current, 0, stride);
            sourceOffset += stride;
            UnfilterPngScanline(current, previous, bytesPerPixel, filter);

            for (var x = 0; x < width; x++)
            {
                var source = x * bytesPerPixel;
                if (colourType == 6)
                {
                    // RGBA pixels are blended over white because the embedded image is declared as
                    // plain RGB with no alpha channel.
                    var alpha = current[source + 3];
                    rgb[outputOffset++] = BlendAgainstWhite(current[source], alpha);
                    rgb[outputOffset++] = BlendAgainstWhite(current[source + 1], alpha);
                    rgb[outputOffset++] = BlendAgainstWhite(current[source + 2], alpha);
                }
                else
                {
                    rgb[outputOffset++] = current[source];
                    rgb[outputOffset++] = current[source + 1];
                    rgb[outputOffset++] = current[source + 2];
                }
            }

            (previous, current) = (current, previous);
        }

        using var compressedStream = new MemoryStream();
        // The inner using closes the zlib stream before ToArray, so its final compressed block is
        // written, while leaveOpen keeps the memory stream readable.
        using (var zlib = new ZLibStream(compressedStream, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            zlib.Write(rgb);
        }

        compressedRgbBytes = compressedStream.ToArray();
        return true;
    }

    /// <summary>
    /// Blends linearly onto white with integer division, so black at alpha 128 gives (0 + 255 ×
    /// 127) / 255 = 127. Fully opaque and fully transparent pixels skip the arithmetic.
    /// </summary>
    private static byte BlendAgainstWhite(byte channel, byte alpha)
    {
        if (alpha == 255)
        {
            return channel;
        }

        if (alpha == 0)
        {
            return 255;
        }

        return (byte)(((channel * alpha) + (255 * (255 - alpha))) / 255);
    }

    /// <summary>
    /// Reverses a PNG row filter in place, working left to right so that left already holds
    /// reconstructed bytes. Sums wrap modulo 256 through the byte cast, and the average filter uses
    /// floor((left + up) / 2). An unknown filter type leaves the row unchanged.
    /// </summary>
    private static void UnfilterPngScanline(byte[] current, byte[] previous, int bytesPerPixel, int filter)
    {
        for (var i = 0; i < current.Length; i++)
        {
            var left = i >= bytesPerPixel ? current[i - bytesPerPixel] : 0;
            var up = previous[i];
            var upperLeft = i >= bytesPerPixel ? previous[i - bytesPerPixel] : 0;
            var value = filter switch
            {
                0 => current[i],
                1 => current[i] + left,
                2 => current[i] + up,
                3 => current[i] + ((left + up) / 2),
                4 => current[i] + Paeth(left, up, upperLeft),
                _ => current[i]
            };
            current[i] = (byte)value;
        }
    }

    /// <summary>
    /// Picks the neighbour nearest to left + up - upperLeft, preferring left and then up on ties.
    /// For 10, 20 and 15 the estimate is 15, which equals upperLeft, so 15 is returned.
    /// </summary>
    private static int Paeth(int left, int up, int upperLeft)
    {
        var estimate = left + up - upperLeft;
        var distanceLeft = Math.Abs(estimate - left);
        var distanceUp = Math.Abs(estimate - up);
        var distanceUpperLeft = Math.Abs(estimate - upperLeft);
        return distanceLeft <= distanceUp && distanceLeft <= distanceUpperLeft
            ? left
            : distanceUp <= distanceUpperLeft
                ? up
                : upperLeft;
    }

    /// <summary>
    /// A first byte of 0x80 or more yields a negative int, which the chunk length and IHDR size
    /// checks reject.
    /// </summary>
    private static int ReadBigEndianInt32(byte[] bytes, int index) =>
        (bytes[index] << 24) | (bytes[index + 1] << 16) | (bytes[index + 2] << 8) | bytes[index + 3];

    private static int ReadBigEndianUInt16(byte[] bytes, int index) =>
        (bytes[index] << 8) | bytes[index + 1];

    /// <summary>
    /// Estimates the page count: each line counts as its wrapped description rows at 48 characters,
    /// at least one, with 18 rows per page. Twenty one-line items give ceil(20 / 18) = 2.
    /// </summary>
    private static int EstimatePageCount(InvoiceRenderModel model)
    {
        var estimatedRows = model.Lines.Sum(line => Math.Max(1, Wrap(line.Description, 48).Count));
        return Math.Max(1, (int)Math.Ceiling(estimatedRows / 18m));
    }

    /// <summary>
    /// Greedy word wrap on spaces: a word joins the current line if the line stays within maxChars
    /// including the separating space, so "pay now please" at 7 gives "pay now" and "please". A
    /// word longer than maxChars gets a line of its own holding only its first maxChars characters.
    /// An empty or all-space value returns one empty line, which keeps descriptionLines[0] valid
    /// for DrawPdfLine.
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
            {
                current.Append(' ');
            }

            current.Append(word);
        }

        if (current.Length > 0)
        {
            lines.Add(current.ToString());
        }

        return lines.Count == 0 ? [""] : lines;
    }

    /// <summary>
    /// Formats with en-AU currency settings whatever the currency, adding the code after non-AUD
    /// amounts, so 1234.5 in USD gives "$1,234.50 USD".
    /// </summary>
    private static string Money(decimal amount, string currencyCode)
    {
        var formatted = amount.ToString("C", AustralianCulture);
        return string.Equals(currencyCode, "AUD", StringComparison.OrdinalIgnoreCase)
            ? formatted
            : $"{formatted} {currencyCode}";
    }

    /// <summary>
    /// Escapes &amp;, &lt;, &gt; and double quotes, which covers element text and the double-quoted
    /// attributes built here. The ampersand goes first so the entities added afterwards are not
    /// escaped again.
    /// </summary>
    private static string EscapeHtml(string value) =>
        value.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);

    /// <summary>
    /// The culture is looked up once, and GetCultureInfo returns a read-only instance that every
    /// Money call shares.
    /// </summary>
    private static readonly CultureInfo AustralianCulture = CultureInfo.GetCultureInfo("en-AU");
}
