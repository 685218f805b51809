// Stand-in for the GardeVo XB (Xero "xero-blue") bridge API under api/v1/jalsavo/, as
// HttpGardeVoBridgeClient calls it: organisations, attachments and disconnect, evidence exports
// (each a Jalsavo datapack built at request time from the GardeVo backup XML it was given, with the
// records it accepted since), their status and download, and sync-operations (recorded and
// answered from what was sent). JSON is camelCase with enums as numbers.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Jalsavo.Import.GardeVo;

namespace Jalsavo.Stubs;

public sealed class XbBridgeStandIn(string backupSource, SignInStandIn signIn, TimeSpan exportDelay) : BridgeStandIn(signIn, exportDelay)
{
    // GardeVoBridgeAttachmentStatus, GardeVoBridgeJobStatus and GardeVoBridgeEvidenceExportMode numbers.
    private const int AttachmentActive = 8, AttachmentRevoked = 5;
    private const int ModeFullSnapshot = 0, ModeDeltaSince = 2, ModeFullLatest = 5, ModeFullCurrent = 6;
    // XB operation item statuses.
    private const int OperationSucceeded = 3, OperationFailed = 4, OperationRejected = 5;

    private readonly ConcurrentDictionary<Guid, object> _syncJobs = new();
    private readonly ConcurrentDictionary<string, object> _syncKeys = new();
    // The records sync-operations created, by remote id, in the backup XML's shape.
    private readonly ConcurrentDictionary<string, (int OrganisationId, DateTimeOffset AcceptedUtc, XElement Record)> _accepted = new();

    private sealed record Backup(string Path, GardeVoImportResult Result, int OrganisationId);

    private sealed record AttachmentRequest(int? GardeVoOrganisationId, Guid JalsavoClientInstanceId, string? LocalDatabaseFingerprint);

    private sealed record ExportRequest(Guid AttachmentId, int Mode, string? Cursor, bool IncludeAttachments, bool IncludeSupplementalHistory, string? CorrelationId);

    public void Map(RouteGroupBuilder group)
    {
        var api = MapApi(group, "/evidence-exports");
        api.MapGet("/organisations", async () => (await ReadBackupsAsync()).Select(backup => new
        {
            gardeVoOrganisationId = backup.OrganisationId,
            xeroOrganisationId = backup.OrganisationId,
            organisationName = OrganisationName(backup),
            xeroTenantId = TenantId(backup),
            isConnected = true,
            baseCurrency = backup.Result.Organisation?.BaseCurrency ?? string.Empty,
            countryCode = backup.Result.Organisation?.CountryCode ?? string.Empty,
            sourceDialect = "xero-blue"
        }));
        api.MapPost("/attachments", async (AttachmentRequest request) =>
            (await ReadBackupsAsync()).FirstOrDefault(item => item.OrganisationId == request.GardeVoOrganisationId) is { } backup
                ? Attach(backup.OrganisationId, TenantId(backup), null, OrganisationName(backup), request.JalsavoClientInstanceId, request.LocalDatabaseFingerprint)
                : Results.NotFound($"GardeVo organisation {request.GardeVoOrganisationId} is not in the stand-in's backup data."));
        api.MapPost("/evidence-exports", (HttpContext context, ExportRequest request) => CreateExportAsync(context, request.AttachmentId,
            request.Mode is ModeFullSnapshot or ModeDeltaSince or ModeFullLatest or ModeFullCurrent ? null : $"Export mode {request.Mode} is not supported.",
            (attachment, jobId, ready) => BuildExportAsync(attachment, jobId, ready, request)));

        api.MapPost("/sync-operations", async (HttpContext context) =>
        {
            using var document = await JsonDocument.ParseAsync(context.Request.Body);
            var key = context.Request.Headers["Idempotency-Key"].ToString();
            if (_syncKeys.TryGetValue(key, out var recorded))
                return Results.Json(recorded);
            var body = document.RootElement;
            if (FindLiveAttachment(body, out var attachment) is { } refusal)
                return refusal;

            var items = body.GetProperty("operations").EnumerateArray().Select(operation => Execute(operation, attachment)).ToArray();
            var jobId = Guid.NewGuid();
            var response = new
            {
                jobId,
                status = items.All(item => item.status == OperationSucceeded) ? OperationSucceeded : OperationFailed,
                operations = items
            };
            _syncJobs[jobId] = response;
            if (body.TryGetProperty("operationId", out var operationId) && operationId.TryGetGuid(out var operationGuid))
                _syncJobs[operationGuid] = response;
            if (!string.IsNullOrWhiteSpace(key))
                _syncKeys[key] = response;
            return Results.Json(response);
        });
        api.MapGet("/sync-operations/{id:guid}", (Guid id) => _syncJobs.TryGetValue(id, out var response)
            ? Results.Json(response)
            : Results.NotFound());
    }

    /// <summary>
    /// Answers one operation from its payload: a contact needs a name, an invoice a contact, a
    /// number and lines. The remote id is derived from the operation's idempotency key, so a
    /// replay gets the same id. What it creates shows in the organisation's later exports.
    /// </summary>
    private XbOperationResult Execute(JsonElement operation, Attachment attachment)
    {
        var payload = operation.GetProperty("payload");
        var idempotencyKey = operation.TryGetProperty("idempotencyKey", out var keyElement) ? keyElement.GetString() ?? string.Empty : string.Empty;
        var kind = operation.GetProperty("operationKind").GetInt32();
        var problem = kind switch
        {
            1 when Text(payload, "name") is null => "A contact needs a name.",
            1 => null,
            2 when !payload.TryGetProperty("contact", out var contact) || Text(contact, "contactID") is null => "An invoice needs a contact.",
            2 when Text(payload, "invoiceNumber") is null => "An invoice needs a number.",
            2 when !payload.TryGetProperty("lineItems", out var lines) || lines.GetArrayLength() == 0 => "An invoice needs line items.",
            2 => null,
            _ => $"Operation kind {kind} is not supported."
        };
        var now = DateTimeOffset.UtcNow;
        if (problem is not null)
            return new XbOperationResult(OperationRejected, null, null, problem);
        var remoteId = new Guid(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes($"xb:{kind}:{idempotencyKey}"))[..16]).ToString("D");
        var message = kind == 1 ? $"Contact '{Text(payload, "name")}' created." : $"Invoice {Text(payload, "invoiceNumber")} created.";
        Console.WriteLine($"xb sync-operation: {message} remote id {remoteId}");
        _accepted.TryAdd(remoteId, (attachment.OrganisationId, now, kind == 1
            ? new XElement("Contact", new XElement("XeroId", remoteId), new XElement("Name", Text(payload, "name")),
                Text(payload, "emailAddress") is { } email ? new XElement("EmailAddress", email) : null, new XElement("ContactsStatus", "ACTIVE"))
            : new XElement("Invoice", new XElement("XeroId", remoteId), new XElement("ContactId", Text(payload.GetProperty("contact"), "contactID")),
                new XElement("InvoiceNumber", Text(payload, "invoiceNumber")), new XElement("Type", "ACCREC"), new XElement("Status", "AUTHORISED"),
                new XElement("CurrencyCode", Text(payload, "currencyCode")), new XElement("Date", Text(payload, "date")),
                new XElement("DueDate", Text(payload, "dueDate")), new XElement("Total", payload.GetProperty("total").GetRawText()))));
        // The client reads the message as the error message, so a success carries none.
        return new XbOperationResult(OperationSucceeded, remoteId, now, null);
    }

    private sealed record XbOperationResult(int status, string? remoteEntityId, DateTimeOffset? remoteUpdatedUtc, string? message);

    /// <summary>
    /// Reads the attachment's backup XML now and packs it as a datapack: FullLatest for a full
    /// export, IncrementalSince when the backup completed after the cursor, else
    /// IncrementalNoChanges with no snapshot. The records accepted for the organisation join the
    /// backup; the cursor is the backup's completion time or, when later, the latest acceptance.
    /// </summary>
    private async Task<ExportJob> BuildExportAsync(Attachment attachment, Guid jobId, DateTimeOffset ready, ExportRequest request)
    {
        var isFull = request.Mode != ModeDeltaSince || request.Cursor is null;
        var startCursor = isFull ? null : request.Cursor;
        try
        {
            var backup = (await ReadBackupsAsync(throwOnError: true)).FirstOrDefault(item => item.OrganisationId == attachment.OrganisationId)
                ?? throw new InvalidOperationException($"No GardeVo backup is available for organisation {attachment.OrganisationId}.");
            var xmlBytes = await File.ReadAllBytesAsync(backup.Path);
            var metadata = backup.Result.Metadata;
            var completed = new DateTimeOffset(DateTime.SpecifyKind(metadata.BackupCompletedUtc ?? File.GetLastWriteTimeUtc(backup.Path), DateTimeKind.Utc));
            var accepted = _accepted.Values.Where(item => item.OrganisationId == attachment.OrganisationId).OrderBy(item => item.AcceptedUtc).ToArray();
            if (accepted.Length > 0)
            {
                var root = XDocument.Load(new MemoryStream(xmlBytes)).Root!;
                foreach (var item in accepted)
                {
                    var section = $"{item.Record.Name}s";
                    if (root.Element(section) is null)
                        root.Add(new XElement(section));
                    root.Element(section)!.Add(item.Record);
                }
                xmlBytes = Encoding.UTF8.GetBytes(root.ToString(SaveOptions.DisableFormatting));
                completed = accepted[^1].AcceptedUtc > completed ? accepted[^1].AcceptedUtc : completed;
            }
            var changed = isFull
                || !DateTimeOffset.TryParse(request.Cursor, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var since)
                || completed > since;
            var exportMode = isFull ? "FullLatest" : changed ? "IncrementalSince" : "IncrementalNoChanges";
            var libraryId = metadata.BackupLibraryId ?? 1;
            var completedText = completed.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
            var entries = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            if (changed)
            {
                var folder = $"snapshots/{libraryId}";
                var xmlHash = StandInServer.Sha256Hex(xmlBytes);
                entries[$"{folder}/backupset.xml"] = xmlBytes;
                entries[$"{folder}/metadata.json"] = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    backupLibraryId = libraryId,
                    backupStartedUtc = metadata.BackupStartedUtc?.ToString("O", CultureInfo.InvariantCulture),
                    backupCompletedUtc = completedText,
                    backupType = metadata.BackupType ?? exportMode,
                    xmlContentHash = xmlHash,
                    xmlPackageHash = xmlHash
                });
                entries[$"{folder}/stream-outcomes.json"] = JsonSerializer.SerializeToUtf8Bytes(backup.Result.Sections.Values
                    .Where(section => section.WasPresent)
                    .Select((section, index) => new
                    {
                        id = index + 1,
                        xeroOrganisationId = attachment.OrganisationId,
                        backupLibraryId = libraryId,
                        streamKey = section.Name,
                        entityType = section.ExpectedRecordElementName ?? section.Name,
                        sourceObjectId = (string?)null,
                        status = section.RecordCount == 0 ? "Empty" : "Captured",
                        reasonCode = (string?)null,
                        reason = (string?)null,
                        recordCount = section.RecordCount,
                        sourceUpdatedDateUtc = completedText,
                        capturedDateUtc = completedText
                    }));
                // The backup XML carries no field coverage, record history or attachment blobs.
                foreach (var name in new[] { "field-coverage.json", "supplemental-history.json", "supplemental-attachments.json" })
                    entries[$"{folder}/{name}"] = "[]"u8.ToArray();
            }

            var manifest = JsonSerializer.SerializeToUtf8Bytes(new
            {
                datapackFormatVersion = "1.0",
                generatedTimestamp = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                organisation = new
                {
                    companyId = metadata.CompanyId?.ToString(CultureInfo.InvariantCulture),
                    orgId = attachment.OrganisationId.ToString(CultureInfo.InvariantCulture),
                    orgName = attachment.OrganisationName,
                    xeroTenantId = attachment.TenantId?.ToString("D")
                },
                backupLibraryIds = changed ? new[] { libraryId } : [],
                exportMode,
                files = entries.Select(entry => new { path = entry.Key, sizeBytes = entry.Value.LongLength, sha256 = StandInServer.Sha256Hex(entry.Value) })
            }, new JsonSerializerOptions { WriteIndented = true });
            entries["manifest.json"] = manifest;
            entries["manifest.sha256"] = Encoding.UTF8.GetBytes($"{StandInServer.Sha256Hex(manifest)}  manifest.json\n");

            object[] libraries = changed ? [new { libraryReference = libraryId.ToString(CultureInfo.InvariantCulture), completedAtUtc = completed }] : [];
            return new ExportJob(jobId, attachment, request.Mode, request.CorrelationId, startCursor, changed ? completedText : request.Cursor,
                Zip(entries), libraries, [], ready);
        }
        catch (Exception exception) when (IsDataFault(exception))
        {
            return FailedExport(jobId, attachment, request.Mode, request.CorrelationId, startCursor, ready, exception);
        }
    }

    protected override string FileName(ExportJob job) => $"jalsavo-datapack-{job.Attachment.OrganisationId}-{job.Id:N}.zip";

    /// <summary>
    /// GardeVoBridgeJobStatus numbers: Pending 1, Running 2, Completed 3, Failed 4.
    /// </summary>
    protected override object ToJobResponse(ExportJob job, JobState state)
    {
        var completed = state == JobState.Completed;
        var response = new Dictionary<string, object?>
        {
            ["jobId"] = job.Id,
            ["attachmentId"] = job.Attachment.Id,
            ["xeroOrganisationId"] = job.Attachment.OrganisationId,
            ["status"] = (int)state + 1,
            ["mode"] = job.Mode,
            ["correlationId"] = job.CorrelationId,
            ["windowStartCursor"] = job.WindowStartCursor,
            ["windowEndCursor"] = completed ? job.WindowEndCursor : null,
            ["selectionBasis"] = 0,
            ["artifactHash"] = ArtifactHash(job, state),
            ["fileName"] = completed ? FileName(job) : null,
            ["downloadUrl"] = completed ? $"api/v1/jalsavo/evidence-exports/{job.Id:D}/download" : null,
            ["warnings"] = job.Warnings,
            ["sourceDialect"] = "xero-blue"
        };
        if (state != JobState.Pending)
            response["includedLibraries"] = completed ? job.Included : Array.Empty<object>();
        return response;
    }

    protected override object ToAttachmentResponse(Attachment attachment) => new
    {
        attachmentId = attachment.Id,
        gardeVoOrganisationId = attachment.OrganisationId,
        xeroOrganisationId = attachment.OrganisationId,
        xeroTenantId = attachment.TenantId ?? Guid.Empty,
        organisationName = attachment.OrganisationName,
        jalsavoClientInstanceId = attachment.ClientInstanceId,
        localDatabaseFingerprintHash = attachment.FingerprintHash,
        status = attachment.RevokedUtc is null ? AttachmentActive : AttachmentRevoked,
        initialExportJobId = attachment.InitialExportJobId,
        createdUtc = attachment.CreatedUtc,
        updatedUtc = attachment.UpdatedUtc,
        lastSeenUtc = DateTimeOffset.UtcNow,
        revokedUtc = attachment.RevokedUtc,
        sourceDialect = "xero-blue"
    };

    /// <summary>
    /// The backup XML file, or every *.xml in the folder, read now; one organisation each (OrgID).
    /// Listing skips files that don't read; an export reports them.
    /// </summary>
    private async Task<IReadOnlyList<Backup>> ReadBackupsAsync(bool throwOnError = false)
    {
        var files = File.Exists(backupSource) ? [backupSource]
            : Directory.Exists(backupSource) ? Directory.GetFiles(backupSource, "*.xml").Order(StringComparer.Ordinal).ToArray()
            : throw new FileNotFoundException($"The GardeVo backup XML was not found: {backupSource}");
        var backups = new List<Backup>();
        foreach (var file in files)
        {
            try
            {
                var result = await new GardeVoBackupImporter().ImportAsync(file);
                if (result.Metadata?.OrganisationId is { } organisationId)
                    backups.Add(new Backup(file, result, organisationId));
            }
            catch (Exception exception) when (!throwOnError && exception is IOException or System.Xml.XmlException or InvalidOperationException)
            {
                Console.WriteLine($"xb: skipped {file}: {exception.Message}");
            }
        }

        return backups;
    }

    private static string OrganisationName(Backup backup)
        => backup.Result.Organisation?.Name ?? backup.Result.Metadata.OrganisationName ?? backup.Result.Metadata.CompanyName ?? Path.GetFileNameWithoutExtension(backup.Path);

    private static Guid? TenantId(Backup backup) => backup.Result.Organisation?.TenantId ?? backup.Result.Metadata.XeroTenantId;
}
