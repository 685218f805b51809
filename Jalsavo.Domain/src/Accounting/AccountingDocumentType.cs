namespace Jalsavo.Domain.Accounting;

/// <summary>
/// Defines the available jalsavo accounting document type values.
/// </summary>
public enum AccountingDocumentType
{
    /// <summary>
    /// No explicit values, so numbering follows declaration order from zero.
    /// </summary>
    SalesInvoice,
    PurchaseBill,
    ManualJournal
}
