/*
 * Runs the contact use cases: each public method turns raw Guids into typed ids and asks the store
 * whether the actor belongs to the organisation. It then reads or writes through the store and
 * maps the domain result to an application record. Only creation builds its audit event here.
 */
using Jalsavo.Application.Persistence;
using Jalsavo.Application.Common;
using Jalsavo.Domain.Audit;
using Jalsavo.Domain.Contacts;
using Jalsavo.Domain.Identity;

namespace Jalsavo.Application.Contacts;

public sealed class ContactApplicationService(IJalsavoStore store)
{
    public async Task<ContactRecord> CreateContactAsync(
        CreateContactCommand command,
        CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(command.OrganisationId);
        var actorUserId = UserId.From(command.ActorUserId);
        // The membership check runs before anything is built or stored, so a non-member is refused
        // before Contact.Create or the store is reached.
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        // The timestamp is read once and shared by the contact and its audit event, so both record
        // the same instant.
        var occurredAtUtc = DateTime.UtcNow;
        var contact = Contact.Create(organisationId, command.DisplayName, command.Email, occurredAtUtc);
        var auditEvent = CreateAuditEvent(contact, actorUserId, "ContactCreated", occurredAtUtc);
        // The contact and its audit event go to the store in one call, and the contact the store
        // returns, not the local one, is what gets mapped.
        var createdContact = await store.AddContactAsync(contact, auditEvent, cancellationToken);

        return ContactRecord.FromDomain(createdContact);
    }

    public async Task<ContactRecord> UpdateContactAsync(
        UpdateContactCommand command,
        CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(command.OrganisationId);
        var contactId = ContactId.From(command.ContactId);
        var actorUserId = UserId.From(command.ActorUserId);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        // Unlike creation, no audit event is built here; the store receives the actor id and the
        // expected revision instead.
        var updatedContact = await store.UpdateContactAsync(
            organisationId,
            contactId,
            command.ExpectedRevision,
            command.DisplayName,
            command.Email,
            actorUserId,
            cancellationToken);

        return ContactRecord.FromDomain(updatedContact);
    }

    public async Task<ContactRecord> GetContactAsync(
        Guid organisationIdValue,
        Guid contactIdValue,
        Guid actorUserIdValue,
        CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(organisationIdValue);
        var contactId = ContactId.From(contactIdValue);
        // Access is checked before the lookup, so a non-member asking for a missing contact sees
        // access denied, never not found.
        await EnsureActorCanAccessAsync(
            organisationId,
            UserId.From(actorUserIdValue),
            cancellationToken);
        // A null from the store becomes EntityNotFoundException, named after the Contact type.
        var contact = await store.GetContactAsync(organisationId, contactId, cancellationToken)
            ?? throw new EntityNotFoundException(nameof(Contact));

        return ContactRecord.FromDomain(contact);
    }

    public async Task<IReadOnlyList<AuditEventRecord>> ListAuditEventsAsync(
        Guid organisationIdValue,
        Guid actorUserIdValue,
        CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(organisationIdValue);
        await EnsureActorCanAccessAsync(
            organisationId,
            UserId.From(actorUserIdValue),
            cancellationToken);
        var auditEvents = await store.ListAuditEventsAsync(organisationId, cancellationToken);

        return [.. auditEvents.Select(AuditEventRecord.FromDomain)];
    }

    private async Task EnsureActorCanAccessAsync(
        OrganisationId organisationId,
        UserId actorUserId,
        CancellationToken cancellationToken)
    {
        var isMember = await store.IsOrganisationMemberAsync(
            organisationId,
            actorUserId,
            cancellationToken);

        if (!isMember)
        {
            throw new OrganisationAccessDeniedException(organisationId.Value);
        }
    }

    private static AuditEvent CreateAuditEvent(
        Contact contact,
        UserId actorUserId,
        string action,
        DateTime occurredAtUtc)
    {
        return new AuditEvent(
            Guid.NewGuid(),
            contact.OrganisationId,
            actorUserId,
            action,
            nameof(Contact),
            contact.Id.Value,
            contact.Revision,
            occurredAtUtc);
    }
}
