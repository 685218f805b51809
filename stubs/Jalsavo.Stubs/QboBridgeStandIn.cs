// Stand-in for the GardeVo QBO (QuickBooks Online) bridge API under api/v1/jalsavo/, as
// QboGardeVoBridgeClient calls it: organisations, attachments and disconnect, evidence-export
// operations (each a zip of a QBO evidence window cut at request time from the window folder it
// was given: its accepted runs after the cursor, with a new manifest and manifest.sha256), their
// status and download, and publishing-operations (recorded and answered from what was sent).
// Contract "1.0", dialect "qbo", enums as strings.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalsavo.Stubs;

public sealed class QboBridgeStandIn(
    string windowFolder,
    string? organisationName,
    string baseCurrency,
    string countryCode,
    SignInStandIn signIn,
    TimeSpan exportDelay) : BridgeStandIn(signIn, exportDelay)
{
    private const string ContractVersion = "1.0";
    private const string Dialect = "qbo";

    private readonly ConcurrentDictionary<Guid, object> _publishingOperations = new();

    private sealed record AttachmentRequest(int? GardeVoOrganisationId, string? SourceOrganisationRef, Guid JalsavoClientInstanceId, string? LocalDatabaseFingerprint);

    private sealed record ExportRequest(Guid AttachmentId, string? Mode, string? Cursor, bool IncludeAttachments, bool IncludeSupplementalHistory, string? CorrelationId);

    private sealed record Company(int CompanyId, string RealmId, string Name);

    public void Map(RouteGroupBuilder group)
    {
        var api = MapApi(group, "/operations");
        api.MapGet("/organisations", () =>
        {
            var company = ReadCompany();
            return Results.Json(new[]
            {
                new
                {
                    contractVersion = ContractVersion, sourceDialect = Dialect, gardeVoCompanyId = company.CompanyId,
                    sourceOrganisationRef = company.RealmId, organisationName = company.Name, isConnected = true, baseCurrency, countryCode
                }
            });
        });
        api.MapPost("/attachments", (AttachmentRequest request) =>
        {
            var company = ReadCompany();
            return request.GardeVoOrganisationId == company.CompanyId && request.SourceOrganisationRef == company.RealmId
                ? Attach(company.CompanyId, null, company.RealmId, company.Name, request.JalsavoClientInstanceId, request.LocalDatabaseFingerprint)
                : Results.NotFound($"QBO company {request.GardeVoOrganisationId} / realm {request.SourceOrganisationRef} is not in the stand-in's window.");
        });
        api.MapPost("/operations/evidence-export", (HttpContext context, ExportRequest request) => CreateExportAsync(context, request.AttachmentId,
            request.Mode is "FullCurrent" or "DeltaSince" ? null : $"QBO export mode '{request.Mode}' is not supported.",
            (attachment, jobId, ready) => BuildExportAsync(attachment, jobId, ready, request)));

        api.MapPost("/publishing-operations", async (HttpContext context) =>
        {
            using var document = await JsonDocument.ParseAsync(context.Request.Body);
            var body = document.RootElement;
            var operationId = body.GetProperty("operationId").GetGuid();
            if (_publishingOperations.TryGetValue(operationId, out var recorded))
                return Results.Json(recorded);
            if (FindLiveAttachment(body, out var attachment) is { } refusal)
                return refusal;

            var response = Execute(body, attachment);
            _publishingOperations[operationId] = response;
            return Results.Json(response);
        });
        api.MapGet("/publishing-operations/{operationId:guid}", (Guid operationId) => _publishingOperations.TryGetValue(operationId, out var response)
            ? Results.Json(response)
            : Results.NotFound());
    }

    /// <summary>
    /// Answers one publishing operation from its payload: a contact needs a display name, an
    /// invoice a customer, a number and lines. The QBO id is a number derived from the idempotency
    /// key, so a replay gets the same id; the revision is the first SyncToken, "0".
    /// </summary>
    private static object Execute(JsonElement body, Attachment attachment)
    {
        var kind = body.GetProperty("operationKind").GetString() ?? string.Empty;
        var payload = body.GetProperty("payload");
        var problem = kind switch
        {
            "CreateContact" when Text(payload, "displayName") is null => "A contact needs a display name.",
            "CreateContact" => null,
            "CreateSalesInvoice" when Text(payload, "customerRemoteId") is null => "An invoice needs a customer.",
            "CreateSalesInvoice" when Text(payload, "documentNumber") is null => "An invoice needs a number.",
            "CreateSalesInvoice" when !payload.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array || lines.GetArrayLength() == 0 => "An invoice needs lines.",
            "CreateSalesInvoice" => null,
            _ => $"Operation kind '{kind}' is not supported."
        };
        var key = body.TryGetProperty("idempotencyKey", out var keyElement) ? keyElement.GetString() ?? string.Empty : string.Empty;
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes($"qbo:{kind}:{key}"));
        // This stub derives the id from a hash of the kind and idempotency key, so it always falls
        // in 100000–999999 and repeats for the same key, whereas QuickBooks Online assigns an
        // entity's Id itself when the entity is created.
        var remoteId = problem is null ? (BitConverter.ToUInt32(hash, 0) % 900_000 + 100_000).ToString(CultureInfo.InvariantCulture) : null;
        if (problem is null)
            Console.WriteLine($"qbo publishing-operation: {kind} '{Text(payload, "displayName") ?? Text(payload, "documentNumber")}' remote id {remoteId}");
        return new
        {
            operationId = body.GetProperty("operationId").GetGuid(),
            attachmentId = attachment.Id,
            sourceOrganisationRef = attachment.SourceOrganisationRef,
            operationKind = kind,
            status = problem is null ? "Succeeded" : "Rejected",
            remoteEntityId = remoteId,
            remoteRevision = problem is null ? "0" : null,
            providerRequestId = Convert.ToHexString(hash, 16, 8).ToLowerInvariant(),
            errorCode = problem is null ? null : "qbo_validation_failed",
            errorMessage = problem,
            updatedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Cuts a window from the folder's runs, read now: FullCurrent takes the latest accepted run
    /// (export mode FullLatest); DeltaSince every run completed after the cursor (IncrementalSince).
    /// The cursor is a run's completion time. The run packages are copied as they are.
    /// </summary>
    private async Task<ExportJob> BuildExportAsync(Attachment attachment, Guid jobId, DateTimeOffset ready, ExportRequest request)
    {
        var isFull = request.Mode == "FullCurrent";
        var startCursor = isFull ? null : request.Cursor;
        try
        {
            if (!isFull && string.IsNullOrWhiteSpace(request.Cursor))
                throw new InvalidOperationException("An incremental export needs a cursor.");
            var manifest = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(windowFolder, "manifest.json")))!.AsObject();
            var since = isFull ? DateTimeOffset.MinValue : DateTimeOffset.Parse(request.Cursor!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            var runs = manifest["runs"]!.AsArray()
                .Select(run => run!.DeepClone().AsObject())
                .OrderBy(run => run["completedAtUtc"]!.GetValue<DateTimeOffset>())
                .Where(run => run["completedAtUtc"]!.GetValue<DateTimeOffset>() > since)
                .ToList();
            if (isFull)
                runs = runs.Count == 0 ? throw new InvalidOperationException("The QBO window holds no accepted run.") : [runs[^1]];
            var endCursor = runs.Count == 0 ? request.Cursor! : runs[^1]["completedAtUtc"]!.GetValue<DateTimeOffset>().UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

            var profile = manifest["exportProfile"]!.AsObject();
            var blobsIncluded = profile["attachmentBlobsIncluded"]!.GetValue<bool>();
            profile["attachmentsRequested"] = request.IncludeAttachments || blobsIncluded;
            profile["supplementalHistoryRequested"] = request.IncludeSupplementalHistory;
            manifest["attachmentId"] = attachment.Id.ToString("D");
            manifest["exportMode"] = isFull ? "FullLatest" : "IncrementalSince";
            manifest["windowStartCursor"] = startCursor;
            manifest["windowEndCursor"] = endCursor;
            manifest["selectionBasis"] = "AcceptedQboRunFrontier";
            manifest["runs"] = new JsonArray([.. runs]);
            var manifestBytes = new UTF8Encoding(false).GetBytes(manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

            var entries = new List<KeyValuePair<string, byte[]>>
            {
                new("manifest.json", manifestBytes),
                new("manifest.sha256", Encoding.UTF8.GetBytes($"{StandInServer.Sha256Hex(manifestBytes)}  manifest.json\n"))
            };
            foreach (var run in runs)
            {
                var packagePath = run["packagePath"]!.GetValue<string>();
                var fullPath = Path.GetFullPath(Path.Combine(windowFolder, packagePath));
                if (!fullPath.StartsWith(Path.GetFullPath(windowFolder) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    throw new InvalidOperationException($"The run package path {packagePath} leaves the window folder.");
                entries.Add(new(packagePath.Replace('\\', '/'), await File.ReadAllBytesAsync(fullPath)));
            }

            var included = runs.Select(run => (object)new
            {
                runReference = run["runReference"]!.GetValue<string>(),
                completedAtUtc = run["completedAtUtc"]!.GetValue<DateTimeOffset>(),
                captureProfile = run["captureProfile"]?.GetValue<string>(),
                manifestHash = run["manifestSha256"]?.GetValue<string>()
            }).ToArray();
            return new ExportJob(jobId, attachment, request.Mode!, request.CorrelationId, startCursor, endCursor, Zip(entries), included, [], ready);
        }
        catch (Exception exception) when (IsDataFault(exception))
        {
            return FailedExport(jobId, attachment, request.Mode!, request.CorrelationId, startCursor, ready, exception);
        }
    }

    protected override string FileName(ExportJob job) => $"jalsavo-qbo-window-{job.Attachment.OrganisationId}-{job.Id:N}.zip";

    protected override object ToJobResponse(ExportJob job, JobState state)
    {
        var completed = state == JobState.Completed;
        var response = new Dictionary<string, object?>
        {
            ["contractVersion"] = ContractVersion,
            ["sourceDialect"] = Dialect,
            ["jobId"] = job.Id,
            ["attachmentId"] = job.Attachment.Id,
            ["status"] = state.ToString(),
            ["mode"] = job.Mode,
            ["correlationId"] = job.CorrelationId,
            ["windowStartCursor"] = job.WindowStartCursor,
            ["windowEndCursor"] = completed ? job.WindowEndCursor : null,
            ["selectionBasis"] = "AcceptedQboRunFrontier",
            ["artifactHash"] = ArtifactHash(job, state),
            ["fileName"] = completed ? FileName(job) : null,
            ["downloadUrl"] = completed ? $"api/v1/jalsavo/operations/{job.Id:D}/download" : null,
            ["warnings"] = job.Warnings
        };
        if (state != JobState.Pending)
            response["includedRuns"] = completed ? job.Included : Array.Empty<object>();
        return response;
    }

    protected override object ToAttachmentResponse(Attachment attachment) => new
    {
        contractVersion = ContractVersion,
        sourceDialect = Dialect,
        attachmentId = attachment.Id,
        gardeVoCompanyId = attachment.OrganisationId,
        sourceOrganisationRef = attachment.SourceOrganisationRef,
        organisationName = attachment.OrganisationName,
        jalsavoClientInstanceId = attachment.ClientInstanceId,
        localDatabaseFingerprintHash = attachment.FingerprintHash,
        status = attachment.RevokedUtc is null ? "Active" : "Revoked",
        initialExportJobId = attachment.InitialExportJobId,
        createdUtc = attachment.CreatedUtc,
        updatedUtc = attachment.UpdatedUtc,
        lastSeenUtc = DateTimeOffset.UtcNow,
        revokedUtc = attachment.RevokedUtc
    };

    /// <summary>
    /// The company and realm the window folder's manifest names, read now.
    /// </summary>
    private Company ReadCompany()
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(windowFolder, "manifest.json")));
        var root = document.RootElement;
        var realmId = root.GetProperty("sourceOrganisationRef").GetString()!;
        return new Company(root.GetProperty("gardeVoCompanyId").GetInt32(), realmId, organisationName ?? $"QuickBooks company {realmId}");
    }
}
