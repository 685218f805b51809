/*
 * Implements the same contact client interface in-process by forwarding each call unchanged to
 * ContactApplicationService, so it can replace the HTTP client without caller changes. Unlike the
 * HTTP client, failures surface as whatever the service throws, with no status-code translation.
 */
namespace Jalsavo.Application.Contacts;

public sealed class LocalContactClient(ContactApplicationService applicationService) : ILocalContactClient
{
  private readonly ContactApplicationService _applicationService = applicationService;

  /// <summary>
  /// Returns the service's task directly instead of awaiting it, so no extra async state machine is
  /// added.
  /// </summary>
  public Task<ContactRecord> CreateContactAsync(
    CreateContactCommand command,
    CancellationToken cancellationToken = default) =>
    _applicationService.CreateContactAsync(command, cancellationToken);

  public Task<ContactRecord> UpdateContactAsync(
    UpdateContactCommand command,
    CancellationToken cancellationToken = default) =>
    _applicationService.UpdateContactAsync(command, cancellationToken);

  public Task<ContactRecord> GetContactAsync(
    Guid organisationId,
    Guid contactId,
    Guid actorUserId,
    CancellationToken cancellationToken = default) =>
    _applicationService.GetContactAsync(organisationId, contactId, actorUserId, cancellationToken);

  public Task<IReadOnlyList<AuditEventRecord>> ListAuditEventsAsync(
    Guid organisationId,
    Guid actorUserId,
    CancellationToken cancellationToken = default) =>
    _applicationService.ListAuditEventsAsync(organisationId, actorUserId, cancellationToken);
}
