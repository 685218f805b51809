/*
 * Enumerates dashboard activity kinds and, separately, the two source document kinds: sales
 * invoice and purchase bill.
 */
namespace Jalsavo.Application.Accounting;

public enum DashboardActivityType
{
    InvoicePayment,
    BillCaptured,
    BankFeedImported,
    ContactAdded,
    StatementGenerated
}

public enum DashboardSourceDocumentKind
{
    SalesInvoice,
    PurchaseBill
}
