namespace Jalsavo.Application.Sync;

/// <summary>
/// A provider record found in accepted (landed and verified) evidence, with the import and
/// frontier that carried it.
/// </summary>
public sealed record AcceptedProviderEvidenceRecord(
    string Provider,
    string RemoteOrganisationId,
    string EntityType,
    string RemoteEntityId,
    string? RemoteRevision,
    Guid? EvidenceImportId,
    string EvidenceFrontier,
    DateTime AcceptedAtUtc);
