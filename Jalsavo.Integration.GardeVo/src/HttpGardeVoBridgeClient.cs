/*
 * Typed HTTP client for the bridge service's api/v1/jalsavo endpoints, covering organisation
 * listing, attachment create and disconnect, evidence export jobs and publishing (sync)
 * operations. Each public method builds a relative-URI request through CreateRequest or
 * CreateJsonRequest, so the injected HttpClient needs a BaseAddress; it sends the request, turns a
 * non-success status into HttpRequestException, then deserialises the JSON body and treats a null
 * body as an error. Publishing reshapes the caller's payload JSON into a contact or invoice body,
 * wraps it in a one-item batch, and maps the single returned item back into a
 * GardeVoPublishingOperationResponse. Evidence downloads stream into a new file under a size cap
 * and delete that file if anything fails.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.IO.Compression;
using System.Text.Json;

namespace Jalsavo.Integration.GardeVo;

/// <summary>
/// Holds no state besides the injected HttpClient, so every call is independent and per-call auth
/// comes only from the accessToken argument.
/// </summary>
public sealed class HttpGardeVoBridgeClient(HttpClient httpClient) : IGardeVoBridgeClient, IGardeVoPublishingClient
{
    /// <summary>
    /// 2 × 1024 × 1024 × 1024 = 2,147,483,648 bytes (2 GiB), checked against both the
    /// Content-Length header and the bytes actually streamed.
    /// </summary>
    private const long MaximumArtifactBytes = 2L * 1024L * 1024L * 1024L;

    /// <summary>
    /// A JSON null body deserialises to null and is rejected, while an empty JSON array comes back
    /// as an empty list.
    /// </summary>
    public async Task<IReadOnlyList<GardeVoBridgeOrganisationSummary>> ListOrganisationsAsync(string accessToken, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var message = CreateRequest(HttpMethod.Get, "api/v1/jalsavo/organisations", accessToken);
        using var response = await httpClient.SendAsync(message, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<IReadOnlyList<GardeVoBridgeOrganisationSummary>>(cancellationToken)
            ?? throw new InvalidOperationException("GardeVo returned an empty organisation list response.");
    }

    /// <summary>
    /// Passes an empty token, which makes CreateRequest omit the Authorization header entirely.
    /// </summary>
    public Task<GardeVoBridgeAttachmentResponse> CreateOrGetAttachmentAsync(GardeVoBridgeAttachmentRequest request, CancellationToken cancellationToken)
        => CreateOrGetAttachmentAsync(request, string.Empty, cancellationToken);

    public async Task<GardeVoBridgeAttachmentResponse> CreateOrGetAttachmentAsync(GardeVoBridgeAttachmentRequest request, string accessToken, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        using var message = CreateJsonRequest(HttpMethod.Post, "api/v1/jalsavo/attachments", request, accessToken);
        using var response = await httpClient.SendAsync(message, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<GardeVoBridgeAttachmentResponse>(cancellationToken)
            ?? throw new InvalidOperationException("GardeVo returned an empty bridge attachment response.");
    }

    public async Task<GardeVoBridgeAttachmentResponse> DisconnectAttachmentAsync(Guid attachmentId, string accessToken, CancellationToken cancellationToken)
    {
        // Rejected locally so that no request is sent to a URI with an all-zero ID segment.
        if (attachmentId == Guid.Empty) throw new ArgumentException("A GardeVo attachment ID is required.", nameof(attachmentId));
        using var message = CreateRequest(HttpMethod.Post, $"api/v1/jalsavo/attachments/{attachmentId:D}/disconnect", accessToken);
        using var response = await httpClient.SendAsync(message, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<GardeVoBridgeAttachmentResponse>(cancellationToken)
            ?? throw new InvalidOperationException("GardeVo returned an empty disconnected attachment response.");
    }

    /// <summary>
    /// The idempotency key is sent as a header, not in the body, and must be non-blank before any
    /// request is built.
    /// </summary>
    public async Task<GardeVoBridgeEvidenceExportJobResponse> CreateEvidenceExportAsync(
        GardeVoBridgeEvidenceExportRequest request,
        string idempotencyKey,
        string accessToken,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);
        cancellationToken.ThrowIfCancellationRequested();
        using var message = CreateJsonRequest(HttpMethod.Post, "api/v1/jalsavo/evidence-exports", request, accessToken);
        message.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
        using var response = await httpClient.SendAsync(message, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<GardeVoBridgeEvidenceExportJobResponse>(cancellationToken)
            ?? throw new InvalidOperationException("GardeVo returned an empty evidence export response.");
    }

    public async Task<GardeVoBridgeEvidenceExportStatusResponse> GetEvidenceExportAsync(Guid jobId, string accessToken, CancellationToken cancellationToken)
    {
        using var message = CreateRequest(HttpMethod.Get, $"api/v1/jalsavo/evidence-exports/{jobId:D}", accessToken);
        using var response = await httpClient.SendAsync(message, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<GardeVoBridgeEvidenceExportStatusResponse>(cancellationToken)
            ?? throw new InvalidOperationException("GardeVo returned an empty evidence export status response.");
    }

    /// <summary>
    /// The response is read with ResponseHeadersRead so the body is streamed rather than buffered
    /// in memory.
    /// </summary>
    public async Task DownloadEvidenceExportAsync(Guid jobId, string destinationPath, string accessToken, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        // Path.GetDirectoryName returns an empty string for a bare file name such as "export.zip",
        // so "." is used then; CreateDirectory is a no-op when the folder exists.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) is { Length: > 0 } directory ? directory : ".");
        using var message = CreateRequest(HttpMethod.Get, $"api/v1/jalsavo/evidence-exports/{jobId:D}/download", accessToken);
        using var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // The declared length is only a first check; when the header is absent the pattern does
        // not match and the loop below enforces the limit instead.
        if (response.Content.Headers.ContentLength is > MaximumArtifactBytes)
            throw new InvalidDataException("The GardeVo artifact exceeds the Jalsavo download size limit.");
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        var created = false;
        try
        {
            // FileMode.CreateNew throws if the file already exists, and in that case created stays
            // false, so a file that was already there is never deleted.
            await using var destination = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            created = true;
            var buffer = new byte[81920];
            long totalBytes = 0;
            while (true)
            {
                // Bytes are counted before each write, so at most one buffer past the limit is
                // read and none of it is written.
                var read = await source.ReadAsync(buffer, cancellationToken);
                if (read == 0) break;
                totalBytes += read;
                if (totalBytes > MaximumArtifactBytes)
                    throw new InvalidDataException("The GardeVo artifact exceeds the Jalsavo download size limit.");
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }
        }
        catch
        {
            // The destination stream is declared inside the try block, so it has already been
            // disposed when this runs and the partial file can be deleted; the original exception
            // is then rethrown.
            if (created) File.Delete(destinationPath);
            throw;
        }
    }

    public async Task<GardeVoPublishingOperationResponse> CreatePublishingOperationAsync(GardeVoPublishingOperationRequest request, string accessToken, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Throws from the payload helpers when required fields are missing, before any request is
        // created.
        var xbPayload = BuildXeroPayload(request);
        // The parsed document must stay undisposed until SendAsync, because JsonContent serialises
        // the body, including payload.RootElement, only when the request is sent.
        using var payload = JsonDocument.Parse(xbPayload);
        // The batch always carries one operation; batchIdentity uses the "N" format, so it is
        // "operation-" followed by 32 hex digits with no hyphens.
        using var message = CreateJsonRequest(HttpMethod.Post, "api/v1/jalsavo/sync-operations", new
        {
            operationId = request.OperationId,
            attachmentId = request.AttachmentId,
            batchIdentity = $"operation-{request.OperationId:N}",
            correlationId = request.CorrelationId,
            changedPayloadReplayConfirmed = false,
            operations = new[]
            {
                new
                {
                    // The same idempotency key goes into both the operation body and the
                    // Idempotency-Key header below. XbOperationKind throws for any kind other than
                    // the two supported ones, even though BuildXeroPayload has already passed such
                    // payloads through unchanged.
                    idempotencyKey = request.IdempotencyKey,
                    operationKind = XbOperationKind(request.OperationKind),
                    targetSystemType = 2,
                    localRevision = ReadLocalRevision(request.PayloadJson),
                    localIdentity = ReadLocalIdentity(request.PayloadJson),
                    payloadHash = request.PayloadHash,
                    payload = payload.RootElement
                }
            }
        }, accessToken);
        message.Headers.TryAddWithoutValidation("Idempotency-Key", request.IdempotencyKey);
        using var response = await httpClient.SendAsync(message, cancellationToken);
        // Used instead of EnsureSuccessStatusCode so the error message includes the response body.
        await EnsurePublishingSuccessAsync(response, cancellationToken);
        var job = await response.Content.ReadFromJsonAsync<XbSyncOperationJobResponse>(cancellationToken)
            ?? throw new InvalidOperationException("GardeVo returned an empty XB publishing operation response.");
        return MapPublishingOperation(request, job);
    }

    /// <summary>
    /// Keeps the status code on the thrown HttpRequestException so callers can branch on it.
    /// </summary>
    private static async Task EnsurePublishingSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        var body = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
        // Truncates by characters after trimming: a 1,500-character body keeps its first 1,024
        // characters.
        var sanitisedBody = body.Length <= 1024 ? body : body[..1024];
        var message = string.IsNullOrWhiteSpace(sanitisedBody)
            ? $"GardeVo publishing request failed with HTTP {(int)response.StatusCode} ({response.StatusCode})."
            : $"GardeVo publishing request failed with HTTP {(int)response.StatusCode} ({response.StatusCode}): {sanitisedBody}";
        throw new HttpRequestException(message, inner: null, statusCode: response.StatusCode);
    }

    public async Task<GardeVoPublishingOperationResponse> GetPublishingOperationAsync(Guid operationId, string accessToken, CancellationToken cancellationToken)
    {
        using var message = CreateRequest(HttpMethod.Get, $"api/v1/jalsavo/sync-operations/{operationId:D}", accessToken);
        using var response = await httpClient.SendAsync(message, cancellationToken);
        response.EnsureSuccessStatusCode();
        var job = await response.Content.ReadFromJsonAsync<XbSyncOperationJobResponse>(cancellationToken)
            ?? throw new InvalidOperationException("GardeVo returned an empty XB publishing operation status response.");
        // Builds a request record carrying only the operation ID, with Guid.Empty and empty
        // strings for the rest. The mapped status response therefore echoes the operation ID and
        // has an empty attachment ID, organisation ref and operation kind.
        return MapPublishingOperation(new GardeVoPublishingOperationRequest(operationId, Guid.Empty, string.Empty, string.Empty, string.Empty, string.Empty, "{}", null), job);
    }

    /// <summary>
    /// Maps a one-item job into the response: the remote timestamp becomes round-trip "O" text, the
    /// job ID becomes "D" format, and the time is stamped at mapping time.
    /// </summary>
    private static GardeVoPublishingOperationResponse MapPublishingOperation(GardeVoPublishingOperationRequest request, XbSyncOperationJobResponse job)
    {
        // SingleOrDefault returns null for an empty list, reported here as InvalidDataException,
        // but it throws InvalidOperationException if more than one item is returned.
        var item = job.Operations.SingleOrDefault() ?? throw new InvalidDataException("GardeVo returned no XB operation result.");
        var status = ReadXbOperationStatus(item.Status);
        // Only "Failed" or "Rejected" set the error code; for example numeric status 4 maps to
        // "Failed" and yields "xb_operation_failed", while "Conflict" leaves it null.
        return new(request.OperationId, request.AttachmentId, request.SourceOrganisationRef, request.OperationKind, status,
            item.RemoteEntityId, item.RemoteUpdatedUtc?.ToString("O"), job.JobId.ToString("D"),
            status is "Failed" or "Rejected" ? "xb_operation_failed" : null, item.Message, DateTime.UtcNow);
    }

    /// <summary>
    /// Returns new JSON for the two known kinds and returns the original payload text unchanged for
    /// any other kind.
    /// </summary>
    private static string BuildXeroPayload(GardeVoPublishingOperationRequest request)
    {
        using var document = JsonDocument.Parse(request.PayloadJson);
        var root = document.RootElement;
        // The contact name comes from displayName, which is required; the other name and email
        // fields become null when absent or blank.
        if (request.OperationKind == "CreateContact")
        {
            return JsonSerializer.Serialize(new
            {
                name = RequiredString(root, "displayName"),
                firstName = OptionalString(root, "givenName"),
                lastName = OptionalString(root, "familyName"),
                emailAddress = OptionalString(root, "email"),
                contactStatus = "ACTIVE",
                updatedDateUTC = DateTime.UtcNow
            });
        }

        if (request.OperationKind != "CreateSalesInvoice") return request.PayloadJson;
        // Throws KeyNotFoundException when "lines" is missing, and InvalidOperationException when
        // it is not an array.
        var lines = root.GetProperty("lines").EnumerateArray().Select(line => new
        {
            description = RequiredString(line, "description"),
            quantity = RequiredDecimal(line, "quantity"),
            unitAmount = RequiredDecimal(line, "unitAmount"),
            taxAmount = RequiredDecimal(line, "taxAmount"),
            accountRemoteId = RequiredGuid(line, "accountRemoteId"),
            itemRemoteId = OptionalGuid(line, "itemRemoteId"),
            lineAmount = RequiredDecimal(line, "quantity") * RequiredDecimal(line, "unitAmount")
        }).ToArray();
        return JsonSerializer.Serialize(new
        {
            type = "ACCREC",
            contact = new { contactID = RequiredGuid(root, "customerRemoteId") },
            invoiceNumber = RequiredString(root, "documentNumber"),
            date = RequiredDate(root, "transactionDate"),
            dueDate = RequiredDate(root, "dueDate"),
            currencyCode = RequiredString(root, "currencyCode"),
            status = "AUTHORISED",
            lineAmountTypes = "Exclusive",
            lineItems = lines,
            total = RequiredDecimal(root, "total")
        });
    }

    /// <summary>
    /// Throws if localRevision is missing or is not a JSON number that fits in an Int32.
    /// </summary>
    private static int ReadLocalRevision(string payloadJson)
    {
        using var document = JsonDocument.Parse(payloadJson);
        return document.RootElement.GetProperty("localRevision").GetInt32();
    }

    private static string ReadLocalIdentity(string payloadJson)
    {
        using var document = JsonDocument.Parse(payloadJson);
        var root = document.RootElement;
        // localContactId wins when present; otherwise localInvoiceId is required and GetProperty
        // throws if it is missing. A JSON null in either gives an empty string.
        return root.TryGetProperty("localContactId", out var contactId) ? contactId.GetString() ?? string.Empty : root.GetProperty("localInvoiceId").GetString() ?? string.Empty;
    }

    private static int XbOperationKind(string operationKind) => operationKind switch
    {
        "CreateContact" => 1,
        "CreateSalesInvoice" => 2,
        _ => throw new ArgumentException($"Unsupported XB publishing operation '{operationKind}'.", nameof(operationKind))
    };

    /// <summary>
    /// A present but non-string value makes GetString throw InvalidOperationException rather than
    /// the ArgumentException used for missing or blank values.
    /// </summary>
    private static string RequiredString(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString()!.Trim() : throw new ArgumentException($"Publishing payload requires '{name}'.");

    private static string? OptionalString(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString()!.Trim() : null;

    /// <summary>
    /// TryGetDecimal needs a JSON number, so a quoted "12.50" fails and throws.
    /// </summary>
    private static decimal RequiredDecimal(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.TryGetDecimal(out var parsed) ? parsed : throw new ArgumentException($"Publishing payload requires decimal '{name}'.");

    /// <summary>
    /// A value that does not parse, or the all-zero GUID, is treated the same as a missing one.
    /// </summary>
    private static Guid RequiredGuid(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && Guid.TryParse(value.GetString(), out var parsed) && parsed != Guid.Empty
            ? parsed
            : throw new ArgumentException($"Publishing payload requires Xero GUID '{name}'.");

    private static Guid? OptionalGuid(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && Guid.TryParse(value.GetString(), out var parsed) && parsed != Guid.Empty ? parsed : null;

    /// <summary>
    /// Accepts the status as either a JSON string, passed through as is, or an integer code 1 to
    /// 11; any other integer maps to "None".
    /// </summary>
    private static string ReadXbOperationStatus(JsonElement status)
    {
        if (status.ValueKind == JsonValueKind.String) return status.GetString() ?? "None";
        // Non-integer numbers such as 2.5 and other JSON kinds such as null or objects are
        // rejected here.
        if (status.ValueKind != JsonValueKind.Number || !status.TryGetInt32(out var value))
            throw new InvalidDataException("GardeVo returned an invalid XB operation status.");
        return value switch
        {
            1 => "Pending", 2 => "Running", 3 => "Succeeded", 4 => "Failed", 5 => "Rejected", 6 => "SkippedDependencyFailed",
            7 => "ChangedPayloadReplay", 8 => "ExecutedAwaitingConfirmation", 9 => "Conflict", 10 => "RetryableFailure",
            11 => "UnknownOutcome",
            _ => "None"
        };
    }

    /// <summary>
    /// The value must be a JSON string that DateOnly.TryParse accepts; a missing property or an
    /// unparsable value throws.
    /// </summary>
    private static DateOnly RequiredDate(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && DateOnly.TryParse(value.GetString(), out var parsed) ? parsed : throw new ArgumentException($"Publishing payload requires date '{name}'.");

    /// <summary>
    /// Serialises the body with JsonContent using its default options.
    /// </summary>
    private static HttpRequestMessage CreateJsonRequest<T>(HttpMethod method, string requestUri, T body, string accessToken)
    {
        var request = CreateRequest(method, requestUri, accessToken);
        request.Content = JsonContent.Create(body);
        return request;
    }

    /// <summary>
    /// Status is kept as a raw JsonElement so that ReadXbOperationStatus can accept either string
    /// or numeric encodings.
    /// </summary>
    private sealed record XbSyncOperationJobResponse(Guid JobId, JsonElement Status, IReadOnlyList<XbSyncOperationItemResponse> Operations);
    private sealed record XbSyncOperationItemResponse(JsonElement Status, string RemoteEntityId, DateTimeOffset? RemoteUpdatedUtc, string Message);

    private static HttpRequestMessage CreateRequest(HttpMethod method, string requestUri, string accessToken)
    {
        var request = new HttpRequestMessage(method, requestUri);
        // Null, empty or whitespace tokens send no Authorization header at all, rather than an
        // empty Bearer value.
        if (!string.IsNullOrWhiteSpace(accessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }
}
