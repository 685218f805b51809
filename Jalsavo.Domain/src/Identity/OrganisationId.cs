/*
 * Wraps a Guid as an organisation identifier with value equality, a random factory, and a checked
 * factory that refuses Guid.Empty.
 */
namespace Jalsavo.Domain.Identity;

/// <summary>
/// Strongly typed identifier for Organisation/company file.
/// </summary>
public readonly record struct OrganisationId(Guid Value)
{
    public static OrganisationId New() => new(Guid.NewGuid());

    public static OrganisationId From(Guid value)
    {
        if (value == Guid.Empty)
        {
            throw new ArgumentException("Organisation id is required.", nameof(value));
        }

        return new OrganisationId(value);
    }

    /// <summary>
    /// Prints only the Guid, not the record's default "OrganisationId { Value = ... }" form.
    /// </summary>
    public override string ToString() => Value.ToString();
}
