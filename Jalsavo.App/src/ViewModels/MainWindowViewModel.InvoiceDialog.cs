/*
 * Records here hold the option lists a dialog binds to: customers, items, accounts and tax rates,
 * each in an ObservableCollection so bound lists update when entries are added or removed. Each
 * option record derives DisplayName and SearchText strings from its fields. Entries flagged
 * IsPlaceholder show their raw name or description instead of the combined form. Item options use
 * purchase-specific account and tax codes only for the "PurchaseBill" document type and use sales
 * codes otherwise.
 */
using System.Collections.ObjectModel;
using Jalsavo.Contracts;

namespace Jalsavo.App.ViewModels;

public sealed record InvoiceDraftCatalogViewModel(
    ObservableCollection<InvoiceCustomerOptionViewModel> Customers,
    ObservableCollection<InvoiceItemOptionViewModel> Items,
    ObservableCollection<InvoiceAccountOptionViewModel> Accounts,
    ObservableCollection<InvoiceTaxRateOptionViewModel> TaxRates)
{
    /// <summary>
    /// Builds a fixed catalog of one customer, one item, one account and two tax rates at 10 and 0
    /// percent. The item's account "200" and tax type "OUTPUT" match the listed account and the
    /// first tax rate. Every call returns new collections, so one caller's edits never reach
    /// another's.
    /// </summary>
    public static InvoiceDraftCatalogViewModel Fallback()
    {
        return new InvoiceDraftCatalogViewModel(
            new ObservableCollection<InvoiceCustomerOptionViewModel>
            {
                new(Guid.Parse("33333333-3333-3333-3333-333333333333"), "Demo Customer", "AUD")
            },
            new ObservableCollection<InvoiceItemOptionViewModel>
            {
                new("CONSULT", "Consulting services", "200", "OUTPUT", 250m)
            },
            new ObservableCollection<InvoiceAccountOptionViewModel> { new("200", "Sales", "Revenue") },
            new ObservableCollection<InvoiceTaxRateOptionViewModel>
            {
                new("OUTPUT", "GST on Income", "10%", 10m),
                new("NONE", "No tax", "0%", 0m)
            });
    }
}

public sealed record InvoiceCustomerOptionViewModel(
    Guid ContactId,
    string Name,
    string CurrencyCode,
    bool IsPlaceholder = false)
{
    /// <summary>
    /// Guid.Empty and an empty currency code mark this entry, and DisplayName shows only its Name
    /// instead of a "Name (AUD)" style label.
    /// </summary>
    public static InvoiceCustomerOptionViewModel RequiredPlaceholder { get; } =
        new(Guid.Empty, "Select customer (required)", string.Empty, IsPlaceholder: true);

    public string DisplayName => IsPlaceholder ? Name : $"{Name} ({CurrencyCode})";

    public string SearchText => $"{Name} {CurrencyCode}";
}

public sealed record InvoiceItemOptionViewModel(
    string Code,
    string Description,
    string SalesAccountCode,
    string SalesTaxType,
    decimal SalesUnitPrice,
    string Category = "General",
    bool IsInStock = true,
    bool IsPlaceholder = false,
    string? PurchaseAccountCode = null,
    string? PurchaseTaxType = null,
    decimal? PurchaseUnitPrice = null,
    bool IncludeInSalesLines = true,
    bool IncludeInPurchaseLines = true)
{
    public string DisplayName => IsPlaceholder ? Description : $"{Code} - {Description}";

    /// <summary>
    /// Only SalesUnitPrice is formatted, so a purchase price never appears here. For example, 250m
    /// gives "$250.00".
    /// </summary>
    public string PriceDisplay => SalesUnitPrice.ToString("C", System.Globalization.CultureInfo.GetCultureInfo("en-AU"));

    /// <summary>
    /// Placeholders report "Required" whatever their IsInStock value.
    /// </summary>
    public string StockStatus => IsPlaceholder ? "Required" : IsInStock ? "Available" : "No stock tracked";

    /// <summary>
    /// Null purchase codes interpolate as empty text, which leaves extra spaces but still supports
    /// substring matching.
    /// </summary>
    public string SearchText => $"{Code} {Description} {SalesAccountCode} {SalesTaxType} {PurchaseAccountCode} {PurchaseTaxType} {Category} {StockStatus}";

    /// <summary>
    /// Falls back to the sales code when the type is not "PurchaseBill" or the purchase code is
    /// null, empty or whitespace.
    /// </summary>
    public string AccountCodeFor(string documentType) =>
        documentType == "PurchaseBill" && !string.IsNullOrWhiteSpace(PurchaseAccountCode)
            ? PurchaseAccountCode!
            : SalesAccountCode;

    public string TaxTypeFor(string documentType) =>
        documentType == "PurchaseBill" && !string.IsNullOrWhiteSpace(PurchaseTaxType)
            ? PurchaseTaxType!
            : SalesTaxType;

    public static InvoiceItemOptionViewModel RequiredPlaceholder { get; } = new(
        Code: "SELECT",
        Description: "Select item (optional)",
        SalesAccountCode: "200",
        SalesTaxType: "OUTPUT",
        SalesUnitPrice: 0,
        Category: "Optional",
        IsInStock: false,
        IsPlaceholder: true);

    public static InvoiceItemOptionViewModel OptionalSalesPlaceholder { get; } = new(
        Code: "NOITEM",
        Description: "No item - account/description line",
        SalesAccountCode: "200",
        SalesTaxType: "OUTPUT",
        SalesUnitPrice: 0,
        Category: "Account line",
        IsInStock: true,
        IsPlaceholder: true);

    /// <summary>
    /// Purchase fields equal the sales fields, so AccountCodeFor and TaxTypeFor return "485" and
    /// "INPUT" for any document type.
    /// </summary>
    public static InvoiceItemOptionViewModel OptionalExpensePlaceholder { get; } = new(
        Code: "EXPENSE",
        Description: "No item - account expense line",
        SalesAccountCode: "485",
        SalesTaxType: "INPUT",
        SalesUnitPrice: 0,
        Category: "Expense",
        IsInStock: true,
        IsPlaceholder: true,
        PurchaseAccountCode: "485",
        PurchaseTaxType: "INPUT",
        PurchaseUnitPrice: 0);
}
