/*
 * Serves the bridge client interface from memory with no network calls. Each call first takes a
 * response from its own preset queue if one is waiting, and otherwise builds a default answer.
 * Attachment calls record their requests and keep the latest response, which disconnect, export
 * status and datapack generation then read. Export creation, status and download share one
 * artifact byte array, so the hash reported by status matches the downloaded bytes. That array is
 * either set through SetArtifactBytes or built once as a zip datapack on first need. Counters and
 * lists record calls for inspection.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Jalsavo.Integration.GardeVo;

/// <summary>
/// Deterministic offline client for development, automated tests, and smoke runs that do not require GardeVo.
/// </summary>
public sealed class FakeGardeVoBridgeClient : IGardeVoBridgeClient
{
    /// <summary>
    /// Null until SetArtifactBytes or the first export, status or download call fills it, and then
    /// reused. A datapack built before any attachment therefore keeps org 12 even after a later
    /// attachment is created.
    /// </summary>
    private byte[]? _artifactBytes;

    /// <summary>
    /// Replaces the fake artifact served by the deterministic completed-export stage.
    /// </summary>
    public void SetArtifactBytes(byte[] artifactBytes)
    {
        ArgumentNullException.ThrowIfNull(artifactBytes);
        // Copies the caller's array, so later changes to that array don't alter the served
        // artifact.
        _artifactBytes = artifactBytes.ToArray();
    }

    /// <summary>
    /// Counts only attachment calls that pass the organisation ID check, including those answered
    /// from the queue.
    /// </summary>
    public int Calls { get; private set; }

    /// <summary>
    /// Incremented even when a queued status response is returned.
    /// </summary>
    public int EvidenceExportStatusCalls { get; private set; }

    /// <summary>
    /// Preset responses are taken one per call in first-in, first-out order; once a queue is empty,
    /// the generated defaults are used.
    /// </summary>
    public Queue<GardeVoBridgeAttachmentResponse> Responses { get; } = new();

    public Queue<GardeVoBridgeEvidenceExportJobResponse> EvidenceExportResponses { get; } = new();

    public Queue<GardeVoBridgeEvidenceExportStatusResponse> EvidenceExportStatusResponses { get; } = new();

    public List<GardeVoBridgeAttachmentRequest> Requests { get; } = new();

    public List<GardeVoBridgeEvidenceExportRequest> EvidenceExportRequests { get; } = new();

    public Queue<IReadOnlyList<GardeVoBridgeOrganisationSummary>> OrganisationResponses { get; } = new();

    /// <summary>
    /// Holds the most recent attachment response, queued or generated. Disconnect requires its ID,
    /// and status and datapack generation read its IDs.
    /// </summary>
    public GardeVoBridgeAttachmentResponse? LastAttachmentResponse { get; private set; }

    public List<string> DownloadedPaths { get; } = [];

    public List<Guid> DisconnectedAttachmentIds { get; } = [];

    public Task<IReadOnlyList<GardeVoBridgeOrganisationSummary>> ListOrganisationsAsync(
        string accessToken,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A queued list is used once and removed; with nothing queued, the same single default
        // organisation is returned on every call.
        if (OrganisationResponses.Count > 0)
        {
            return Task.FromResult(OrganisationResponses.Dequeue());
        }

        return Task.FromResult<IReadOnlyList<GardeVoBridgeOrganisationSummary>>(
        [
            new GardeVoBridgeOrganisationSummary(
                12,
                12,
                "GardeVo Organisation 12",
                Guid.Parse("4f2c2c02-b34f-45e8-9d63-76e7de66f101"),
                true,
                "AUD",
                "AU",
                "xero-blue",
                null,
                null)
        ]);
    }

    public Task<GardeVoBridgeAttachmentResponse> CreateOrGetAttachmentAsync(
        GardeVoBridgeAttachmentRequest request,
        CancellationToken cancellationToken)
    {
        // Forwards an empty token; the overload never reads the token.
        return CreateOrGetAttachmentAsync(request, accessToken: string.Empty, cancellationToken);
    }

    public Task<GardeVoBridgeAttachmentResponse> CreateOrGetAttachmentAsync(
        GardeVoBridgeAttachmentRequest request,
        string accessToken,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // `is not > 0` rejects null as well as zero and negatives, so null, 0 and -3 all throw;
        // the `!.Value` reads below rely on this.
        if (request.GardeVoOrganisationId is not > 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                "A positive GardeVo organisation ID is required.");
        }

        // The call is counted and recorded before the queue check, so queued answers still appear
        // in Calls and Requests.
        Calls++;
        Requests.Add(request);
        if (Responses.Count > 0)
        {
            // Saved as the last response so a later disconnect can find its attachment ID.
            LastAttachmentResponse = Responses.Dequeue();
            return Task.FromResult(LastAttachmentResponse);
        }

        var now = DateTimeOffset.UtcNow;
        // Both organisation ID arguments and the display name come from the request ID, so an ID
        // of 7 gives 7, 7 and a name ending in 7. The fingerprint field is a fixed label only when
        // the request supplies a non-blank fingerprint. The three timestamps share one `now`.
        LastAttachmentResponse = new GardeVoBridgeAttachmentResponse(
            Guid.NewGuid(),
            request.GardeVoOrganisationId!.Value,
            request.GardeVoOrganisationId!.Value,
            Guid.NewGuid(),
            $"GardeVo Organisation {request.GardeVoOrganisationId}",
            request.JalsavoClientInstanceId,
            string.IsNullOrWhiteSpace(request.LocalDatabaseFingerprint)
                ? null
                : "sha256:fake",
            GardeVoBridgeAttachmentStatus.Active,
            null,
            now,
            now,
            now,
            null,
            "xero-blue",
            null);

        return Task.FromResult(LastAttachmentResponse);
    }

    public Task<GardeVoBridgeAttachmentResponse> DisconnectAttachmentAsync(
        Guid attachmentId,
        string accessToken,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only the most recent attachment can be disconnected; an ID from an earlier create call,
        // or any disconnect before the first create, throws.
        if (LastAttachmentResponse is null || LastAttachmentResponse.AttachmentId != attachmentId)
        {
            throw new InvalidOperationException("The fake GardeVo attachment is unavailable.");
        }

        DisconnectedAttachmentIds.Add(attachmentId);
        // `with` makes a new record, so callers holding the earlier response still see Active. The
        // two timestamps read the clock separately and may differ slightly.
        LastAttachmentResponse = LastAttachmentResponse with
        {
            Status = GardeVoBridgeAttachmentStatus.Revoked,
            UpdatedUtc = DateTimeOffset.UtcNow,
            RevokedUtc = DateTimeOffset.UtcNow
        };
        return Task.FromResult(LastAttachmentResponse);
    }

    public async Task<GardeVoBridgeEvidenceExportJobResponse> CreateEvidenceExportAsync(
        GardeVoBridgeEvidenceExportRequest request,
        string idempotencyKey,
        string accessToken,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The key must be non-blank but is otherwise ignored; repeating a key still yields a new
        // job ID.
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);
        cancellationToken.ThrowIfCancellationRequested();

        // Recorded before the queue check; the last entry's cursor becomes WindowStartCursor in
        // generated status responses.
        EvidenceExportRequests.Add(request);
        if (EvidenceExportResponses.Count > 0)
        {
            return EvidenceExportResponses.Dequeue();
        }

        // Builds the artifact here so a later status hash and download use the same bytes.
        await EnsureArtifactBytesAsync(cancellationToken);
        return new GardeVoBridgeEvidenceExportJobResponse(
            JobId: Guid.NewGuid(),
            AttachmentId: request.AttachmentId,
            XeroOrganisationId: 12,
            Status: GardeVoBridgeJobStatus.Pending,
            Mode: request.Mode,
            CorrelationId: request.CorrelationId,
            WindowStartCursor: request.Cursor,
            WindowEndCursor: null,
            SelectionBasis: GardeVoBridgeEvidenceSelectionBasis.BackupLibraryCompletionTime,
            ArtifactHash: null,
            FileName: null,
            DownloadUrl: null,
            Warnings: [],
            SourceDialect: "xero-blue");
    }

    public async Task<GardeVoBridgeEvidenceExportStatusResponse> GetEvidenceExportAsync(
        Guid jobId,
        string accessToken,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Counted before the queue check, so queued answers are included.
        EvidenceExportStatusCalls++;
        if (EvidenceExportStatusResponses.Count > 0)
        {
            return EvidenceExportStatusResponses.Dequeue();
        }

        // Ensures `_artifactBytes` is set before the hash below dereferences it.
        await EnsureArtifactBytesAsync(cancellationToken);
        // The window starts at the cursor of the latest export request and ends at the fake
        // datapack's backup completion time.
        return new GardeVoBridgeEvidenceExportStatusResponse(
            JobId: jobId,
            AttachmentId: LastAttachmentResponse?.AttachmentId,
            XeroOrganisationId: 12,
            Status: GardeVoBridgeJobStatus.Completed,
            Mode: GardeVoBridgeEvidenceExportMode.FullLatest,
            CorrelationId: null,
            WindowStartCursor: EvidenceExportRequests.LastOrDefault()?.Cursor,
            WindowEndCursor: "2026-07-09T10:00:00Z",
            SelectionBasis: GardeVoBridgeEvidenceSelectionBasis.BackupLibraryCompletionTime,
            ArtifactHash: $"sha256:{Convert.ToHexString(SHA256.HashData(_artifactBytes!))}",
            FileName: "jalsavo-datapack.zip",
            DownloadUrl: "api/v1/jalsavo/evidence-exports/fake/download",
            IncludedLibraries: [],
            Warnings: [],
            SourceDialect: "xero-blue");
    }

    public async Task DownloadEvidenceExportAsync(
        Guid jobId,
        string destinationPath,
        string accessToken,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var directory = Path.GetDirectoryName(destinationPath);
        // Creates any missing parent folders of the destination before writing.
        Directory.CreateDirectory(directory ?? ".");
        await EnsureArtifactBytesAsync(cancellationToken);
        // Writes the same cached bytes whose uppercase hash the status response reports.
        await File.WriteAllBytesAsync(destinationPath, _artifactBytes!, cancellationToken);
        // Recorded only after the write completes.
        DownloadedPaths.Add(destinationPath);
    }

    private async Task EnsureArtifactBytesAsync(CancellationToken cancellationToken)
    {
        if (_artifactBytes is not null)
        {
            return;
        }

        // A GUID in the name keeps concurrent builds from sharing a temporary file.
        var temporaryPath = Path.Combine(
            Path.GetTempPath(),
            $"jalsavo-fake-gardevo-{Guid.NewGuid():N}.zip");
        try
        {
            await WriteFakeDatapackZipAsync(temporaryPath, cancellationToken);
            _artifactBytes = await File.ReadAllBytesAsync(temporaryPath, cancellationToken);
        }
        finally
        {
            // Runs whether writing or reading succeeded or threw; the datapack is kept only in
            // memory afterwards.
            File.Delete(temporaryPath);
        }
    }

    private async Task WriteFakeDatapackZipAsync(string destinationPath, CancellationToken cancellationToken)
    {
        // Uses the last attachment's organisation and tenant when one exists, otherwise 12 and the
        // tenant GUID that ListOrganisationsAsync returns by default.
        var organisationId = LastAttachmentResponse?.GardeVoOrganisationId ?? 12;
        var tenantId = LastAttachmentResponse?.XeroTenantId ??
                       Guid.Parse("4f2c2c02-b34f-45e8-9d63-76e7de66f101");
        const string Metadata = """
        {
          "backupLibraryId": 1,
          "backupCompletedUtc": "2026-07-09T10:00:00Z",
          "backupType": "FullLatest",
          "xmlContentHash": "fake-content",
          "xmlPackageHash": "fake-package"
        }
        """;
        const string Outcomes = "[]";
        const string Coverage = "[]";
        const string History = "[]";
        const string Attachments = "[]";
        var xml = $"""
        <?xml version="1.0" encoding="utf-8"?>
        <BackupSet>
          <GardeVoMetadata>
            <CompanyID>1</CompanyID>
            <CompanyName>Fake GardeVo Company</CompanyName>
            <OrgID>{organisationId}</OrgID>
            <OrgName>Fake GardeVo Company</OrgName>
            <BackupLibraryId>1</BackupLibraryId>
            <BackupCompletedUtc>2026-07-09T10:00:00Z</BackupCompletedUtc>
            <BackupType>FullLatest</BackupType>
          </GardeVoMetadata>
          <Accounts>
            <Account>
              <Id>1</Id>
              <XeroId>13918178-849a-4823-9a31-57b7eac713d7</XeroId>
              <Code>090</Code>
              <Name>Business Bank Account</Name>
              <Status>ACTIVE</Status>
              <Type>BANK</Type>
            </Account>
          </Accounts>
        </BackupSet>
        """;
        // The ordinal comparer keeps entry paths case-sensitive and culture-independent.
        var entries = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["snapshots/1/metadata.json"] = Metadata,
            ["snapshots/1/stream-outcomes.json"] = Outcomes,
            ["snapshots/1/field-coverage.json"] = Coverage,
            ["snapshots/1/supplemental-history.json"] = History,
            ["snapshots/1/supplemental-attachments.json"] = Attachments,
            ["snapshots/1/backupset.xml"] = xml
        };
        // Each file record holds the entry's UTF-8 byte count and lowercase SHA-256, with records
        // sorted ordinally by path; for example, "[]" gives sizeBytes 2. The records are built
        // before the two manifest entries are added, so those entries don't list themselves.
        var files = entries.OrderBy(item => item.Key, StringComparer.Ordinal)
            .Select(item => $$"""
            {
              "path": "{{item.Key}}",
              "sizeBytes": {{Encoding.UTF8.GetByteCount(item.Value)}},
              "sha256": "{{ComputeSha256(item.Value)}}"
            }
            """)
            .ToArray();
        // The organisation ID is formatted with the invariant culture and the tenant uses the
        // hyphenated "D" GUID form. File records are joined with a comma and newline into a JSON
        // array.
        var manifest = $$"""
        {
          "datapackFormatVersion": "1.0",
          "generatedTimestamp": "2026-07-09T10:00:00Z",
          "organisation": {
            "companyId": "1",
            "orgId": "{{organisationId.ToString(System.Globalization.CultureInfo.InvariantCulture)}}",
            "orgName": "Fake GardeVo Company",
            "xeroTenantId": "{{tenantId:D}}"
          },
          "backupLibraryIds": [1],
          "exportMode": "FullLatest",
          "files": [
            {{string.Join(",\n", files)}}
          ]
        }
        """;
        entries["manifest.json"] = manifest;
        // The line is the manifest's hash, two spaces, then the file name, the layout read by
        // sha256sum-style checkers.
        entries["manifest.sha256"] = $"{ComputeSha256(manifest)}  manifest.json";

        // The archive is declared last, so it is disposed first and finishes the zip before the
        // file stream closes.
        await using var output = File.Create(destinationPath);
        using var archive = new ZipArchive(output, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            var archiveEntry = archive.CreateEntry(entry.Key);
            await using var entryStream = archiveEntry.Open();
            // These are the same UTF-8 bytes that the manifest's size and hash were computed from,
            // so the manifest matches the content.
            var bytes = Encoding.UTF8.GetBytes(entry.Value);
            await entryStream.WriteAsync(bytes, cancellationToken);
        }
    }

    private static string ComputeSha256(string value)
    {
        // Lowercase hex, unlike the uppercase hex used for ArtifactHash in the status response.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }
}
