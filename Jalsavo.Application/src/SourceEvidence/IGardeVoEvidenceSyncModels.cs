/*
 * Defines the canonical kinds used to classify synced source evidence: documents, settlements,
 * bank transactions and contact roles, with three of the four enums adding alias members that
 * share a base member's value.
 */
namespace Jalsavo.Application.SourceEvidence;

/// <summary>
/// Members take implicit values from zero, so new kinds must be appended at the end.
/// </summary>
public enum CanonicalSourceDocumentKind
{
    SalesInvoice,
    PurchaseBill,
    SalesCredit,
    PurchaseCredit,
    SalesReceipt,
    CustomerRefund,
    /// <summary>
    /// Aliases add no new kinds: CustomerInvoice, AccountsReceivableInvoice and SalesInvoice are
    /// one value and compare equal.
    /// </summary>
    CustomerInvoice = SalesInvoice,
    SupplierInvoice = PurchaseBill,
    CustomerCredit = SalesCredit,
    SupplierCredit = PurchaseCredit,
    CashSale = SalesReceipt,
    Refund = CustomerRefund,
    AccountsReceivableInvoice = SalesInvoice,
    AccountsPayableInvoice = PurchaseBill,
    SalesCreditNote = SalesCredit,
    PurchaseCreditNote = PurchaseCredit,
}

public enum CanonicalSettlementKind
{
    CustomerPayment,
    SupplierPayment,
    /// <summary>
    /// CustomerReceipt is the same value as CustomerPayment.
    /// </summary>
    CustomerReceipt = CustomerPayment,
}

public enum CanonicalBankTransactionKind
{
    Spend,
    Deposit,
    Transfer,
    /// <summary>
    /// Purchase is the same value as Spend.
    /// </summary>
    Purchase = Spend,
}

public enum CanonicalContactRole
{
    Customer,
    Supplier,
}
