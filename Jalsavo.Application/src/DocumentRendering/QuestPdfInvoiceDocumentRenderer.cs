/*
 * Renders an invoice model as a single A4 PDF and returns its bytes, using QuestPDF. Before each
 * render, RenderPdf runs a one-time, process-wide setup that sets the community license and
 * registers the embedded fonts. It then resolves the template settings, clamps the font scale and
 * maps the requested font to a registered family. The page body is built by the Compose methods in
 * a fixed top-to-bottom order, each drawing one band with the same settings and scale. The only
 * shared mutable state is the _configured flag, guarded by ConfigureGate.
 */
using Jalsavo.Application.Invoices;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Drawing;

namespace Jalsavo.Application.DocumentRendering;

internal static class QuestPdfInvoiceDocumentRenderer
{
    private const string FontResourcePrefix = "Jalsavo.Application.DocumentRendering.Fonts.";
    /// <summary>
    /// Lock object and flag for the double-checked setup in ConfigureQuestPdf; _configured turns
    /// true only after every font has registered.
    /// </summary>
    private static readonly object ConfigureGate = new();
    private static bool _configured;

    /// <summary>
    /// Falls back to the catalog entry for the template's id when the template carries no settings
    /// of its own. The font scale is clamped to 0.75–1.35, so a requested 1.5 becomes 1.35 and the
    /// default body text becomes 8.6 × 1.35 = 11.61 pt.
    /// </summary>
    public static byte[] RenderPdf(InvoiceRenderModel model, InvoiceLayoutTemplate template)
    {
        ConfigureQuestPdf();
        var settings = template.Settings ?? InvoiceTemplateCatalog.Find(template.TemplateId);
        var scale = Math.Clamp(settings.FontScale, 0.75f, 1.35f);
        var fontFamily = PdfFontFamily(settings.FontFamily);
        return Document.Create(document =>
        {
            document.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(24);
                page.DefaultTextStyle(style => style.FontFamily(fontFamily).FontSize(8.6f * scale).LineHeight(1.18f).FontColor("#050B18"));
                // The bordered, padded content box holds the whole invoice body; every band inside
                // it sizes its text from the same clamped scale.
                page.Content().Border(0.5f).BorderColor("#CBD5E1").Padding(24).Element(content => ComposeInvoice(content, model, template, settings, scale));
                // The footer stamps the template id and version on the page; ComposeNotes prints
                // the same stamp, plus the template footer, inside the body.
                page.Footer().PaddingTop(6).AlignRight().Text($"Template {template.TemplateId} v{template.Version}")
                    .FontFamily(fontFamily)
                    .FontSize(6.5f * scale)
                    .FontColor("#94A3B8");
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// The first check skips the lock once setup has finished. The second check inside the lock
    /// stops a thread that waited on the lock from registering everything again after another
    /// thread finished. If any font is missing, RegisterFont throws before the flag is set, so the
    /// next render retries the whole setup, including fonts that were already registered.
    /// </summary>
    private static void ConfigureQuestPdf()
    {
        if (_configured)
        {
            return;
        }

        lock (ConfigureGate)
        {
            if (_configured)
            {
                return;
            }

            QuestPDF.Settings.License = LicenseType.Community;
            // Each custom name here must match, character for character, a name that PdfFontFamily
            // can return; adding a font means updating both lists.
            RegisterFont("Inter", "Inter.ttf");
            RegisterFont("Source Sans 3", "SourceSans3.ttf");
            RegisterFont("Roboto", "Roboto.ttf");
            RegisterFont("Nunito", "Nunito.ttf");
            RegisterFont("Montserrat", "Montserrat.ttf");
            RegisterFont("Outfit", "Outfit.ttf");
            RegisterFont("Poppins", "Poppins.ttf");
            RegisterFont("Raleway", "Raleway.ttf");
            RegisterFont("Oswald", "Oswald.ttf");
            RegisterFont("Merriweather", "Merriweather.ttf");
            RegisterFont("Lora", "Lora.ttf");
            RegisterFont("Libre Baskerville", "LibreBaskerville.ttf");
            RegisterFont("Playfair Display", "PlayfairDisplay.ttf");
            RegisterFont("Source Serif 4", "SourceSerif4.ttf");
            RegisterFont("IBM Plex Mono", "IBMPlexMono-Regular.ttf");
            RegisterFont("JetBrains Mono", "JetBrainsMono.ttf");
            _configured = true;
        }
    }

    private static void RegisterFont(string fontName, string resourceFileName)
    {
        // Resource names join the namespace-style prefix with the file name, e.g. "Inter.ttf"
        // becomes "Jalsavo.Application.DocumentRendering.Fonts.Inter.ttf". A font file must be
        // embedded under exactly that name.
        using var stream = typeof(QuestPdfInvoiceDocumentRenderer).Assembly.GetManifestResourceStream(FontResourcePrefix + resourceFileName)
            ?? throw new InvalidOperationException($"Document font resource '{resourceFileName}' was not found.");
        FontManager.RegisterFontWithCustomName(fontName, stream);
    }

    /// <summary>
    /// Bands are stacked 18 × scale apart, which is 18 pt at scale 1. The 1 pt primary-colour bar
    /// between the header and the customer band is a plain filled item, not a border.
    /// </summary>
    private static void ComposeInvoice(IContainer container, InvoiceRenderModel model, InvoiceLayoutTemplate template, InvoiceTemplateSettings settings, float scale)
    {
        container.Column(column =>
        {
            column.Spacing(18 * scale);
            column.Item().Element(item => ComposeHeader(item, model, settings, scale));
            column.Item().Height(1).Background(settings.PrimaryColor);
            column.Item().Element(item => ComposeCustomerAndTotal(item, model, settings, scale));
            column.Item().Element(item => ComposeLineTable(item, model, settings, scale));
            column.Item().Element(item => ComposeTotalsAndPayment(item, model, settings, scale));
            column.Item().Element(item => ComposeNotes(item, model, template, settings, scale));
        });
    }

    /// <summary>
    /// The left side takes the remaining width (relative weight 1.3) and the right side is fixed at
    /// 185 pt. Company details show at most four address lines, and the tax number and email are
    /// added only when they are not blank.
    /// </summary>
    private static void ComposeHeader(IContainer container, InvoiceRenderModel model, InvoiceTemplateSettings settings, float scale)
    {
        container.Row(row =>
        {
            row.RelativeItem(1.3f).Column(left =>
            {
                left.Spacing(5 * scale);
                left.Item().Element(item => ComposeLogoAndName(item, model, settings, scale));
                if (settings.ShowCompanyDetails)
                {
                    left.Item().Text(text =>
                    {
                        text.Line(model.Company.Name).Bold();
                        foreach (var line in model.Company.AddressLines.Take(4))
                        {
                            text.Line(line);
                        }

                        if (!string.IsNullOrWhiteSpace(model.Company.TaxNumber))
                        {
                            text.Line(model.Company.TaxNumber);
                        }

                        if (!string.IsNullOrWhiteSpace(model.Company.Email))
                        {
                            text.Line(model.Company.Email);
                        }
                    });
                }
            });
            row.ConstantItem(185).Column(right =>
            {
                right.Spacing(8 * scale);
                right.Item().AlignRight().Text("INVOICE").FontSize(25 * scale).Bold().FontColor(settings.PrimaryColor);
                right.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                    });

                    AddMetaRow(table, "Invoice No:", model.InvoiceNumber, settings.PrimaryColor);
                    // Invariant culture keeps the English month abbreviations whatever the server
                    // culture is, e.g. "05 Mar 2024".
                    AddMetaRow(table, "Invoice Date:", model.IssueDate.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture), settings.PrimaryColor);
                    AddMetaRow(table, "Due Date:", model.DueDate.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture), settings.PrimaryColor);
                    // Terms are the difference in day numbers, so an issue date on the 1st and a
                    // due date on the 31st of the same month print "30 Days". A due date before
                    // the issue date gives a negative count.
                    AddMetaRow(table, "Terms:", $"{model.DueDate.DayNumber - model.IssueDate.DayNumber} Days", settings.PrimaryColor);
                });
            });
        });
    }

    private static void ComposeLogoAndName(IContainer container, InvoiceRenderModel model, InvoiceTemplateSettings settings, float scale)
    {
        // The size match is case-sensitive: "small" gives 34 and "large" gives 66, while anything
        // else, including "Large", gives 50. The result is multiplied by scale, so "large" at 1.2
        // gives 79.2 pt.
        var logoSize = (settings.LogoSize switch { "small" => 34, "large" => 66, _ => 50 }) * scale;
        // The placement check ignores case, and only "hidden" suppresses the logo. Any other
        // placement value shows it in the same position.
        var showLogo = !string.Equals(settings.LogoPlacement, "hidden", StringComparison.OrdinalIgnoreCase);
        container.Row(row =>
        {
            if (showLogo)
            {
                row.ConstantItem(logoSize).Height(logoSize).Element(item => ComposeLogo(item, model, settings, scale));
                // A fixed-width empty item, 12 × scale wide, serves as the gap between the logo
                // and the company name.
                row.ConstantItem(12 * scale);
            }

            row.RelativeItem().AlignMiddle().Text(model.Company.Name).FontSize(15 * scale).Bold().FontColor(settings.PrimaryColor);
        });
    }

    /// <summary>
    /// The logo is drawn only when the data URI decodes to some bytes and the image call does not
    /// throw. In every other case it falls through to a box with the company initials, drawn in the
    /// template colours.
    /// </summary>
    private static void ComposeLogo(IContainer container, InvoiceRenderModel model, InvoiceTemplateSettings settings, float scale)
    {
        if (TryDecodeDataUri(model.Company.LogoDataUri, out var bytes))
        {
            try
            {
                container.Image(bytes).FitArea();
                return;
            }
            catch
            {
                // Keep invoice rendering resilient if a user supplies an unsupported logo image.
            }
        }

        container
            .Border(1)
            .BorderColor(settings.PrimaryColor)
            .Background(settings.SecondaryColor)
            .AlignCenter()
            .AlignMiddle()
            .Text(Initials(model.Company.Name))
            .FontSize(14 * scale)
            .Bold()
            .FontColor(settings.PrimaryColor);
    }

    /// <summary>
    /// When ShowCustomerAddress is off, the left column stays empty but still takes its relative
    /// width, so the total card stays at the right edge. The bill-to block shows at most five
    /// address lines.
    /// </summary>
    private static void ComposeCustomerAndTotal(IContainer container, InvoiceRenderModel model, InvoiceTemplateSettings settings, float scale)
    {
        container.Row(row =>
        {
            row.RelativeItem().Column(left =>
            {
                left.Spacing(5 * scale);
                if (settings.ShowCustomerAddress)
                {
                    left.Item().Text("BILL TO").FontSize(8 * scale).Bold().FontColor(settings.PrimaryColor);
                    left.Item().Text(model.Customer.Name).Bold();
                    foreach (var line in model.Customer.AddressLines.Take(5))
                    {
                        left.Item().Text(line);
                    }
                }
            });

            // The 155 pt card repeats the due amount twice, once in the coloured banner and once
            // in the Amount Due row, and places the paid amount below them.
            row.ConstantItem(155).Border(1).BorderColor(settings.AccentColor).Column(card =>
            {
                card.Item().Background(settings.AccentColor).Padding(8).AlignCenter().Text(text =>
                {
                    text.Line("TOTAL DUE").FontSize(8 * scale).Bold().FontColor("#FFFFFF");
                    text.Line(Money(model.Totals.Due, model.CurrencyCode)).FontSize(17 * scale).Bold().FontColor("#FFFFFF");
                });
                card.Item().PaddingHorizontal(10).PaddingVertical(7).Row(item =>
                {
                    item.RelativeItem().Text("Amount Due").FontSize(7.3f * scale);
                    item.RelativeItem().AlignRight().Text(Money(model.Totals.Due, model.CurrencyCode)).FontSize(7.3f * scale).Bold();
                });
                card.Item().LineHorizontal(0.4f).LineColor("#CBD5E1");
                card.Item().PaddingHorizontal(10).PaddingVertical(7).Row(item =>
                {
                    item.RelativeItem().Text("Amount Paid").FontSize(7.3f * scale);
                    item.RelativeItem().AlignRight().Text(Money(model.Totals.Paid, model.CurrencyCode)).FontSize(7.3f * scale).Bold();
                });
            });
        });
    }

    /// <summary>
    /// There are four to six columns, depending on the account and tax flags. Column definitions,
    /// header cells and body cells must be added in the same order and under the same conditions,
    /// because table cells fill columns strictly in sequence. A missing or extra cell would shift
    /// every following value into the wrong column.
    /// </summary>
    private static void ComposeLineTable(IContainer container, InvoiceRenderModel model, InvoiceTemplateSettings settings, float scale)
    {
        var showAccount = settings.ShowLineItemAccount;
        // A "summary-only" tax display mode hides the per-line GST column even when
        // ShowLineItemTax is true.
        var showTax = settings.ShowLineItemTax && !string.Equals(settings.TaxDisplayMode, "summary-only", StringComparison.OrdinalIgnoreCase);
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn(4);
                if (showAccount)
                {
                    columns.RelativeColumn(1.15f);
                }

                columns.RelativeColumn(0.65f);
                columns.RelativeColumn(1.10f);
                if (showTax)
                {
                    columns.RelativeColumn(0.75f);
                }

                columns.RelativeColumn(1.15f);
            });
            table.Header(header =>
            {
                AddHeaderCell(header, "Description", settings.PrimaryColor, scale);
                if (showAccount)
                {
                    AddHeaderCell(header, "Account", settings.PrimaryColor, scale);
                }

                AddHeaderCell(header, "Qty", settings.PrimaryColor, scale, true);
                AddHeaderCell(header, "Unit Price", settings.PrimaryColor, scale, true);
                if (showTax)
                {
                    AddHeaderCell(header, "GST", settings.PrimaryColor, scale);
                }

                AddHeaderCell(header, "Amount", settings.PrimaryColor, scale, true);
            });

            foreach (var line in model.Lines)
            {
                AddBodyCell(table, line.Description, scale, bold: true);
                if (showAccount)
                {
                    AddBodyCell(table, line.Account, scale);
                }

                // The "0.##" format drops trailing zeros and rounds to two places: 3 prints "3",
                // 2.50 prints "2.5" and 1.234 prints "1.23". Invariant culture keeps the decimal
                // point as a period.
                AddBodyCell(table, line.Quantity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), scale, alignRight: true);
                AddBodyCell(table, Money(line.UnitAmount, model.CurrencyCode), scale, alignRight: true);
                if (showTax)
                {
                    AddBodyCell(table, TaxLabel(line.TaxType), scale);
                }

                AddBodyCell(table, Money(line.LineAmount, model.CurrencyCode), scale, alignRight: true);
            }
        });
    }

    /// <summary>
    /// The payment instructions from the settings are always printed. The remittance text is added
    /// only when it is not blank. Individual payments are not listed here; the only use of the
    /// payments list is a notice printed when it is empty.
    /// </summary>
    private static void ComposeTotalsAndPayment(IContainer container, InvoiceRenderModel model, InvoiceTemplateSettings settings, float scale)
    {
        container.Row(row =>
        {
            row.RelativeItem().Column(payment =>
            {
                payment.Spacing(5 * scale);
                payment.Item().Text("PAYMENT INSTRUCTIONS").FontSize(8 * scale).Bold().FontColor(settings.AccentColor);
                payment.Item().Text(settings.PaymentInstructions);
                if (!string.IsNullOrWhiteSpace(model.Remittance))
                {
                    payment.Item().Text(model.Remittance);
                }

                if (model.Payments.Count == 0)
                {
                    payment.Item().Text("No payment allocations recorded.");
                }
            });

            // The totals column is fixed at 190 pt. The final due amount is set in the accent
            // colour, below a 0.8 pt rule in the primary colour.
            row.ConstantItem(190).Column(totals =>
            {
                totals.Spacing(6 * scale);
                AddTotalRow(totals, "Subtotal", Money(model.Totals.Subtotal, model.CurrencyCode), scale);
                AddTotalRow(totals, "GST (10%)", Money(model.Totals.Tax, model.CurrencyCode), scale);
                AddTotalRow(totals, "Payments Received", Money(model.Totals.Paid, model.CurrencyCode), scale);
                totals.Item().LineHorizontal(0.8f).LineColor(settings.PrimaryColor);
                totals.Item().Row(total =>
                {
                    total.RelativeItem().Text("TOTAL DUE").FontSize(10.5f * scale).Bold().FontColor(settings.PrimaryColor);
                    total.RelativeItem().AlignRight().Text(Money(model.Totals.Due, model.CurrencyCode)).FontSize(10.5f * scale).Bold().FontColor(settings.AccentColor);
                });
            });
        });
    }

    /// <summary>
    /// The footer text and the notes appear only when they are not blank. The template stamp line
    /// is always added, even when template.Footer is empty.
    /// </summary>
    private static void ComposeNotes(IContainer container, InvoiceRenderModel model, InvoiceLayoutTemplate template, InvoiceTemplateSettings settings, float scale)
    {
        container.Column(column =>
        {
            column.Spacing(5 * scale);
            if (!string.IsNullOrWhiteSpace(settings.FooterText))
            {
                column.Item().Text(settings.FooterText).FontSize(10 * scale).Bold().FontColor(settings.AccentColor);
            }

            if (!string.IsNullOrWhiteSpace(model.Notes))
            {
                column.Item().Text(model.Notes).FontSize(7 * scale).FontColor("#64748B");
            }

            column.Item().Text($"Template {template.TemplateId} v{template.Version}. {template.Footer}").FontSize(6.5f * scale).FontColor("#94A3B8");
        });
    }

    /// <summary>
    /// Each call adds two cells, which fill exactly one row of the two-column meta table. Its 7.5
    /// pt font is fixed and ignores the template scale.
    /// </summary>
    private static void AddMetaRow(TableDescriptor table, string label, string value, string color)
    {
        table.Cell().PaddingBottom(5).Text(label).FontSize(7.5f).FontColor(color);
        table.Cell().PaddingBottom(5).AlignRight().Text(value).FontSize(7.5f).Bold();
    }

    /// <summary>
    /// Header labels are upper-cased and drawn in white on the primary colour. Right alignment is
    /// applied only to the numeric columns, so their labels line up with the body values.
    /// </summary>
    private static void AddHeaderCell(TableCellDescriptor cell, string text, string color, float scale, bool alignRight = false)
    {
        var target = cell.Cell().Background(color).PaddingVertical(7 * scale).PaddingHorizontal(6 * scale);
        if (alignRight)
        {
            target = target.AlignRight();
        }

        target.Text(text.ToUpperInvariant()).FontSize(7.5f * scale).Bold().FontColor("#FFFFFF");
    }

    /// <summary>
    /// Each body cell gets a light bottom border, so a complete row of cells forms one ruled table
    /// line. Only the description cell is drawn bold.
    /// </summary>
    private static void AddBodyCell(TableDescriptor table, string text, float scale, bool bold = false, bool alignRight = false)
    {
        var target = table.Cell().BorderBottom(0.4f).BorderColor("#D4DEE8").PaddingVertical(7 * scale).PaddingHorizontal(6 * scale);
        if (alignRight)
        {
            target = target.AlignRight();
        }

        var descriptor = target.Text(text).FontSize(8 * scale);
        if (bold)
        {
            descriptor.Bold();
        }
    }

    /// <summary>
    /// Each total row is a label on the left and a bold value pushed to the right edge of the
    /// fixed-width totals column.
    /// </summary>
    private static void AddTotalRow(ColumnDescriptor column, string label, string value, float scale)
    {
        column.Item().Row(row =>
        {
            row.RelativeItem().Text(label).FontSize(8 * scale);
            row.RelativeItem().AlignRight().Text(value).FontSize(8 * scale).Bold();
        });
    }

    /// <summary>
    /// A blank request becomes "Inter". Names are trimmed and then matched case-sensitively against
    /// the registered families: " Lora " maps to "Lora", but "lora" falls to "Inter". A few common
    /// system fonts are mapped to a registered look-alike, and any other name gets Inter.
    /// </summary>
    private static string PdfFontFamily(string fontFamily)
    {
        var requested = string.IsNullOrWhiteSpace(fontFamily) ? "Inter" : fontFamily.Trim();
        return requested switch
        {
            "Inter" or "Source Sans 3" or "IBM Plex Mono" or "Roboto" or "Nunito" or "Outfit" or "Oswald" or "Montserrat" or "Poppins" or "Raleway" or "Merriweather" or "Lora" or "Libre Baskerville" or "Playfair Display" or "Source Serif 4" or "JetBrains Mono" => requested,
            "Courier New" => "IBM Plex Mono",
            "Georgia" or "Times New Roman" => "Merriweather",
            "Arial" => "Inter",
            _ => "Inter",
        };
    }

    /// <summary>
    /// Everything after the first comma is treated as base64. The media type and any ";base64"
    /// marker before the comma are not examined. Invalid base64 and an empty payload both return
    /// false, and on every false return the output is an empty array.
    /// </summary>
    private static bool TryDecodeDataUri(string? dataUri, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(dataUri))
        {
            return false;
        }

        var separator = dataUri.IndexOf(',', StringComparison.Ordinal);
        if (separator < 0)
        {
            return false;
        }

        try
        {
            bytes = Convert.FromBase64String(dataUri[(separator + 1)..]);
            return bytes.Length > 0;
        }
        catch (FormatException)
        {
            bytes = Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>
    /// Amounts are always formatted with the en-AU currency pattern. Only AUD omits the code, so
    /// 1234.5 in AUD prints "$1,234.50", while 1234.5 in USD prints "$1,234.50 USD".
    /// </summary>
    private static string Money(decimal amount, string currencyCode)
        => string.Equals(currencyCode, "AUD", StringComparison.OrdinalIgnoreCase)
            ? amount.ToString("C", System.Globalization.CultureInfo.GetCultureInfo("en-AU"))
            : $"{amount.ToString("C", System.Globalization.CultureInfo.GetCultureInfo("en-AU"))} {currencyCode}";

    /// <summary>
    /// The substring checks run in order, so a type containing both "GST" and "INPUT" is labelled
    /// "GST". Types matching none of the three are cut to eight characters, e.g. "EXEMPTEXPENSES"
    /// becomes "EXEMPTEX".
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

    private static string Initials(string companyName)
    {
        // Takes the first character of at most the first two space-separated words, so "acme
        // widgets ltd" gives "AW". A name with no words yields an empty string and gets the fixed
        // "A1" label.
        var initials = string.Concat(companyName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(part => part[0]));
        return string.IsNullOrWhiteSpace(initials) ? "A1" : initials.ToUpperInvariant();
    }
}
