/*
 * Carries a contact update, including the revision the caller expects the contact to have.
 */
namespace Jalsavo.Application.Contacts;

public sealed record UpdateContactCommand(
  Guid OrganisationId,
  Guid ContactId,
  Guid ActorUserId,
  int ExpectedRevision,
  string DisplayName,
  string? Email);
