/*
 * Two immutable records hold display text only, with value equality comparing every field.
 */
namespace Jalsavo.App.ViewModels;

public sealed record InvoiceValidationMessageViewModel(
    string Title,
    string Description,
    string State);

/// <summary>
/// Quantities and amounts are held as strings, not numbers.
/// </summary>
public sealed record BusinessDocumentLineViewModel(
    string Number,
    string Description,
    string Account,
    string Quantity,
    string UnitAmount,
    string Tax,
    string LineAmount,
    string Tracking);
