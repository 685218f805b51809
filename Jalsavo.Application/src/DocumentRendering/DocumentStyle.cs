/*
 * Lists the visual styles a rendered document can use and the document types that can be rendered.
 */
namespace Jalsavo.Application.DocumentRendering;

public enum DocumentStyle
{
    Classic,
    Modern,
    Compact,
    Friendly,
    Formal,
    Ledger,
    Minimal
}

public enum DocumentType
{
    Invoice,
    Quote,
    CreditNote,
    PurchaseRequest,
    PurchaseOrder,
    Statement,
    Remittance
}
