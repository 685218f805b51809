/*
 * Records describing one sync run for an organisation and tenant, covering its timing, status,
 * per-resource steps and API call diagnostics.
 */
namespace Jalsavo.Integration.Xero;

public sealed record XeroSyncRun(
    Guid RunId,
    Guid OrganisationId,
    Guid TenantId,
    DateTime StartedAtUtc,
    DateTime? CompletedAtUtc,
    string Status,
    IReadOnlyList<XeroSyncStep> Steps,
    IReadOnlyList<XeroApiCallDiagnostic> Diagnostics);

/// <summary>
/// Carries the same counts and next cursor fields as a pull page, plus a status, for one resource.
/// </summary>
public sealed record XeroSyncStep(
    string Resource,
    string Status,
    int RecordsRead,
    int PagesRead,
    DateTime? NextModifiedSinceUtc,
    int? NextJournalOffset);

public sealed record XeroApiCallDiagnostic(
    string Resource,
    string Endpoint,
    string Method,
    int StatusCode,
    bool WasRateLimited,
    DateTime AttemptedAtUtc);
