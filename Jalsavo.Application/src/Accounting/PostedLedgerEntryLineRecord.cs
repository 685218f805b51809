/*
 * Carries one posted ledger line between the domain and the API contract. FromDomain lifts the
 * account, description and three money fields off a domain line, and ToResponse hands the same six
 * values to the response object unchanged.
 */
using Jalsavo.Contracts.Accounting;
using Jalsavo.Domain.Accounting;

namespace Jalsavo.Application.Accounting;

public sealed record PostedLedgerEntryLineRecord(
    string AccountCode,
    string AccountName,
    string? Description,
    decimal Amount,
    decimal Debit,
    decimal Credit)
{
    /// <summary>
    /// PostedLedgerEntryRecord.FromDomain calls this once per entry line.
    /// </summary>
    public static PostedLedgerEntryLineRecord FromDomain(PostedLedgerEntryLine line)
    {
        return new PostedLedgerEntryLineRecord(
            line.AccountCode,
            line.AccountName,
            line.Description,
            line.Amount,
            line.Debit,
            line.Credit);
    }

    public PostedLedgerEntryLineResponse ToResponse()
    {
        return new PostedLedgerEntryLineResponse
        {
            AccountCode = AccountCode,
            AccountName = AccountName,
            Description = Description,
            Amount = Amount,
            Debit = Debit,
            Credit = Credit
        };
    }
}
