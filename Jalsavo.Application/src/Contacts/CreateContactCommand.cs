/*
 * Carries the input for creating a contact; Email may be null.
 */
namespace Jalsavo.Application.Contacts;

public sealed record CreateContactCommand(
  Guid OrganisationId,
  Guid ActorUserId,
  string DisplayName,
  string? Email);
