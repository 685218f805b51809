namespace Jalsavo.Domain.Accounting;

/// <summary>
/// Represents a posted ledger entry identifier object used within Jalsavo.
/// </summary>
public readonly record struct PostedLedgerEntryId(Guid Value)
{
    /// <summary>
    /// Executes the new operation.
    /// </summary>
    /// <returns>The new result.</returns>
    public static PostedLedgerEntryId New() => new(Guid.NewGuid());

    /// <summary>
    /// Executes the from operation.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>The from result.</returns>
    public static PostedLedgerEntryId From(Guid value)
    {
        // Only From rejects Guid.Empty; New and the positional constructor do not check, and
        // default(PostedLedgerEntryId) holds it.
        if (value == Guid.Empty)
        {
            throw new ArgumentException("Posted ledger entry id is required.", nameof(value));
        }

        return new(value);
    }

    /// <summary>
    /// Returns the string representation of this Jalsavo value.
    /// </summary>
    /// <returns>The string representation.</returns>
    public override string ToString() => Value.ToString();
}
