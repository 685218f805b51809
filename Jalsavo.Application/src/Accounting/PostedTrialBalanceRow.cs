/*
 * Carries one account's code, name, debit, credit and net amount, and maps them one-to-one into
 * the contracts response type.
 */
namespace Jalsavo.Application.Accounting;

public sealed record PostedTrialBalanceRow(
    string AccountCode,
    string AccountName,
    decimal Debit,
    decimal Credit,
    decimal NetAmount)
{
    /// <summary>
    /// NetAmount is copied as given; nothing here derives it from Debit and Credit.
    /// </summary>
    public Contracts.Accounting.PostedTrialBalanceRowResponse ToResponse() => new()
    {
        AccountCode = AccountCode,
        AccountName = AccountName,
        Debit = Debit,
        Credit = Credit,
        NetAmount = NetAmount
    };
}
