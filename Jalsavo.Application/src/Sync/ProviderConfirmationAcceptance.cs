/*
 * Immutable record tying an accepted provider confirmation to its operation, binding, local entity
 * and remote revision.
 */
namespace Jalsavo.Application.Sync;

public sealed record ProviderConfirmationAcceptance(
    Guid OperationId,
    Guid OrganisationId,
    Guid BindingId,
    string EntityType,
    string LocalEntityId,
    string RemoteRevision,
    ProviderConfirmationRecord Confirmation,
    DateTime AcceptedAtUtc);
