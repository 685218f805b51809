/*
 * Flattens a domain audit event into plain Guids, strings and numbers, then copies it field for
 * field into the API audit response: FromDomain brings it in and ToResponse sends it out.
 */
using Jalsavo.Domain.Audit;

namespace Jalsavo.Application.Contacts;

public sealed record AuditEventRecord(
    Guid AuditEventId,
    Guid OrganisationId,
    Guid ActorUserId,
    string Action,
    string EntityType,
    Guid EntityId,
    int EntityRevision,
    DateTime OccurredAtUtc)
{
    /// <summary>
    /// The typed organisation and actor ids are unwrapped through Value, while EntityId is already
    /// a plain Guid and is copied as is.
    /// </summary>
    public static AuditEventRecord FromDomain(AuditEvent auditEvent) =>
        new(
            auditEvent.Id,
            auditEvent.OrganisationId.Value,
            auditEvent.ActorUserId.Value,
            auditEvent.Action,
            auditEvent.EntityType,
            auditEvent.EntityId,
            auditEvent.EntityRevision,
            auditEvent.OccurredAtUtc);

    public Jalsavo.Contracts.Audit.AuditEventResponse ToResponse() =>
        new()
        {
            AuditEventId = AuditEventId,
            OrganisationId = OrganisationId,
            ActorUserId = ActorUserId,
            Action = Action,
            EntityType = EntityType,
            EntityId = EntityId,
            EntityRevision = EntityRevision,
            OccurredAtUtc = OccurredAtUtc
        };
}
