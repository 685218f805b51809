/*
 * Contact and audit operations where reads name the organisation and acting user as arguments on
 * each call, unlike the workspace-bound IAccountingClient, which holds both as properties.
 */
namespace Jalsavo.Application.Contacts;

public interface ILocalContactClient
{
    Task<ContactRecord> CreateContactAsync(CreateContactCommand command, CancellationToken cancellationToken = default);
    Task<ContactRecord> UpdateContactAsync(UpdateContactCommand command, CancellationToken cancellationToken = default);
    Task<ContactRecord> GetContactAsync(Guid organisationId, Guid contactId, Guid actorUserId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AuditEventRecord>> ListAuditEventsAsync(Guid organisationId, Guid actorUserId, CancellationToken cancellationToken = default);
}
