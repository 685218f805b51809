/*
 * Modes of the tax report; the default value, zero, is TaxReturnSummary.
 */
namespace Jalsavo.App.ViewModels;

internal enum TaxReportMode
{
    TaxReturnSummary = 0,
    SalesOutputTax = 1,
    PurchasesInputTax = 2,
    Adjustments = 3,
    Exceptions = 4,
    FilingPack = 5
}
