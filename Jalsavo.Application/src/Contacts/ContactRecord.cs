/*
 * Flattens a domain contact into plain values for the application layer and copies it unchanged
 * into the API contact response. FromDomain unwraps the typed contact and organisation ids, and
 * DisplayName stays nullable all the way through while Email does not.
 */
using Jalsavo.Domain.Contacts;

namespace Jalsavo.Application.Contacts;

public sealed record ContactRecord(
    Guid ContactId,
    Guid OrganisationId,
    string? DisplayName,
    string Email,
    int Revision,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc)
{
    public static ContactRecord FromDomain(Contact contact) =>
        new(
            contact.Id.Value,
            contact.OrganisationId.Value,
            contact.DisplayName,
            contact.Email,
            contact.Revision,
            contact.CreatedAtUtc,
            contact.UpdatedAtUtc);

    public Jalsavo.Contracts.Contacts.ContactResponse ToResponse() =>
        new()
        {
            ContactId = ContactId,
            OrganisationId = OrganisationId,
            DisplayName = DisplayName,
            Email = Email,
            Revision = Revision,
            CreatedAtUtc = CreatedAtUtc,
            UpdatedAtUtc = UpdatedAtUtc
        };
}
