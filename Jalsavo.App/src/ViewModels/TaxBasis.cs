/*
 * Tax basis; the default value, zero, is Accrual, and the other choice is Cash.
 */
namespace Jalsavo.App.ViewModels;

internal enum TaxBasis
{
    Accrual = 0,
    Cash = 1
}
