/*
 * Tests the GardeVo bridge HTTP client and the connection flow service built on it. The first test
 * drives HttpGardeVoBridgeClient against StubHandler, which answers by request path and records
 * each request's method, path, authorization header and Idempotency-Key. The other tests run
 * GardeVoBridgeConnectionFlowService over FakeGardeVoBridgeClient and an in-memory attachment
 * store. ConnectAsync lists organisations and then connects with the listed id, and later tests
 * pull or disconnect from that result. Queues on the fake let a test set attachment or
 * export-status responses before the flow runs.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using Jalsavo.Application.Sync;
using Jalsavo.Integration.GardeVo;

namespace Jalsavo.Tests.Integration;

public sealed class GardeVoBridgeTests : IDisposable
{
    /// <summary>
    /// Every test instance gets its own temp folder, organisation id, fake client and store, so no
    /// state carries over between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("jalsavo-gardevo-").FullName;
    private readonly Guid _org = Guid.NewGuid();
    private readonly FakeGardeVoBridgeClient _fake = new();
    private readonly InMemoryGardeVoBridgeAttachmentStore _store = new();

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task HttpClientListsOrganisationsCreatesAndDownloadsAnExport()
    {
        var jobId = Guid.NewGuid();
        // Routes by path alone. The download route embeds this test's jobId, and any other path
        // gets 404, so an unexpected call fails instead of succeeding by accident.
        var handler = new StubHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/v1/jalsavo/organisations" => StubHandler.Json("""[{"gardeVoOrganisationId":12,"xeroOrganisationId":12,"organisationName":"Org","xeroTenantId":"4f2c2c02-b34f-45e8-9d63-76e7de66f101","isConnected":true,"baseCurrency":"AUD","countryCode":"AU"}]"""),
            "/api/v1/jalsavo/evidence-exports" => StubHandler.Json($$"""{"jobId":"{{jobId}}","status":1,"mode":5,"correlationId":"c","selectionBasis":0,"warnings":[]}"""),
            var path when path == $"/api/v1/jalsavo/evidence-exports/{jobId}/download" => new HttpResponseMessage { Content = new ByteArrayContent([1, 2, 3]) },
            _ => new HttpResponseMessage(HttpStatusCode.NotFound)
        });
        // The base address ends in a slash, so the client's relative request paths resolve beneath
        // it.
        var client = new HttpGardeVoBridgeClient(new HttpClient(handler) { BaseAddress = new Uri("https://bridge.test/") });

        var organisation = (await client.ListOrganisationsAsync("token", default)).Single();
        var job = await client.CreateEvidenceExportAsync(
            new(Guid.NewGuid(), GardeVoBridgeEvidenceExportMode.FullLatest, null, null, true, true, "c"), "key-1", "token", default);
        var path = Path.Combine(_dir, "export.zip");
        await client.DownloadEvidenceExportAsync(jobId, path, "token", default);
        var plainName = $"export-{jobId:N}.zip";
        // A bare file name resolves against the current working directory, not the temp folder, so
        // this file is deleted at the end of the test.
        await client.DownloadEvidenceExportAsync(jobId, plainName, "token", default);

        Assert.Equal("4f2c2c02-b34f-45e8-9d63-76e7de66f101", organisation.EffectiveSourceOrganisationRef);
        Assert.Equal((jobId, GardeVoBridgeJobStatus.Pending, GardeVoBridgeEvidenceExportMode.FullLatest), (job.JobId, job.Status, job.Mode));
        // The recorded line shows that the create call sent the bearer token and the idempotency
        // key key-1.
        Assert.Contains("POST /api/v1/jalsavo/evidence-exports Bearer token key-1", handler.Seen);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(path));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(plainName));
        File.Delete(plainName);
    }

    [Fact]
    public async Task FlowConnectsAndDownloadsTheInitialExport()
    {
        var result = await ConnectAsync();

        using var datapack = ZipFile.OpenRead(result.DownloadedFilePath);
        Assert.NotNull(datapack.GetEntry("manifest.json"));
        Assert.Equal(result.Attachment, await _store.GetAttachmentAsync(_org, default));
        // Connecting must have made exactly one export request, and it must be a FullLatest one.
        Assert.Equal(GardeVoBridgeEvidenceExportMode.FullLatest, _fake.EvidenceExportRequests.Single().Mode);
        Assert.Equal("2026-07-09T10:00:00Z", result.ExportJob.WindowEndCursor);
    }

    [Fact]
    public async Task FlowPullsIncrementallyFromTheAcceptedCursor()
    {
        var result = await ConnectAsync();

        var pull = await Flow().PullAsync(
            new(_org, result.Attachment.AttachmentId, "IncrementalSince", "cursor-1", "token", _dir, "run-1"), default);

        // Index 1 because the FullLatest request made during ConnectAsync is at index 0.
        var request = _fake.EvidenceExportRequests[1];
        // An IncrementalSince pull must be sent to the bridge as DeltaSince, starting at the given
        // cursor.
        Assert.Equal((GardeVoBridgeEvidenceExportMode.DeltaSince, "cursor-1"), (request.Mode, request.Cursor));
        Assert.Equal(("cursor-1", "2026-07-09T10:00:00Z"), (pull.WindowStartCursor, pull.WindowEndCursor));
        Assert.True(File.Exists(pull.DownloadedFilePath));
        // A pull for an attachment id that was never stored must throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Flow().PullAsync(
            new(_org, Guid.NewGuid(), "FullLatest", null!, "token", _dir, "run-2"), default));
    }

    [Fact]
    public async Task FlowDisconnectsTheAttachment()
    {
        var result = await ConnectAsync();

        var response = await Flow().DisconnectAttachmentAsync(result.Attachment.AttachmentId, "token", default);

        Assert.Equal(GardeVoBridgeAttachmentStatus.Revoked, response.Status);
        // The fake must have received exactly one disconnect, for the stored attachment.
        Assert.Equal([result.Attachment.AttachmentId], _fake.DisconnectedAttachmentIds);
    }

    [Theory]
    [InlineData(GardeVoBridgeJobStatus.Failed)]
    [InlineData(GardeVoBridgeJobStatus.Running)]
    public async Task AnExportThatFailsOrTimesOutIsNotDownloaded(GardeVoBridgeJobStatus status)
    {
        // Every one of the ten queued status responses is Failed or Running. With polling options
        // of 5 ms and 30 ms, neither kind ends in a download, so the flow must throw and download
        // nothing.
        for (var i = 0; i < 10; i++)
            _fake.EvidenceExportStatusResponses.Enqueue(new(Guid.NewGuid(), null, 12, status, GardeVoBridgeEvidenceExportMode.FullLatest,
                "c", null, null, GardeVoBridgeEvidenceSelectionBasis.BackupLibraryCompletionTime, null, null, null, [], []));
        var flow = Flow(new GardeVoBridgeExportPollingOptions(TimeSpan.FromMilliseconds(5), TimeSpan.FromMilliseconds(30)));

        await Assert.ThrowsAsync<InvalidOperationException>(() => flow.ConnectAndDownloadInitialExportAsync(Request(), default));
        Assert.Empty(_fake.DownloadedPaths);
    }

    [Fact]
    public async Task AnOrganisationAttachedToAnotherInstallationIsRefused()
    {
        var now = DateTimeOffset.UtcNow;
        // Queues an attachment response with random ids and a different installation hash. The
        // flow must reject it before storing anything or requesting an export.
        _fake.Responses.Enqueue(new(Guid.NewGuid(), 12, 12, Guid.NewGuid(), "Org", Guid.NewGuid(), "sha256:other",
            GardeVoBridgeAttachmentStatus.Active, null, now, now, now, null));

        await Assert.ThrowsAsync<InvalidOperationException>(() => Flow().ConnectAndDownloadInitialExportAsync(Request(), default));
        Assert.Null(await _store.GetAttachmentAsync(_org, default));
        Assert.Empty(_fake.EvidenceExportRequests);
    }

    /// <summary>
    /// Organisation id 12 matches the fake's listing. The download directory is this test's temp
    /// folder.
    /// </summary>
    private GardeVoBridgeAuthenticatedInitialExportRequest Request() =>
        new(new Uri("https://bridge.test/"), "token", _org, 12, "company.jalsavo", _dir);

    /// <summary>
    /// polling is passed through as given, including null when a test supplies no options.
    /// </summary>
    private GardeVoBridgeConnectionFlowService Flow(GardeVoBridgeExportPollingOptions? polling = null) => new(_fake, _store, polling);

    private async Task<GardeVoBridgeInitialExportResult> ConnectAsync()
    {
        var organisation = (await Flow().ListOrganisationsAsync("token", default)).Single();
        return await Flow().ConnectAndDownloadInitialExportAsync(Request() with { GardeVoOrganisationId = organisation.GardeVoOrganisationId }, default);
    }
}

/// <summary>
/// Test double that records a one-line summary of each request before handing it to the supplied
/// responder.
/// </summary>
internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<string> Seen { get; } = [];

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Single throws if the header carries more than one value. A missing key becomes an empty
        // string, and TrimEnd then drops the trailing space from the summary.
        var key = request.Headers.TryGetValues("Idempotency-Key", out var values) ? values.Single() : "";
        Seen.Add($"{request.Method} {request.RequestUri!.AbsolutePath} {request.Headers.Authorization} {key}".TrimEnd());
        return Task.FromResult(respond(request));
    }
}
