/*
 * Immutable record pairing a source document and one of its lines with that line's date, quantity,
 * amount and tax.
 */
namespace Jalsavo.App.ViewModels;

internal sealed record ReportDocumentLineProjection(
    InvoiceSourceDocumentViewModel Document,
    InvoiceSourceLineViewModel Line,
    DateTime DocumentDate,
    decimal Quantity,
    decimal LineAmount,
    decimal TaxAmount);
