// Shared part of the GardeVo bridge stand-ins (XbBridgeStandIn, QboBridgeStandIn): Bearer checks
// against the sign-in stand-in, attachments and disconnect, and evidence export jobs (idempotent on
// the Idempotency-Key header, Running for export-seconds, then Completed, or Failed when the data
// could not be packed) with their status and download. All state lives in memory.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Jalsavo.Stubs;

public abstract class BridgeStandIn(SignInStandIn signIn, TimeSpan exportDelay)
{
    private readonly ConcurrentDictionary<Guid, Attachment> _attachments = new();
    private readonly ConcurrentDictionary<Guid, ExportJob> _jobs = new();
    private readonly ConcurrentDictionary<string, Guid> _exportKeys = new();
    private readonly object _gate = new();

    protected enum JobState { Pending, Running, Completed, Failed }

    protected sealed class Attachment
    {
        public required Guid Id;
        public required int OrganisationId;
        public Guid? TenantId;
        public string? SourceOrganisationRef;
        public required string OrganisationName;
        public required Guid ClientInstanceId;
        public required string FingerprintHash;
        public required DateTimeOffset CreatedUtc;
        public DateTimeOffset UpdatedUtc;
        public DateTimeOffset? RevokedUtc;
        public Guid? InitialExportJobId;
    }

    /// <summary>
    /// Artifact is null for a failed export; Included lists the libraries or runs packed.
    /// </summary>
    protected sealed record ExportJob(
        Guid Id, Attachment Attachment, object Mode, string? CorrelationId, string? WindowStartCursor, string? WindowEndCursor,
        byte[]? Artifact, IReadOnlyList<object> Included, IReadOnlyList<string> Warnings, DateTimeOffset ReadyUtc);

    protected abstract object ToAttachmentResponse(Attachment attachment);

    protected abstract object ToJobResponse(ExportJob job, JobState state);

    protected abstract string FileName(ExportJob job);

    /// <summary>
    /// The api/v1/jalsavo group with the Bearer check, the attachment disconnect and the export
    /// status and download under exportPath.
    /// </summary>
    protected RouteGroupBuilder MapApi(RouteGroupBuilder group, string exportPath)
    {
        var api = group.MapGroup("/api/v1/jalsavo").AddEndpointFilter(async (context, next) =>
            signIn.IsAccessTokenValid(context.HttpContext) ? await next(context) : Results.Unauthorized());
        api.MapPost("/attachments/{attachmentId:guid}/disconnect", (Guid attachmentId) =>
        {
            if (!_attachments.TryGetValue(attachmentId, out var attachment))
                return Results.NotFound();
            lock (_gate)
            {
                attachment.UpdatedUtc = DateTimeOffset.UtcNow;
                attachment.RevokedUtc ??= attachment.UpdatedUtc;
                return Results.Json(ToAttachmentResponse(attachment));
            }
        });
        api.MapGet($"{exportPath}/{{jobId:guid}}", (Guid jobId) => _jobs.TryGetValue(jobId, out var job)
            ? Results.Json(ToJobResponse(job, StateOf(job)))
            : Results.NotFound());
        api.MapGet($"{exportPath}/{{jobId:guid}}/download", (Guid jobId) =>
        {
            if (!_jobs.TryGetValue(jobId, out var job))
                return Results.NotFound();
            return StateOf(job) == JobState.Completed
                ? Results.File(job.Artifact!, "application/zip", FileName(job))
                : Results.Conflict("The export has not completed.");
        });
        return api;
    }

    /// <summary>
    /// One live attachment per organisation: a repeat from the same installation gets it back, and
    /// another installation gets it too (with the other client instance id, which the client refuses).
    /// </summary>
    protected IResult Attach(int organisationId, Guid? tenantId, string? sourceOrganisationRef, string organisationName, Guid clientInstanceId, string? fingerprint)
    {
        lock (_gate)
        {
            var attachment = _attachments.Values.FirstOrDefault(item => item.OrganisationId == organisationId && item.RevokedUtc is null);
            if (attachment is null)
            {
                var now = DateTimeOffset.UtcNow;
                attachment = new Attachment
                {
                    Id = Guid.NewGuid(), OrganisationId = organisationId, TenantId = tenantId, SourceOrganisationRef = sourceOrganisationRef,
                    OrganisationName = organisationName, ClientInstanceId = clientInstanceId, CreatedUtc = now, UpdatedUtc = now,
                    FingerprintHash = StandInServer.Sha256Hex(Encoding.UTF8.GetBytes(fingerprint ?? string.Empty))
                };
                _attachments[attachment.Id] = attachment;
            }

            return Results.Json(ToAttachmentResponse(attachment));
        }
    }

    /// <summary>
    /// The live attachment a request names, or the result refusing it.
    /// </summary>
    protected IResult? FindLiveAttachment(Guid attachmentId, out Attachment attachment)
    {
        if (!_attachments.TryGetValue(attachmentId, out attachment!))
            return Results.NotFound("The attachment is unknown.");
        return attachment.RevokedUtc is null ? null : Results.Conflict("The attachment is disconnected.");
    }

    protected IResult? FindLiveAttachment(JsonElement body, out Attachment attachment)
    {
        attachment = null!;
        return body.TryGetProperty("attachmentId", out var value) && value.TryGetGuid(out var attachmentId)
            ? FindLiveAttachment(attachmentId, out attachment)
            : Results.BadRequest("An attachmentId is required.");
    }

    /// <summary>
    /// Builds the export now (build gets the attachment, the new job id and when it is ready) and
    /// answers Pending; a repeated Idempotency-Key gets the job it started.
    /// </summary>
    protected async Task<IResult> CreateExportAsync(HttpContext context, Guid attachmentId, string? modeProblem, Func<Attachment, Guid, DateTimeOffset, Task<ExportJob>> build)
    {
        var key = context.Request.Headers["Idempotency-Key"].ToString();
        if (string.IsNullOrWhiteSpace(key))
            return Results.BadRequest("An Idempotency-Key header is required.");
        if (_exportKeys.TryGetValue(key, out var existingId))
            return Results.Json(ToJobResponse(_jobs[existingId], JobState.Pending));
        if (modeProblem is not null)
            return Results.BadRequest(modeProblem);
        if (FindLiveAttachment(attachmentId, out var attachment) is { } refusal)
            return refusal;

        var job = await build(attachment, Guid.NewGuid(), DateTimeOffset.UtcNow.Add(exportDelay));
        lock (_gate)
        {
            if (_exportKeys.TryGetValue(key, out existingId))
                return Results.Json(ToJobResponse(_jobs[existingId], JobState.Pending));
            _jobs[job.Id] = job;
            _exportKeys[key] = job.Id;
            attachment.InitialExportJobId ??= job.Id;
        }

        return Results.Json(ToJobResponse(job, JobState.Pending));
    }

    protected static ExportJob FailedExport(Guid jobId, Attachment attachment, object mode, string? correlationId, string? startCursor, DateTimeOffset ready, Exception exception)
    {
        Console.WriteLine($"evidence export {jobId:D} failed: {exception.Message}");
        return new ExportJob(jobId, attachment, mode, correlationId, startCursor, null, null, [], [$"The evidence export failed: {exception.Message}"], ready);
    }

    protected static bool IsDataFault(Exception exception)
        => exception is IOException or InvalidOperationException or JsonException or FormatException or UnauthorizedAccessException
            or System.Xml.XmlException or KeyNotFoundException or NullReferenceException;

    protected static string? ArtifactHash(ExportJob job, JobState state)
        => state == JobState.Completed ? $"sha256:{StandInServer.Sha256Hex(job.Artifact!)}" : null;

    protected static byte[] Zip(IEnumerable<KeyValuePair<string, byte[]>> entries)
    {
        using var output = new MemoryStream();
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var entry in entries)
            {
                using var stream = archive.CreateEntry(entry.Key).Open();
                stream.Write(entry.Value);
            }
        }

        return output.ToArray();
    }

    protected static string? Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
           && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString() : null;

    private static JobState StateOf(ExportJob job)
        => job.Artifact is null ? JobState.Failed : DateTimeOffset.UtcNow < job.ReadyUtc ? JobState.Running : JobState.Completed;
}
