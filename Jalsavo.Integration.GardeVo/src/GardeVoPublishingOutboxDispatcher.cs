/*
 * Sends queued provider operations to GardeVo and tracks what came of them in the publishing
 * store. DispatchAsync takes a Pending or Ready operation, marks it Submitted and posts the stored
 * payload under a fresh attempt ID. It then maps GardeVo's answer, or an HTTP failure, onto a
 * local status, writes an attempt record, and opens or resolves the single failure task kept per
 * operation. Transport errors without an HTTP status, and cancellations, leave the operation
 * UnknownOutcome; RecoverUnknownOutcomeAsync later asks GardeVo for its state and applies the
 * answer the same way. Both entry points return the operation as re-read from the store.
 */
using Jalsavo.Application.Sync;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Jalsavo.Integration.GardeVo;

/// <summary>
/// Publishes one queued operation's payload to GardeVo, records each attempt and keeps the
/// operation status and failure task in step with the outcome.
/// </summary>
public sealed class GardeVoPublishingOutboxDispatcher
{
    private readonly IProviderPublishingStore _store;
    private readonly IGardeVoPublishingClient _client;

    public GardeVoPublishingOutboxDispatcher(IProviderPublishingStore store, IGardeVoPublishingClient client)
    {
        _store = store;
        _client = client;
    }

    public async Task<ProviderOutboundOperationRecord> DispatchAsync(
        Guid operationId,
        Guid attachmentId,
        string remoteSystem,
        string remoteOrganisationId,
        string accessToken,
        CancellationToken cancellationToken)
    {
        var operation = _store.GetProviderOperation(operationId)
            ?? throw new InvalidOperationException($"Provider operation {operationId:D} was not found.");
        // Only Pending and Ready operations are sent. Any other status, such as Submitted or
        // UnknownOutcome, is returned unchanged without a call, so dispatching the same operation
        // again does not post it twice.
        if (operation.Status is not ("Pending" or "Ready"))
            return operation;

        // The attempt ID goes into the request and is reused as the key of the attempt record
        // saved once the call ends.
        var attemptId = Guid.NewGuid();
        var payload = new GardeVoPublishingOperationRequest(
            operation.OperationId,
            attachmentId,
            remoteOrganisationId,
            operation.OperationKind.ToString(),
            operation.IdempotencyKey,
            operation.PayloadHash,
            operation.PayloadJson,
            attemptId.ToString("D"));

        // Attempt numbers count the attempts already saved: with two on record, this one is number
        // 3.
        var attemptNumber = _store.LoadProviderOutboundAttempts(operation.OperationId).Count + 1;
        var startedAtUtc = DateTime.UtcNow;
        // The operation is marked Submitted before the call, so a crash during the request does
        // not leave it Ready and it is not sent again.
        if (operation.Status == "Pending")
            _store.UpdateProviderOperationStatus(operation.OperationId, "Ready", null, startedAtUtc);
        _store.UpdateProviderOperationStatus(operation.OperationId, "Submitted", null, startedAtUtc);
        try
        {
            var response = await _client.CreatePublishingOperationAsync(payload, accessToken, cancellationToken);
            // The attempt record is written after the status move and carries the mapped status
            // and GardeVo's request ID, which RecoverUnknownOutcomeAsync looks up later. If
            // mapping or saving throws, the generic catch below records UnknownOutcome instead.
            var finalStatus = ApplyResponse(operation, response, remoteSystem, remoteOrganisationId, DateTime.UtcNow);
            _store.SaveProviderOutboundAttempt(new ProviderOutboundAttemptRecord(
                attemptId,
                operation.OperationId,
                attemptNumber,
                finalStatus,
                startedAtUtc,
                DateTime.UtcNow,
                null,
                response.ProviderRequestId,
                response.ErrorCode,
                response.ErrorMessage,
                null));
        }
        catch (HttpRequestException exception) when (exception.StatusCode.HasValue)
        {
            // An HTTP status means GardeVo answered, so the outcome is known and can be
            // classified. An HttpRequestException without a status, such as a connection failure,
            // falls through to the generic catch.
            RecordKnownHttpFailure(operation, attemptId, attemptNumber, startedAtUtc, exception);
        }
        catch (OperationCanceledException)
        {
            // Cancellation may come after GardeVo has already received the request, so it is
            // recorded as UnknownOutcome before being rethrown.
            RecordUnknownOutcome(operation, attemptId, attemptNumber, startedAtUtc, new TimeoutException("GardeVo request was cancelled before its outcome was confirmed."));
            throw;
        }
        catch (Exception exception)
        {
            RecordUnknownOutcome(operation, attemptId, attemptNumber, startedAtUtc, exception);
        }

        // The operation is re-read so the caller sees the status left by whichever branch ran.
        return _store.GetProviderOperation(operation.OperationId)!;
    }

    public async Task<ProviderOutboundOperationRecord> RecoverUnknownOutcomeAsync(
        Guid operationId,
        string remoteSystem,
        string remoteOrganisationId,
        string accessToken,
        CancellationToken cancellationToken)
    {
        var operation = _store.GetProviderOperation(operationId)
            ?? throw new InvalidOperationException($"Provider operation {operationId:D} was not found.");
        if (operation.Status != "UnknownOutcome")
            return operation;

        try
        {
            // Takes the newest attempt that has a parseable, non-empty provider request ID;
            // attempts that ended UnknownOutcome carry none and are skipped. When none is found,
            // the lookup falls back to the local operation ID, which was also sent as the
            // request's operation ID.
            var providerRequestId = _store.LoadProviderOutboundAttempts(operationId)
                .OrderByDescending(attempt => attempt.AttemptNumber)
                .Select(attempt => Guid.TryParse(attempt.ProviderRequestId, out var id) ? id : Guid.Empty)
                .FirstOrDefault(id => id != Guid.Empty);
            var response = await _client.GetPublishingOperationAsync(
                providerRequestId == Guid.Empty ? operation.OperationId : providerRequestId,
                accessToken,
                cancellationToken);
            // The answer is applied as in dispatch. A GardeVo status of Accepted or Executing maps
            // back to UnknownOutcome, so the operation stays open to another recovery.
            ApplyResponse(operation, response, remoteSystem, remoteOrganisationId, DateTime.UtcNow);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // A failed lookup keeps the operation UnknownOutcome but records the reason as its
            // last error.
            _store.UpdateProviderOperationStatus(
                operationId,
                "UnknownOutcome",
                "GardeVo status lookup failed: " + exception.Message,
                DateTime.UtcNow);
        }

        return _store.GetProviderOperation(operationId)!;
    }

    private string ApplyResponse(
        ProviderOutboundOperationRecord operation,
        GardeVoPublishingOperationResponse response,
        string remoteSystem,
        string remoteOrganisationId,
        DateTime completedAtUtc)
    {
        // Example: GardeVo reporting Succeeded with a remote entity ID maps to
        // ExecutedAwaitingConfirmation, saves a mapping in the AwaitingConfirmation state and
        // resolves any open failure task. Failed maps to Rejected and opens a failure task.
        var localStatus = MapStatus(response.Status);
        MoveTo(operation.OperationId, localStatus, response.ErrorMessage, completedAtUtc);
        // A remote mapping is saved only when GardeVo reports execution or confirmation and
        // returns a remote entity ID; a confirmed operation's mapping is saved as confirmed.
        if (localStatus is "ExecutedAwaitingConfirmation" or "Confirmed" && !string.IsNullOrWhiteSpace(response.RemoteEntityId))
        {
            // Each save gets a new mapping ID, and both of its timestamps use the completion time.
            _store.SaveProviderRemoteMapping(new ProviderRemoteMappingRecord(
                Guid.NewGuid(),
                operation.OrganisationId,
                operation.BindingId,
                operation.EntityType,
                operation.LocalEntityId,
                operation.RecordAuthority,
                remoteSystem,
                remoteOrganisationId,
                response.RemoteEntityId,
                response.RemoteRevision,
                localStatus == "Confirmed" ? RemoteMappingState.Confirmed : RemoteMappingState.AwaitingConfirmation,
                completedAtUtc,
                completedAtUtc));
        }
        // UnknownOutcome neither opens nor resolves a failure task, so an existing task stays as
        // it was.
        if (localStatus is "Rejected" or "Conflict" or "RetryableFailure")
        {
            SaveFailureTask(
                operation,
                localStatus,
                response.ErrorCode ?? "gardevo_operation_failed",
                response.ErrorMessage ?? $"GardeVo returned {localStatus}.",
                completedAtUtc);
        }
        else if (localStatus is "ExecutedAwaitingConfirmation" or "Confirmed")
        {
            ResolveFailureTask(operation, completedAtUtc);
        }

        return localStatus;
    }

    private void RecordKnownHttpFailure(
        ProviderOutboundOperationRecord operation,
        Guid attemptId,
        int attemptNumber,
        DateTime startedAtUtc,
        HttpRequestException exception)
    {
        var completedAtUtc = DateTime.UtcNow;
        // StatusCode is non-null here because the catch filter required it.
        var (status, code, summary) = Classify(exception.StatusCode!.Value);
        // The detail joins the fixed summary and the exception message, and it serves both as the
        // operation's last error and as the failure task summary. The attempt record keeps only
        // the raw message and the numeric status.
        var detail = string.IsNullOrWhiteSpace(exception.Message) ? summary : $"{summary} {exception.Message}";
        MoveTo(operation.OperationId, status, detail, completedAtUtc);
        _store.SaveProviderOutboundAttempt(new ProviderOutboundAttemptRecord(
            attemptId,
            operation.OperationId,
            attemptNumber,
            status,
            startedAtUtc,
            completedAtUtc,
            (int)exception.StatusCode.Value,
            null,
            code,
            exception.Message,
            null));
        // Every known HTTP failure opens a failure task, retryable ones included.
        SaveFailureTask(operation, status, code, detail, completedAtUtc);
    }

    /// <summary>
    /// Examples: 401 or 403 become RetryableFailure with a request to sign in again; 429 becomes
    /// RetryableFailure with the code gardevo_throttled. A 400 falls to the default arm and becomes
    /// Rejected with a summary ending in HTTP 400 (BadRequest).
    /// </summary>
    private static (string Status, string Code, string Summary) Classify(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => (
            "RetryableFailure",
            "gardevo_authorization_required",
            "GardeVo access is unavailable or lacks the publishing scope. Sign in again, then retry Sync now."),
        HttpStatusCode.Conflict => (
            "Conflict",
            "gardevo_conflict",
            "GardeVo rejected the operation because its binding, identity, or remote state conflicts with the request."),
        HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or
            HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway or
            HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout => (
            "RetryableFailure",
            statusCode == HttpStatusCode.TooManyRequests ? "gardevo_throttled" : "gardevo_temporarily_unavailable",
            statusCode == HttpStatusCode.TooManyRequests
                ? "GardeVo or the provider is throttling requests. Retry Sync now after the rate-limit window."
                : "GardeVo is temporarily unavailable. Retry Sync now; the same idempotency identity will be reused."),
        _ => ("Rejected", "gardevo_request_rejected", $"GardeVo rejected the publishing request with HTTP {(int)statusCode} ({statusCode}).")
    };

    private void SaveFailureTask(
        ProviderOutboundOperationRecord operation,
        string status,
        string code,
        string summary,
        DateTime nowUtc)
    {
        // The task ID depends only on the operation ID, so every failure of one operation writes
        // the same task. Each write is made as Open with both timestamps set to now, and the
        // details hold the error code and local status as JSON.
        _store.SaveProviderSyncTask(new ProviderSyncTaskRecord(
            FailureTaskId(operation.OperationId),
            operation.OrganisationId,
            operation.OperationId,
            "ProviderPublicationFailure",
            "Open",
            summary,
            JsonSerializer.Serialize(new { code, providerStatus = status }),
            nowUtc,
            nowUtc));
    }

    private void ResolveFailureTask(ProviderOutboundOperationRecord operation, DateTime nowUtc)
    {
        // The ID is recomputed rather than stored, so this finds the task that SaveFailureTask
        // wrote. An absent or already resolved task is left alone, which keeps its UpdatedAtUtc
        // unchanged.
        var existing = _store.LoadProviderSyncTasks(operation.OrganisationId)
            .SingleOrDefault(task => task.TaskId == FailureTaskId(operation.OperationId));
        if (existing is null || string.Equals(existing.Status, "Resolved", StringComparison.OrdinalIgnoreCase))
            return;
        _store.SaveProviderSyncTask(existing with { Status = "Resolved", UpdatedAtUtc = nowUtc });
    }

    private static Guid FailureTaskId(Guid operationId)
    {
        // The ID is the first 16 bytes of a SHA-256 hash over a fixed prefix and the operation ID
        // in D format, so one operation yields the same task ID on every run.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"provider-publication-failure|{operationId:D}"));
        return new Guid(new ReadOnlySpan<byte>(bytes, 0, 16));
    }

    private void RecordUnknownOutcome(
        ProviderOutboundOperationRecord operation,
        Guid attemptId,
        int attemptNumber,
        DateTime startedAtUtc,
        Exception exception)
    {
        var completedAtUtc = DateTime.UtcNow;
        // Moves straight to UnknownOutcome without going through MoveTo, records no HTTP status or
        // provider request ID, and opens no failure task.
        _store.UpdateProviderOperationStatus(operation.OperationId, "UnknownOutcome", exception.Message, completedAtUtc);
        _store.SaveProviderOutboundAttempt(new ProviderOutboundAttemptRecord(
            attemptId,
            operation.OperationId,
            attemptNumber,
            "UnknownOutcome",
            startedAtUtc,
            completedAtUtc,
            null,
            null,
            "gardevo_request_failed",
            exception.Message,
            null));
    }

    /// <summary>
    /// The store allows only listed status moves; an answer from GardeVo to a submitted operation
    /// passes through Executing on its way to Rejected, Conflict or ExecutedAwaitingConfirmation.
    /// </summary>
    private void MoveTo(Guid operationId, string status, string? lastError, DateTime nowUtc)
    {
        // The current status is read from the store rather than from the caller's record, because
        // dispatch has already moved the operation to Submitted. If neither the direct move nor
        // Executing is allowed, the direct move is still attempted.
        var current = _store.GetProviderOperation(operationId)!.Status;
        if (!ProviderOutboundOperationStatuses.CanTransition(current, status) &&
            ProviderOutboundOperationStatuses.CanTransition(current, "Executing"))
            _store.UpdateProviderOperationStatus(operationId, "Executing", null, nowUtc);
        _store.UpdateProviderOperationStatus(operationId, status, lastError, nowUtc);
    }

    /// <summary>
    /// Unrecognised GardeVo statuses, and those still in progress, map to UnknownOutcome; Succeeded
    /// counts as executed but not yet confirmed.
    /// </summary>
    private static string MapStatus(string status) => status switch
    {
        "Accepted" or "Executing" => "UnknownOutcome",
        "ExecutedAwaitingConfirmation" or "Succeeded" => "ExecutedAwaitingConfirmation",
        "Confirmed" => "Confirmed",
        "Rejected" or "Failed" => "Rejected",
        "Conflict" => "Conflict",
        "RetryableFailure" => "RetryableFailure",
        "UnknownOutcome" => "UnknownOutcome",
        _ => "UnknownOutcome"
    };
}

public sealed record GardeVoPublishingSyncCycleResult(
    int DispatchedCount,
    int ConfirmedCount,
    int AwaitingConfirmationCount,
    int FailedCount);
