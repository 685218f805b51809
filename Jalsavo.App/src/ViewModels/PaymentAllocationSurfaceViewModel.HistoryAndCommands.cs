/*
 * An immutable display row for one allocation of a payment to a related document.
 */
namespace Jalsavo.App.ViewModels;

public sealed record PaymentAllocationLineViewModel(
    string RelatedDocument,
    string Amount,
    string AllocationState,
    string BalanceAfter);
