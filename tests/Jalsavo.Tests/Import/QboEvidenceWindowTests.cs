/*
 * Builds a Qbo evidence window on disk, reads it with QboEvidenceWindowReader, checks it with
 * QboAccountingVerificationService and projects it through QboCanonicalEvidenceMapper. WriteWindow
 * is the shared fixture. It writes one run package zip with seven captured objects and that run's
 * manifest, then a window manifest.json whose run entry carries the zip's size and hashes, then
 * manifest.sha256 over that manifest text. Only the aged-receivables total varies between tests:
 * 100.00 agrees with the single open invoice balance of 100, and 90.00 does not. The incremental
 * test does not write a second package; it rewrites the read window in memory with record `with`
 * expressions.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Jalsavo.Application.SourceEvidence;
using Jalsavo.Import.Qbo;

namespace Jalsavo.Tests.Import;

public sealed class QboEvidenceWindowTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temp root.
    /// WriteWindow's GUID-named folders never collide, and Dispose removes them all with one
    /// recursive delete.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("jalsavo-qbo-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task ReadsVerifiesAndMapsAWindow()
    {
        var window = await new QboEvidenceWindowReader().ReadAsync(WriteWindow(_root, agedReceivablesTotal: "100.00"));

        var verification = new QboAccountingVerificationService().Verify(window);
        // FailureCode is passed as the assertion message, so a failed run names the check that
        // broke.
        Assert.True(verification.Passed, verification.FailureCode);

        // Turns every captured object from every run into an accounting-state object for the
        // mapper. SourceId is null-forgiven because every fixture object is written with an id;
        // the null and true arguments are passed as they stand.
        var state = window.Runs.SelectMany(run => run.Objects)
            .Select(item => new QboAccountingStateObject(item.EntityType, item.SourceId!, item.RawJson,
                item.CapturedAtUtc.UtcDateTime, null, item.ContentSha256, true))
            .ToArray();
        var projection = new QboCanonicalEvidenceMapper().Map(state);
        var invoice = projection.Documents.Single(document => document.Kind == CanonicalSourceDocumentKind.SalesInvoice);
        // Fixture invoice 1 has DocNumber 1001, CustomerRef 5 and Balance 100, so the mapped
        // document must carry those values and be reported as Open.
        Assert.Equal(("1001", "5", 100m, "Open"), (invoice.DocumentNumber, invoice.PartySourceId, invoice.OpenBalance, invoice.Status));
        // Source id 2 is the fixture's Bill, which must map as a purchase bill, not a sales
        // invoice.
        Assert.Equal(CanonicalSourceDocumentKind.PurchaseBill, projection.Documents.Single(document => document.Provenance.SourceId == "2").Kind);
        Assert.Equal(CanonicalSettlementKind.CustomerPayment, Assert.Single(projection.Settlements).Kind);
        // The four reports are trial balance, general ledger, aged receivables and aged payables.
        Assert.Equal(4, projection.Reports.Count);
        // None of the seven fixture objects may be left without a mapping.
        Assert.Empty(projection.UnmappedEvidence);
    }

    [Fact]
    public async Task AgedReceivablesThatDisagreeWithOpenInvoicesFail()
    {
        // An aged-receivables TOTAL of 90.00 against an open invoice balance of 100 is the
        // mismatch this test needs.
        var window = await new QboEvidenceWindowReader().ReadAsync(WriteWindow(_root, agedReceivablesTotal: "90.00"));

        var verification = new QboAccountingVerificationService().Verify(window);

        Assert.False(verification.Passed);
        // The failure must be reported under the accountsReceivable check, not under some other
        // check.
        Assert.Equal("accountsReceivable", verification.FailureCode);
    }

    [Fact]
    public async Task AWindowFolderNamedWithATrailingSeparatorIsRead()
    {
        // The appended separator makes the reader handle a folder path that ends in a slash and
        // still find the single run.
        var window = await new QboEvidenceWindowReader().ReadAsync(WriteWindow(_root, agedReceivablesTotal: "100.00") + Path.DirectorySeparatorChar);

        Assert.Single(window.Runs);
    }

    [Fact]
    public async Task AnIncrementalWindowWhoseInvoiceChangedBetweenRunsVerifies()
    {
        var window = await new QboEvidenceWindowReader().ReadAsync(WriteWindow(_root, agedReceivablesTotal: "100.00"));
        var run = window.Runs[0];
        var invoice = run.Objects.Single(item => item.EntityType == "Invoice");
        // Makes a copy of the fixture invoice as if captured at another moment. It gets a new
        // capture id and a capture time shifted by the given hours. TrimEnd strips the closing
        // brace so a MetaData object can be spliced in: `..."Balance":100}` becomes
        // `..."Balance":100,"MetaData":{"LastUpdatedTime":"<updated>"}}`. Its hash is taken over
        // the timestamp text, so the two versions carry different hashes.
        QboEvidenceObject Version(string updated, int hours) => invoice with
        {
            CaptureId = Guid.NewGuid(),
            CapturedAtUtc = invoice.CapturedAtUtc.AddHours(hours),
            RawJson = invoice.RawJson.TrimEnd('}') + $$$""","MetaData":{"LastUpdatedTime":"{{{updated}}}"}}""",
            ContentSha256 = Sha256(updated),
        };
        // The first run holds only the earlier invoice version, captured two hours before the
        // original. The second run is the full run with the invoice swapped for the later version.
        // ExportMode is switched to IncrementalSince to match.
        var incremental = window with
        {
            ExportMode = "IncrementalSince",
            Runs = [run with { Objects = [Version("2026-07-08T09:00:00Z", -2)] }, run with { Objects = [.. run.Objects.Select(item => item == invoice ? Version("2026-07-09T09:00:00Z", 0) : item)] }],
        };

        var verification = new QboAccountingVerificationService().Verify(incremental);

        Assert.True(verification.Passed, verification.FailureCode);
        // The snapshotMovement check must pass, so an invoice that changes between runs counts as
        // valid movement.
        Assert.Equal("Pass", verification.Checks.Single(check => check.Name == "snapshotMovement").Status);
    }

    internal static string WriteWindow(string root, string agedReceivablesTotal)
    {
        // A fresh GUID-named folder per call lets one test write several windows under the same
        // root.
        var folder = Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString("N"))).FullName;
        // Each tuple holds a stream name, an entity type, a source id and the exact JSON stored.
        // Ids become package paths (objects/{Id}.json), so they must be unique; reports use their
        // report names as ids.
        var objects = new (string Stream, string Type, string Id, string Json)[]
        {
            ("Report:TrialBalance", "Report", "TrialBalance", Report("Debit", "Credit", ["Bank", "100.00", ""], ["Sales", "", "100.00"])),
            ("Report:GeneralLedger", "Report", "GeneralLedger", Report("Debit", "Credit", ["Bank", "100.00", ""], ["Sales", "", "100.00"])),
            ("Report:AgedReceivables", "Report", "AgedReceivables", Report("Total", "", ["TOTAL", agedReceivablesTotal])),
            ("Report:AgedPayables", "Report", "AgedPayables", Report("Total", "", ["TOTAL", "40.00"])),
            ("Invoice", "Invoice", "1", """{"Id":"1","DocNumber":"1001","CustomerRef":{"value":"5"},"TotalAmt":100,"Balance":100}"""),
            ("Bill", "Bill", "2", """{"Id":"2","VendorRef":{"value":"6"},"TotalAmt":40,"Balance":40}"""),
            ("Payment", "Payment", "3", """{"Id":"3","CustomerRef":{"value":"5"},"TotalAmt":25,"UnappliedAmt":0}"""),
        };
        // The same company id and run id go into both the run manifest and the window manifest,
        // which ties the two together.
        var companyId = 3;
        var runId = Guid.NewGuid();
        // Every stream is listed as captured, selected, supported and entitled with one record.
        // Every object is listed with its package path and the SHA-256 of the same JSON text that
        // is written into the zip.
        var runManifest = JsonSerializer.Serialize(new
        {
            schemaId = "gardevo.qbo.evidence-manifest",
            sourceDialect = "quickbooks_online",
            run = new { runId, companyId, realmId = "realm-1", status = "completed" },
            streams = objects.Select(item => new
            {
                streamName = item.Stream, status = "captured", isSelected = true, isSupported = true, isEntitled = true, recordsCaptured = 1,
            }),
            objects = objects.Select(item => new
            {
                captureId = Guid.NewGuid(), streamName = item.Stream, entityType = item.Type, sourceId = item.Id,
                packagePath = $"objects/{item.Id}.json", contentSha256 = Sha256(item.Json), capturedAtUtc = "2026-07-09T10:00:00Z",
            }),
            attachments = new { blobs = Array.Empty<object>() },
        });
        var packagePath = Path.Combine(folder, "run-1.zip");
        // The using block closes the archive before the file is measured and hashed further down;
        // reading it while still open would not see the finished zip.
        using (var archive = ZipFile.Open(packagePath, ZipArchiveMode.Create))
        {
            // The seven object entries are written first, then the run manifest as
            // manifest.v1.json.
            foreach (var (name, text) in objects.Select(item => ($"objects/{item.Id}.json", item.Json)).Append(("manifest.v1.json", runManifest)))
            {
                // In Create mode a ZipArchive allows only one open entry at a time. Disposing the
                // writer at the end of each iteration closes the entry before the next
                // CreateEntry.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        // The window manifest points at the run by its runId, its package file name, its byte
        // length, the uppercase hex SHA-256 of the zip bytes and the hash of the run manifest
        // text.
        var manifest = JsonSerializer.Serialize(new
        {
            schemaId = "jalsavo.gardevo.evidence-window", schemaVersion = 1, contractVersion = "1.0", sourceDialect = "qbo",
            attachmentId = Guid.NewGuid(), gardeVoCompanyId = companyId, sourceOrganisationRef = "realm-1",
            exportMode = "FullLatest", windowEndCursor = "2026-07-09T10:00:00Z", selectionBasis = "AcceptedQboRunFrontier",
            exportProfile = new
            {
                attachmentsRequested = false, attachmentBlobsIncluded = false, supplementalHistoryRequested = false,
                supplementalHistorySupported = false, supplementalHistoryStatus = "NotRequested",
            },
            runs = new[]
            {
                new
                {
                    runReference = runId, packagePath = "run-1.zip", packageSizeBytes = new FileInfo(packagePath).Length,
                    packageSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(packagePath))),
                    manifestSha256 = Sha256(runManifest), completedAtUtc = "2026-07-09T10:00:00Z", captureProfile = "full",
                },
            },
        });
        File.WriteAllText(Path.Combine(folder, "manifest.json"), manifest);
        // Uses the sha256sum line layout (hash, two spaces, file name). The hash covers the exact
        // serialized manifest string written just above.
        File.WriteAllText(Path.Combine(folder, "manifest.sha256"), $"{Sha256(manifest)}  manifest.json");
        return folder;
    }

    /// <summary>
    /// Builds report JSON with three column titles: an empty first title followed by the two given.
    /// Each row becomes ColData cells of {value}. For example, ["TOTAL", "90.00"] under ("Total",
    /// "") gives a row of two cells beneath three columns.
    /// </summary>
    private static string Report(string firstColumn, string secondColumn, params string[][] rows) => JsonSerializer.Serialize(new
    {
        Columns = new { Column = new[] { "", firstColumn, secondColumn }.Select(title => new { ColTitle = title }) },
        Rows = new { Row = rows.Select(cells => new { ColData = cells.Select(value => new { value }) }) },
    });

    /// <summary>
    /// Hashes the UTF-8 bytes of the text and returns uppercase hex, the same form used for the
    /// package hash.
    /// </summary>
    private static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
