/*
 * Read-only shape of one audit event as returned to clients: who did which action to which entity,
 * at which entity revision, and when.
 */
namespace Jalsavo.Contracts.Audit;

public sealed record AuditEventResponse
{
    public required Guid AuditEventId { get; init; }

    public required Guid OrganisationId { get; init; }

    public required Guid ActorUserId { get; init; }

    public required string Action { get; init; }

    public required string EntityType { get; init; }

    public required Guid EntityId { get; init; }

    public required int EntityRevision { get; init; }

    public required DateTime OccurredAtUtc { get; init; }
}
