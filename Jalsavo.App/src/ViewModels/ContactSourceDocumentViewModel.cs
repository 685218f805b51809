using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Positional record, so equality compares every member including RawXml. XeroId and GardeVoId may
/// be null, and the Display strings hold already formatted text.
/// </summary>
public sealed record ContactSourceDocumentViewModel(
    string Reference,
    string SourceKey,
    Guid? XeroId,
    int? GardeVoId,
    string Name,
    string Role,
    string Status,
    string DefaultCurrency,
    string Email,
    string Phone,
    string TaxNumber,
    string PostalAddress,
    string PhysicalAddress,
    string Location,
    string CustomerSinceDisplay,
    string SupplierSinceDisplay,
    string LastTransactionDisplay,
    string LastTransactionDetail,
    bool IsCustomer,
    bool IsSupplier,
    int SalesInvoiceCount,
    int OpenSalesInvoiceCount,
    decimal OverdueReceivableAmount,
    decimal TotalInvoiced,
    decimal PaymentsReceived,
    int PurchaseBillCount,
    int OpenPurchaseBillCount,
    decimal OverduePayableAmount,
    decimal TotalBilled,
    decimal PaymentsMade,
    string RawXml);
