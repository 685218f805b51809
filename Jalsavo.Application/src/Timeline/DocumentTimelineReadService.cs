/*
 * Request records for a document timeline query, naming the company, entity type and entity,
 * optionally as at a UTC time.
 */
namespace Jalsavo.Application.Timeline;

public sealed record DocumentTimelineCompanyIdentity(string CompanyId, Guid OrganisationId);

public sealed record DocumentTimelineSourceIdentity(string SourceSystem, string EntityId);

/// <summary>
/// The record requires neither LocalEntityId nor SourceIdentity.
/// </summary>
public sealed record DocumentTimelineQueryRequest(
    DocumentTimelineCompanyIdentity Company,
    string EntityType,
    string? LocalEntityId = null,
    DocumentTimelineSourceIdentity? SourceIdentity = null,
    DateTime? AsAtUtc = null,
    IReadOnlyList<string>? ActivityIdentityAliases = null);
