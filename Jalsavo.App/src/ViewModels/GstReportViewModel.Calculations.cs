/*
 * Holds two immutable records for a GST report: one summary row per tax rate and one row per
 * document.
 */
namespace Jalsavo.App.ViewModels;

/// <summary>
/// Record equality compares every positional field, so two summaries are equal only when all fields
/// match.
/// </summary>
internal sealed record TaxRateSummary(
    string TaxRateName,
    string TaxRateCode,
    decimal NetAmount,
    decimal TaxAmount,
    decimal GrossAmount,
    int DocumentCount,
    int CreditNoteCount,
    decimal CreditNoteAmount,
    decimal EffectiveRate,
    int ExceptionCount,
    bool IsSales);

/// <summary>
/// Source and reporting currencies are plain strings; this record does no conversion.
/// </summary>
internal sealed record TaxDetailLine(
    string Key,
    DateTime Date,
    string DocumentType,
    string Reference,
    string Contact,
    string Account,
    string TaxRateName,
    string TaxRateCode,
    decimal NetAmount,
    decimal TaxAmount,
    decimal GrossAmount,
    string Status,
    string SourceCurrency,
    string ReportingCurrency,
    string Source,
    bool IsSales,
    bool IsCreditNote,
    string Issue);
