/*
 * Immutable record holding one transaction line's fields as display strings.
 */
namespace Jalsavo.App.ViewModels;

public sealed record BankTransactionSourceLineViewModel(
    string Number,
    string Description,
    string Account,
    string ItemCode,
    string Quantity,
    string UnitAmount,
    string TaxType,
    string TaxAmount,
    string LineAmount,
    string Tracking,
    string AccountCode)
{
    /// <summary>
    /// Null, empty or whitespace-only item codes display as "No item code".
    /// </summary>
    public string ItemDisplay => string.IsNullOrWhiteSpace(ItemCode) ? "No item code" : ItemCode;
}
