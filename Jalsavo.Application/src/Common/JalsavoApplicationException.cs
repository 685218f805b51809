/*
 * Defines the application's exception family: an abstract base lets callers catch every
 * application failure in one place, with sealed subclasses for denied accounting authority, denied
 * organisation access, missing entities and revision conflicts.
 */
namespace Jalsavo.Application.Common;

public abstract class JalsavoApplicationException(string message) : Exception(message);

public sealed class AccountingAuthorityDeniedException(string message)
  : JalsavoApplicationException(message);

public sealed class OrganisationAccessDeniedException(Guid organisationId)
  : JalsavoApplicationException($"Access to organisation {organisationId} is denied.");

public sealed class EntityNotFoundException(string entityName)
  : JalsavoApplicationException($"{entityName} was not found.");

/// <summary>
/// Keeps both revisions so a caller can compare the revision it sent with the one the entity now
/// holds.
/// </summary>
public sealed class ConcurrencyConflictException(int expectedRevision, int currentRevision)
  : JalsavoApplicationException("The entity was changed by another caller.")
{
  public int ExpectedRevision { get; } = expectedRevision;
  public int CurrentRevision { get; } = currentRevision;
}
