/*
 * Immutable record holding one tax report row, including sales and credit-note flags.
 */
namespace Jalsavo.App.ViewModels;

internal sealed record TaxReportLine(
    string Key,
    bool IsSales,
    string Source,
    string Reference,
    string Contact,
    DateTime Date,
    string Account,
    string TaxRate,
    decimal NetAmount,
    decimal TaxAmount,
    string Issue,
    string Status,
    string SourceCurrency,
    bool IsCreditNote)
{
    /// <summary>
    /// A row is an exception only when Issue has non-whitespace text; null, empty or blank Issue
    /// means none.
    /// </summary>
    public bool IsException => !string.IsNullOrWhiteSpace(Issue);
}
