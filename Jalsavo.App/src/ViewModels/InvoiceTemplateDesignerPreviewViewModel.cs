/*
 * Holds every value an invoice template preview shows as one immutable record, and derives the
 * preview's secondary font sizes from the single PreviewFontSize so all text scales together.
 */
using System;
using System.Collections.Generic;

namespace Jalsavo.App.ViewModels;

public sealed record InvoiceTemplateDesignerPreviewViewModel(
    string TemplateName,
    string DocumentTitle,
    string PrimaryColor,
    string SecondaryColor,
    string AccentColor,
    string FontFamily,
    double PreviewFontSize,
    string LogoSource,
    string LogoInitials,
    string CompanyName,
    string CompanyAddress,
    string TaxNumber,
    string InvoiceNumber,
    string IssueDate,
    string DueDate,
    string CustomerName,
    string CustomerAddress,
    string Subtotal,
    string Tax,
    string Paid,
    string Due,
    string PaymentInstructions,
    string FooterText,
    bool IsClassic,
    bool IsModern,
    bool IsCompact,
    bool IsFormal,
    bool IsFriendly,
    bool IsLedger,
    bool IsMinimal,
    string TotalCardHeaderBackground,
    string TotalCardHeaderForeground,
    string TotalCardAmountForeground,
    string DescriptionHeader,
    string NumberHeader,
    bool ShowTotalCard,
    bool ShowPaymentBand,
    bool ShowLedgerCue,
    bool ShowMinimalCue,
    bool ShowCompanyAddress,
    bool ShowInlinePaymentInstructions,
    IReadOnlyList<InvoiceTemplateDesignerPreviewLineViewModel> Lines)
{
    /// <summary>
    /// Each derived size keeps its design size at a base of 11, so a preview size of 11 returns the
    /// design size unchanged.
    /// </summary>
    public double FinePrintFontSize => ScaleFromBase(10);

    /// <summary>
    /// Body and total-label text use the preview size directly, which matches scaling a base size
    /// of 11.
    /// </summary>
    public double BodyFontSize => PreviewFontSize;

    public double TotalLabelFontSize => PreviewFontSize;

    public double LogoInitialsFontSize => ScaleFromBase(15);

    public double TotalAmountFontSize => ScaleFromBase(16);

    public double MinimalDueFontSize => ScaleFromBase(18);

    public double DocumentTitleFontSize => ScaleFromBase(20);

    private double ScaleFromBase(double baseFontSize)
    {
        // Scales proportionally and rounds to two decimals, midpoints away from zero; with
        // PreviewFontSize 13.2, base 10 gives 12 and base 20 gives 24.
        return Math.Round(baseFontSize * PreviewFontSize / 11d, 2, MidpointRounding.AwayFromZero);
    }
}
