using Jalsavo.Domain.Identity;

namespace Jalsavo.Domain.Audit;

/// <summary>
/// One entry of the audit trail: who did what to which entity, at which revision of it.
/// </summary>
public sealed record AuditEvent(
    Guid Id,
    OrganisationId OrganisationId,
    UserId ActorUserId,
    string Action,
    string EntityType,
    Guid EntityId,
    int EntityRevision,
    DateTime OccurredAtUtc);
