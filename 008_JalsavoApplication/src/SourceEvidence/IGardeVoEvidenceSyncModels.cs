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
}

public enum CanonicalSettlementKind
{
    CustomerPayment,
    SupplierPayment,
}

public enum CanonicalBankTransactionKind
{
    Spend,
    Deposit,
    Transfer,
}

public enum CanonicalContactRole
{
    Customer,
    Supplier,
}
