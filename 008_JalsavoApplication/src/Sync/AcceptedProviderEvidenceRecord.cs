namespace Jalsavo.Application.Sync;

/// <summary>
/// A provider record found in accepted (landed) evidence, with the import and frontier it came in
/// by, so a published operation can be confirmed against it.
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
