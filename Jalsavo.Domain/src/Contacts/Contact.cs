/*
 * Holds a contact's state and enforces its rules. Create starts a new contact at revision 1, with
 * its created and updated times equal. Rehydrate rebuilds a stored contact with its saved revision
 * and times. Update replaces the name and email, sets the new time and raises the revision. Create
 * and Rehydrate both go through the private constructor, so name and email are normalized the same
 * way whether a contact is new or loaded.
 */
using Jalsavo.Domain.Identity;

namespace Jalsavo.Domain.Contacts;

/// <summary>
/// A customer or supplier kept in the company file. Each change raises Revision by one.
/// </summary>
public sealed class Contact
{
    private Contact(
        ContactId id,
        OrganisationId organisationId,
        string displayName,
        string? email,
        int revision,
        DateTime createdAtUtc,
        DateTime updatedAtUtc)
    {
        Id = id;
        OrganisationId = organisationId;
        // A blank name throws here, so Rehydrate also fails on a stored record whose name is
        // blank.
        DisplayName = NormalizeDisplayName(displayName);
        Email = NormalizeEmail(email);
        Revision = revision;
        CreatedAtUtc = createdAtUtc;
        UpdatedAtUtc = updatedAtUtc;
    }

    public ContactId Id { get; }

    public OrganisationId OrganisationId { get; }

    public string DisplayName { get; private set; }

    public string? Email { get; private set; }

    public int Revision { get; private set; }

    public DateTime CreatedAtUtc { get; }

    public DateTime UpdatedAtUtc { get; private set; }

    public static Contact Create(OrganisationId organisationId, string displayName, string? email, DateTime createdAtUtc) =>
        new(ContactId.New(), organisationId, displayName, email, 1, createdAtUtc, createdAtUtc);

    /// <summary>
    /// Revision and timestamps are taken as given with no check; only the name and email are
    /// normalized.
    /// </summary>
    public static Contact Rehydrate(
        ContactId id,
        OrganisationId organisationId,
        string displayName,
        string? email,
        int revision,
        DateTime createdAtUtc,
        DateTime updatedAtUtc) =>
        new(id, organisationId, displayName, email, revision, createdAtUtc, updatedAtUtc);

    /// <summary>
    /// The name is checked before any field is assigned, so an Update with a blank name throws and
    /// leaves the contact and its revision as they were.
    /// </summary>
    public void Update(string displayName, string? email, DateTime updatedAtUtc)
    {
        DisplayName = NormalizeDisplayName(displayName);
        Email = NormalizeEmail(email);
        UpdatedAtUtc = updatedAtUtc;
        // Revision rises even when the new name and email equal the old ones, so revision 3
        // becomes 4 on any successful call.
        Revision++;
    }

    /// <summary>
    /// For example "  Acme Ltd " becomes "Acme Ltd"; null, empty or whitespace-only input throws.
    /// </summary>
    private static string NormalizeDisplayName(string displayName) =>
        string.IsNullOrWhiteSpace(displayName)
            ? throw new ArgumentException("Contact display name is required.", nameof(displayName))
            : displayName.Trim();

    /// <summary>
    /// A blank email is stored as null.
    /// </summary>
    private static string? NormalizeEmail(string? email) =>
        string.IsNullOrWhiteSpace(email) ? null : email.Trim();
}
