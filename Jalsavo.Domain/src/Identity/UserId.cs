namespace Jalsavo.Domain.Identity;

/// <summary>
/// Strongly typed identifier for users/accounts.
/// This keeps user identifiers separate from organisation, contact, invoice, and payment identifiers.
/// </summary>
public readonly record struct UserId(Guid Value)
{
    public static UserId New() => new(Guid.NewGuid());

    /// <summary>
    /// Guid.Empty is rejected only here. The positional constructor and default(UserId) can still
    /// hold it.
    /// </summary>
    public static UserId From(Guid value)
    {
        if (value == Guid.Empty)
        {
            throw new ArgumentException("User id is required.", nameof(value));
        }

        return new UserId(value);
    }

    /// <summary>
    /// Prints the bare Guid without a type prefix.
    /// </summary>
    public override string ToString() => Value.ToString();
}
