/*
 * Immutable positional records for one rendered invoice line and one payment, compared by value.
 */
namespace Jalsavo.Application.DocumentRendering;

public sealed record InvoiceRenderLine(string Description, string Account, decimal Quantity, decimal UnitAmount, string TaxType, decimal TaxAmount, decimal LineAmount, string Tracking);

public sealed record InvoiceRenderPayment(string Reference, decimal Amount, string Source, string Note);
