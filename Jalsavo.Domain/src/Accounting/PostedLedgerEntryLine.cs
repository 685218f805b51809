namespace Jalsavo.Domain.Accounting;

/// <summary>
/// Represents a posted ledger entry line object used within Jalsavo.
/// </summary>
public sealed record PostedLedgerEntryLine(
    string AccountCode,
    string AccountName,
    string Description,
    decimal Amount)
{
    /// <summary>
    /// Gets the debit value.
    /// </summary>
    public decimal Debit => Amount > 0m ? Amount : 0m;

    /// <summary>
    /// Gets the credit value.
    /// </summary>
    public decimal Credit => Amount < 0m ? Math.Abs(Amount) : 0m;
}
