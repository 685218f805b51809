/*
 * Immutable positional records that carry a tax return report: period, basis, scheme, currency,
 * summary totals, filing boxes, per-rate sales and purchase tax, detail, adjustment and exception
 * lines, and a filing pack.
 */
using System;
using System.Collections.Generic;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Record equality compares every field, but the list fields compare by reference, so equal
/// contents in separate lists still make reports unequal.
/// </summary>
internal sealed record TaxReportModel(
    TaxReportMode Mode,
    TaxJurisdictionProfile Profile,
    DateTime FromDate,
    DateTime ToDate,
    TaxBasis Basis,
    string TaxScheme,
    string Currency,
    TaxReturnSummary Summary,
    IReadOnlyList<TaxFilingBox> FilingBoxes,
    IReadOnlyList<TaxRateSummary> SalesOutputTax,
    IReadOnlyList<TaxRateSummary> PurchasesInputTax,
    IReadOnlyList<TaxDetailLine> DetailLines,
    IReadOnlyList<TaxAdjustmentLine> Adjustments,
    IReadOnlyList<TaxExceptionLine> Exceptions,
    TaxFilingPackModel FilingPack);

/// <summary>
/// NetTaxPayable is stored as given and is not derived here from the other amounts.
/// </summary>
internal sealed record TaxReturnSummary(
    decimal TaxableSales,
    decimal OutputTax,
    decimal TaxablePurchases,
    decimal InputTax,
    decimal AdjustmentTax,
    decimal NetTaxPayable,
    int ExceptionCount);

/// <summary>
/// Status and EngineSupportState are plain strings, so this type enforces no set of allowed values.
/// </summary>
internal sealed record TaxFilingBox(
    string Code,
    string Label,
    decimal Amount,
    string DetailSource,
    string Status,
    bool RequiresEngineSupport,
    string EngineSupportState);
