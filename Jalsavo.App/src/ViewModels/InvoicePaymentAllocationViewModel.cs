/*
 * Carries one invoice payment allocation as six text fields.
 */
namespace Jalsavo.App.ViewModels;

/// <summary>
/// Record equality compares all six strings by value.
/// </summary>
public sealed record InvoicePaymentAllocationViewModel(
    string Reference,
    string Description,
    string AmountPaid,
    string AmountDue,
    string Layer,
    string Note);
