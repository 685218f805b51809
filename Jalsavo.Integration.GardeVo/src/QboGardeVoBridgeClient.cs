/*
 * Wraps an HttpClient to talk to a GardeVo bridge service about QuickBooks Online companies. It
 * lists organisations, creates and disconnects attachments, starts and polls evidence export jobs,
 * streams the export artifact to a file, and creates and reads publishing operations. Each public
 * method builds its request through CreateRequest or CreateJsonRequest and sends it. Any
 * non-success status throws, and the JSON reply is read into a private record. Organisation,
 * attachment and export replies must carry contract "1.0" and dialect "qbo" before they are mapped
 * to the shared bridge types. Enum fields arrive as raw JsonElement values and go through the
 * strict ParseEnum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.Integration.GardeVo;

namespace Jalsavo.Integration.GardeVo;

/// <summary>
/// GardeVo bridge client for QuickBooks Online.
/// </summary>
public sealed class QboGardeVoBridgeClient : IGardeVoBridgeClient, IGardeVoPublishingClient
{
    /// <summary>
    /// Stamped into every mapped bridge response and compared ordinally against the dialect each
    /// versioned reply reports.
    /// </summary>
    public const string SourceDialect = "qbo";
    /// <summary>
    /// Two GiB, that is 2,147,483,648 bytes. It is checked against the declared Content-Length and
    /// again against the running count of bytes actually read.
    /// </summary>
    const long MaximumArtifactBytes = 2L * 1024 * 1024 * 1024;

    private readonly HttpClient _httpClient;

    /// <summary>
    /// Every request URI in this class is relative, so the supplied client needs a BaseAddress for
    /// SendAsync to resolve them.
    /// </summary>
    public QboGardeVoBridgeClient(HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        _httpClient = httpClient;
    }

    /// <summary>
    /// A JSON null body throws instead of returning an empty list. Each organisation is
    /// version-checked, so one item with a wrong contract or dialect fails the whole call. The
    /// company ID and IsConnected each fill two constructor arguments, and one argument is always
    /// null.
    /// </summary>
    public async Task<IReadOnlyList<GardeVoBridgeOrganisationSummary>> ListOrganisationsAsync(
        string accessToken,
        CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Get, "api/v1/jalsavo/organisations", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var organisations = await response.Content.ReadFromJsonAsync<IReadOnlyList<QboOrganisationResponse>>(cancellationToken)
            ?? throw new InvalidOperationException("GardeVo returned an empty QBO organisation response.");
        // ToArray forces the Select to run here, so contract failures surface inside this method
        // rather than later when the caller enumerates.
        return organisations.Select(item =>
        {
            ValidateContract(item.ContractVersion, item.SourceDialect);
            return new GardeVoBridgeOrganisationSummary(
                item.GardeVoCompanyId,
                item.GardeVoCompanyId,
                item.OrganisationName,
                null,
                item.IsConnected,
                item.BaseCurrency,
                item.CountryCode,
                SourceDialect,
                item.SourceOrganisationRef,
                item.IsConnected);
        }).ToArray();
    }

    /// <summary>
    /// Passes an empty token, which makes CreateRequest leave the Authorization header off this
    /// request.
    /// </summary>
    public Task<GardeVoBridgeAttachmentResponse> CreateOrGetAttachmentAsync(
        GardeVoBridgeAttachmentRequest request,
        CancellationToken cancellationToken)
        => CreateOrGetAttachmentAsync(request, string.Empty, cancellationToken);

    public async Task<GardeVoBridgeAttachmentResponse> CreateOrGetAttachmentAsync(
        GardeVoBridgeAttachmentRequest request,
        string accessToken,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The `is not > 0` pattern fails for zero, negatives and, if the property is nullable,
        // null. Any of these is rejected before any network call.
        if (request.GardeVoOrganisationId is not > 0 || string.IsNullOrWhiteSpace(request.SourceOrganisationRef))
        {
            throw new ArgumentException("A QBO company and source organisation reference are required.", nameof(request));
        }
        // The anonymous object's member names become the JSON property names, written in camel
        // case by JsonContent's default web options.
        using var message = CreateJsonRequest(
            HttpMethod.Post,
            "api/v1/jalsavo/attachments",
            new
            {
                request.GardeVoOrganisationId,
                request.SourceOrganisationRef,
                request.JalsavoClientInstanceId,
                request.LocalDatabaseFingerprint
            },
            accessToken);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        response.EnsureSuccessStatusCode();
        return MapAttachment(await response.Content.ReadFromJsonAsync<QboAttachmentResponse>(cancellationToken)
            ?? throw new InvalidOperationException("GardeVo returned an empty QBO attachment response."));
    }

    /// <summary>
    /// Sends a body-less POST to the attachment's disconnect path. The reply is mapped and
    /// version-checked exactly like a create.
    /// </summary>
    public async Task<GardeVoBridgeAttachmentResponse> DisconnectAttachmentAsync(
        Guid attachmentId,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // An empty GUID would still form a valid URL, so it is refused locally.
        if (attachmentId == Guid.Empty) throw new ArgumentException("A GardeVo attachment ID is required.", nameof(attachmentId));
        using var request = CreateRequest(
            HttpMethod.Post,
            $"api/v1/jalsavo/attachments/{attachmentId:D}/disconnect",
            accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return MapAttachment(await response.Content.ReadFromJsonAsync<QboAttachmentResponse>(cancellationToken)
            ?? throw new InvalidOperationException("GardeVo returned an empty disconnected QBO attachment response."));
    }

    /// <summary>
    /// A blank idempotency key is rejected before the request is built. The export mode is sent as
    /// its enum member name, not its number.
    /// </summary>
    public async Task<GardeVoBridgeEvidenceExportJobResponse> CreateEvidenceExportAsync(
        GardeVoBridgeEvidenceExportRequest request,
        string idempotencyKey,
        string accessToken,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);
        // FullAsAt is refused because ParseMode only accepts FullCurrent and DeltaSince when
        // reading replies back.
        if (request.Mode == GardeVoBridgeEvidenceExportMode.FullAsAt) throw new ArgumentException("QBO evidence export does not support FullAsAt.", nameof(request));
        using var message = CreateJsonRequest(
            HttpMethod.Post,
            "api/v1/jalsavo/operations/evidence-export",
            new
            {
                request.AttachmentId,
                Mode = request.Mode.ToString(),
                request.Cursor,
                request.IncludeAttachments,
                request.IncludeSupplementalHistory,
                request.CorrelationId
            },
            accessToken);
        // TryAddWithoutValidation adds the key verbatim, without the typed header parser
        // reformatting or rejecting it.
        message.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        response.EnsureSuccessStatusCode();
        return MapJob(await response.Content.ReadFromJsonAsync<QboExportJobResponse>(cancellationToken)
            ?? throw new InvalidOperationException("GardeVo returned an empty QBO export response."));
    }

    /// <summary>
    /// The reported SelectionBasis string is never read; the mapped basis is always
    /// AcceptedQboRunFrontier. Only RunReference and CompletedAtUtc of each included run are passed
    /// on.
    /// </summary>
    public async Task<GardeVoBridgeEvidenceExportStatusResponse> GetEvidenceExportAsync(
        Guid jobId,
        string accessToken,
        CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Get, $"api/v1/jalsavo/operations/{jobId:D}", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var item = await response.Content.ReadFromJsonAsync<QboExportStatusResponse>(cancellationToken)
            ?? throw new InvalidOperationException("GardeVo returned an empty QBO export status response.");
        ValidateContract(item.ContractVersion, item.SourceDialect);
        return new GardeVoBridgeEvidenceExportStatusResponse(
            item.JobId,
            item.AttachmentId,
            null,
            ParseStatus(item.Status),
            ParseMode(item.Mode),
            item.CorrelationId,
            item.WindowStartCursor,
            item.WindowEndCursor,
            GardeVoBridgeEvidenceSelectionBasis.AcceptedQboRunFrontier,
            item.ArtifactHash,
            item.FileName,
            item.DownloadUrl,
            item.IncludedRuns.Select(run => new GardeVoBridgeEvidenceExportLibraryResponse(
                run.RunReference,
                run.CompletedAtUtc)).ToArray(),
            item.Warnings,
            SourceDialect);
    }

    /// <summary>
    /// Creates the destination's parent directory first and reads only the headers before streaming
    /// the body. This way a large artifact is never buffered in memory.
    /// </summary>
    public async Task DownloadEvidenceExportAsync(
        Guid jobId,
        string destinationPath,
        string accessToken,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        // GetDirectoryName returns null for a root path and empty for a bare file name. The
        // fallback covers both cases, because an empty string makes CreateDirectory throw.
        var directoryName = Path.GetDirectoryName(destinationPath);
        // A null or empty directory name falls back to the current directory. For example,
        // "export.zip" gives an empty name and uses ".".
        Directory.CreateDirectory(string.IsNullOrEmpty(directoryName) ? "." : directoryName);
        using var request = CreateRequest(HttpMethod.Get, $"api/v1/jalsavo/operations/{jobId:D}/download", accessToken);
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length is null and passes this check. The byte count in the loop still
        // enforces the limit in that case.
        if (response.Content.Headers.ContentLength is > MaximumArtifactBytes)
            throw new InvalidDataException("The GardeVo QBO artifact exceeds the Jalsavo download size limit.");
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // CreateNew throws if the file already exists. Opening it before the try keeps that
        // failure out of the catch, which would otherwise delete the existing file.
        var destination = new FileStream(destinationPath,
            FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, useAsync: true);
        try
        {
            // The using sits inside the try, so the stream is closed before the catch runs
            // File.Delete on the partial file.
            await using (destination)
            {
                // Same size as the FileStream's own buffer.
                var buffer = new byte[81_920];
                long total = 0;
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken);
                    if (read == 0) break;
                    total += read;
                    // The limit is tested before writing, so the oversized chunk is never written.
                    // With 10 bytes of headroom left, a read of 81,920 bytes throws here, and the
                    // catch removes the partial file.
                    if (total > MaximumArtifactBytes) throw new InvalidDataException("The GardeVo QBO artifact exceeds the Jalsavo download size limit.");
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
            }
        }
        catch { File.Delete(destinationPath); throw; }
    }

    /// <summary>
    /// Parsing PayloadJson embeds it as a JSON value rather than an escaped string; invalid JSON
    /// throws JsonException before anything is sent. The document stays undisposed until the method
    /// ends, because JsonContent serializes RootElement only while SendAsync writes the body.
    /// </summary>
    public async Task<GardeVoPublishingOperationResponse> CreatePublishingOperationAsync(
        GardeVoPublishingOperationRequest request,
        string accessToken,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var payload = JsonDocument.Parse(request.PayloadJson);
        using var message = CreateJsonRequest(
            HttpMethod.Post,
            "api/v1/jalsavo/publishing-operations",
            new
            {
                request.OperationId,
                request.AttachmentId,
                request.SourceOrganisationRef,
                request.OperationKind,
                request.IdempotencyKey,
                request.PayloadHash,
                Payload = payload.RootElement,
                request.CorrelationId
            },
            accessToken);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        response.EnsureSuccessStatusCode();
        return MapPublishingOperation(await response.Content.ReadFromJsonAsync<QboPublishingOperationResponse>(cancellationToken)
            ?? throw new InvalidOperationException("GardeVo returned an empty QBO publishing operation response."));
    }

    /// <summary>
    /// The operation is fetched by ID after rejecting an empty GUID. There is no contract check
    /// because the publishing reply carries no version fields.
    /// </summary>
    public async Task<GardeVoPublishingOperationResponse> GetPublishingOperationAsync(
        Guid operationId,
        string accessToken,
        CancellationToken cancellationToken)
    {
        if (operationId == Guid.Empty) throw new ArgumentException("A publishing operation ID is required.", nameof(operationId));
        using var message = CreateRequest(HttpMethod.Get, $"api/v1/jalsavo/publishing-operations/{operationId:D}", accessToken);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        response.EnsureSuccessStatusCode();
        return MapPublishingOperation(await response.Content.ReadFromJsonAsync<QboPublishingOperationResponse>(cancellationToken)
            ?? throw new InvalidOperationException("GardeVo returned an empty QBO publishing operation response."));
    }

    /// <summary>
    /// Validates the contract, then maps the attachment. The company ID fills two arguments and
    /// Guid.Empty fills a third. An unknown or None status throws through ParseAttachmentStatus.
    /// </summary>
    private static GardeVoBridgeAttachmentResponse MapAttachment(QboAttachmentResponse item)
    {
        ValidateContract(item.ContractVersion, item.SourceDialect);
        return new GardeVoBridgeAttachmentResponse(
            item.AttachmentId,
            item.GardeVoCompanyId,
            item.GardeVoCompanyId,
            Guid.Empty,
            item.OrganisationName,
            item.JalsavoClientInstanceId,
            item.LocalDatabaseFingerprintHash,
            ParseAttachmentStatus(item.Status),
            item.InitialExportJobId,
            item.CreatedUtc,
            item.UpdatedUtc,
            item.LastSeenUtc,
            item.RevokedUtc,
            SourceDialect,
            item.SourceOrganisationRef);
    }

    /// <summary>
    /// Same mapping as the status poll but without included runs. The selection basis is fixed to
    /// AcceptedQboRunFrontier here too.
    /// </summary>
    private static GardeVoBridgeEvidenceExportJobResponse MapJob(QboExportJobResponse item)
    {
        ValidateContract(item.ContractVersion, item.SourceDialect);
        return new GardeVoBridgeEvidenceExportJobResponse(item.JobId, item.AttachmentId, null,
            ParseStatus(item.Status), ParseMode(item.Mode), item.CorrelationId, item.WindowStartCursor,
            item.WindowEndCursor, GardeVoBridgeEvidenceSelectionBasis.AcceptedQboRunFrontier,
            item.ArtifactHash, item.FileName, item.DownloadUrl, item.Warnings, SourceDialect);
    }

    /// <summary>
    /// OperationKind and Status are turned into text by ReadText without enum parsing, so any value
    /// the service sends passes through.
    /// </summary>
    private static GardeVoPublishingOperationResponse MapPublishingOperation(QboPublishingOperationResponse item) =>
        new(item.OperationId, item.AttachmentId, item.SourceOrganisationRef,
            ReadText(item.OperationKind), ReadText(item.Status), item.RemoteEntityId, item.RemoteRevision,
            item.ProviderRequestId, item.ErrorCode, item.ErrorMessage, item.UpdatedAtUtc);

    /// <summary>
    /// A JSON string yields its unquoted value, while other kinds yield raw JSON. For example,
    /// "Queued" gives Queued, 3 gives "3" and null gives "null". A property missing from the reply
    /// leaves a default element, and GetRawText on it throws InvalidOperationException.
    /// </summary>
    private static string ReadText(JsonElement value) => value.ValueKind == JsonValueKind.String
        ? value.GetString() ?? string.Empty
        : value.GetRawText();

    /// <summary>
    /// Both comparisons are exact and ordinal, so "1.1", "1.0 " or "QBO" are all rejected with
    /// InvalidDataException.
    /// </summary>
    private static void ValidateContract(string contractVersion, string sourceDialect)
    {
        if (contractVersion != "1.0" || !string.Equals(sourceDialect, SourceDialect, StringComparison.Ordinal))
            throw new InvalidDataException($"Unsupported GardeVo QBO bridge contract '{contractVersion}/{sourceDialect}'.");
    }

    private static GardeVoBridgeAttachmentStatus ParseAttachmentStatus(JsonElement value) =>
        ParseEnum(value, GardeVoBridgeAttachmentStatus.None, "attachment status");

    private static GardeVoBridgeJobStatus ParseStatus(JsonElement value) =>
        ParseEnum(value, GardeVoBridgeJobStatus.None, "export status");

    /// <summary>
    /// After the strict enum parse, only FullCurrent and DeltaSince are accepted. Any other defined
    /// mode throws.
    /// </summary>
    private static GardeVoBridgeEvidenceExportMode ParseMode(JsonElement value)
    {
        var mode = ParseEnum(value, GardeVoBridgeEvidenceExportMode.None, "export mode");
        if (mode is not (GardeVoBridgeEvidenceExportMode.FullCurrent or GardeVoBridgeEvidenceExportMode.DeltaSince))
            throw new InvalidDataException($"Unsupported QBO export mode '{value}'.");
        return mode;
    }

    /// <summary>
    /// JSON strings are parsed case-insensitively by member name. JSON numbers must fit in Int32
    /// and be defined members, then are converted via their invariant text. Nulls, booleans,
    /// objects and arrays fail. A result equal to the none member is treated as invalid, so "None"
    /// is rejected even though it parses.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(JsonElement value, TEnum none, string label)
        where TEnum : struct, Enum
    {
        // Seeded with none so the Number arm has a value when its short-circuit skips TryParse.
        var parsed = none;
        var valid = value.ValueKind switch
        {
            JsonValueKind.String => Enum.TryParse(value.GetString(), true, out parsed),
            JsonValueKind.Number => value.TryGetInt32(out var number) &&
                Enum.IsDefined(typeof(TEnum), number) &&
                Enum.TryParse(number.ToString(System.Globalization.CultureInfo.InvariantCulture), out parsed),
            _ => false
        };
        if (valid && !EqualityComparer<TEnum>.Default.Equals(parsed, none)) return parsed;
        throw new InvalidDataException($"Unsupported QBO {label} '{value}'.");
    }

    /// <summary>
    /// The caller owns the returned message; disposing it also disposes the JSON content.
    /// </summary>
    private static HttpRequestMessage CreateJsonRequest<T>(HttpMethod method, string uri, T body, string token)
    {
        var request = CreateRequest(method, uri, token);
        request.Content = JsonContent.Create(body);
        return request;
    }

    /// <summary>
    /// A null or blank token sends no Authorization header. Any other token is sent as a Bearer
    /// credential.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, string uri, string token)
    {
        var request = new HttpRequestMessage(method, uri);
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new("Bearer", token);
        }
        return request;
    }

    /// <summary>
    /// The reply shapes are bound through their constructors by ReadFromJsonAsync's web defaults,
    /// which match camel-case names case-insensitively. Absent properties receive default values.
    /// </summary>
    private sealed record QboOrganisationResponse(
        string ContractVersion,
        string SourceDialect,
        int GardeVoCompanyId,
        string SourceOrganisationRef,
        string OrganisationName,
        bool IsConnected,
        string BaseCurrency,
        string CountryCode);

    /// <summary>
    /// Status stays a JsonElement so ParseEnum can accept either a member name or a number.
    /// </summary>
    private sealed record QboAttachmentResponse(
        string ContractVersion,
        string SourceDialect,
        Guid AttachmentId,
        int GardeVoCompanyId,
        string SourceOrganisationRef,
        string OrganisationName,
        Guid JalsavoClientInstanceId,
        string LocalDatabaseFingerprintHash,
        JsonElement Status,
        Guid? InitialExportJobId,
        DateTimeOffset CreatedUtc,
        DateTimeOffset UpdatedUtc,
        DateTimeOffset? LastSeenUtc,
        DateTimeOffset? RevokedUtc);

    /// <summary>
    /// Left unsealed because QboExportStatusResponse derives from it. Status and Mode stay raw for
    /// ParseStatus and ParseMode.
    /// </summary>
    private record QboExportJobResponse(
        string ContractVersion,
        string SourceDialect,
        Guid JobId,
        Guid AttachmentId,
        JsonElement Status,
        JsonElement Mode,
        string CorrelationId,
        string WindowStartCursor,
        string WindowEndCursor,
        string SelectionBasis,
        string ArtifactHash,
        string FileName,
        string DownloadUrl,
        IReadOnlyList<string> Warnings);

    /// <summary>
    /// Adds IncludedRuns and forwards every shared field to the base record. This lets the job
    /// fields be read the same way as in QboExportJobResponse.
    /// </summary>
    private sealed record QboExportStatusResponse(
        string ContractVersion,
        string SourceDialect,
        Guid JobId,
        Guid AttachmentId,
        JsonElement Status,
        JsonElement Mode,
        string CorrelationId,
        string WindowStartCursor,
        string WindowEndCursor,
        string SelectionBasis,
        string ArtifactHash,
        string FileName,
        string DownloadUrl,
        IReadOnlyList<QboIncludedRunResponse> IncludedRuns,
        IReadOnlyList<string> Warnings)
        : QboExportJobResponse(ContractVersion, SourceDialect, JobId, AttachmentId, Status, Mode, CorrelationId,
            WindowStartCursor, WindowEndCursor, SelectionBasis, ArtifactHash, FileName, DownloadUrl, Warnings);

    /// <summary>
    /// CaptureProfile and ManifestHash are deserialized but not carried into the mapped run.
    /// </summary>
    private sealed record QboIncludedRunResponse(
        string RunReference,
        DateTimeOffset CompletedAtUtc,
        string? CaptureProfile,
        string? ManifestHash);

    /// <summary>
    /// OperationKind and Status are kept as raw elements and turned into text by ReadText.
    /// </summary>
    private sealed record QboPublishingOperationResponse(
        Guid OperationId,
        Guid AttachmentId,
        string SourceOrganisationRef,
        JsonElement OperationKind,
        JsonElement Status,
        string? RemoteEntityId,
        string? RemoteRevision,
        string? ProviderRequestId,
        string? ErrorCode,
        string? ErrorMessage,
        DateTime UpdatedAtUtc);
}
