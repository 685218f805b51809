/*
 * Wraps a Guid as a contact identifier; New draws a fresh Guid, From validates one, and ToString
 * gives the bare Guid text.
 */
namespace Jalsavo.Domain.Contacts;

/// <summary>
/// Strongly typed identifier for a local contact.
/// </summary>
public readonly record struct ContactId(Guid Value)
{
    public static ContactId New() => new(Guid.NewGuid());

    public static ContactId From(Guid value)
    {
        // Only From rejects Guid.Empty; the positional constructor and default(ContactId) can
        // still hold it.
        if (value == Guid.Empty)
        {
            throw new ArgumentException("Contact id is required.", nameof(value));
        }

        return new(value);
    }

    public override string ToString() => Value.ToString();
}
