/*
 * Defines the outbox records that a push works through and the summary of a single push run.
 */
namespace Jalsavo.Integration.Xero;

public sealed record XeroOutboxItem(
    Guid OutboxItemId,
    Guid OrganisationId,
    Guid TenantId,
    string EntityType,
    Guid EntityId,
    string Operation,
    string IdempotencyKey,
    IReadOnlyList<Guid> DependsOn,
    string Payload,
    string Status,
    string? RemoteId,
    IReadOnlyList<string> ValidationErrors,
    DateTime CreatedAtUtc,
    DateTime? ProcessedAtUtc)
{
    /// <summary>
    /// Returns a copy marked Succeeded with the remote id, clearing any earlier validation errors.
    /// </summary>
    public XeroOutboxItem MarkSucceeded(string remoteId, DateTime processedAtUtc)
        => this with { Status = "Succeeded", RemoteId = remoteId, ValidationErrors = [], ProcessedAtUtc = processedAtUtc };

    /// <summary>
    /// Returns a copy marked Failed; RemoteId is left unchanged.
    /// </summary>
    public XeroOutboxItem MarkFailed(IReadOnlyList<string> validationErrors, DateTime processedAtUtc)
        => this with { Status = "Failed", ValidationErrors = validationErrors, ProcessedAtUtc = processedAtUtc };
}

/// <summary>
/// CompletedAtUtc and FollowUpPullRunId are nullable, so a run may lack a completion time or
/// follow-up pull.
/// </summary>
public sealed record XeroPushRun(
    Guid RunId,
    Guid OrganisationId,
    Guid TenantId,
    DateTime StartedAtUtc,
    DateTime? CompletedAtUtc,
    string Status,
    IReadOnlyList<XeroPushStep> Steps,
    Guid? FollowUpPullRunId);
