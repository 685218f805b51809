/*
 * Immutable record carrying one item's source data (identifiers, sales and purchase pricing,
 * account and tax codes, line counts and totals, inventory state and raw XML), plus four read-only
 * properties that turn the money amounts into currency text for display.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Jalsavo.Application;
using Jalsavo.Contracts;
using Jalsavo.Domain;
using Jalsavo.Persistence.Sqlite;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// As a positional record, equality compares every member, including RawXml, and changes are made
/// through with-expressions that produce a new instance.
/// </summary>
public sealed record ItemSourceDocumentViewModel(
    string Reference,
    string SourceKey,
    Guid? XeroId,
    int? GardeVoId,
    string Code,
    string Name,
    string Category,
    string SourceStatus,
    string SalesDescription,
    string PurchaseDescription,
    decimal SalesUnitPrice,
    decimal PurchaseUnitPrice,
    string SalesAccountCode,
    string PurchaseAccountCode,
    string SalesTaxType,
    string PurchaseTaxType,
    bool IsBought,
    bool IsSold,
    bool HasAccountMapping,
    bool HasTaxDefaults,
    int SalesLineCount,
    decimal SalesLineTotal,
    int PurchaseLineCount,
    decimal PurchaseLineTotal,
    string InventoryState,
    string RawXml)
{
    /// <summary>
    /// Each display property formats with "C" under the fixed en-AU culture rather than the
    /// machine's culture, so 1234.5m always reads "$1,234.50"; the text is recomputed on every
    /// read.
    /// </summary>
    public string SalesUnitPriceDisplay => SalesUnitPrice.ToString("C", CultureInfo.GetCultureInfo("en-AU"));
    public string PurchaseUnitPriceDisplay => PurchaseUnitPrice.ToString("C", CultureInfo.GetCultureInfo("en-AU"));
    public string SalesLineTotalDisplay => SalesLineTotal.ToString("C", CultureInfo.GetCultureInfo("en-AU"));
    public string PurchaseLineTotalDisplay => PurchaseLineTotal.ToString("C", CultureInfo.GetCultureInfo("en-AU"));
}
