/*
 * Immutable record mapping a local entity, scoped by organisation and binding, to an entity in a
 * remote system. The remote identifiers and revision are nullable, and authority and state are
 * enums.
 */
namespace Jalsavo.Application.Sync;

public sealed record ProviderRemoteMappingRecord(
    Guid MappingId,
    Guid OrganisationId,
    Guid BindingId,
    string EntityType,
    string LocalEntityId,
    ProviderRecordAuthority RecordAuthority,
    string RemoteSystem,
    string? RemoteOrganisationId,
    string? RemoteEntityId,
    string? RemoteRevision,
    RemoteMappingState State,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);
