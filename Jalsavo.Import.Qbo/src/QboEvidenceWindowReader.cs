/*
 * Reads an evidence window directory and returns its verified contents, throwing
 * InvalidOperationException at the first check that fails. ReadAsync hashes manifest.json and
 * compares it with manifest.sha256 before parsing it. It then checks the window's schema, export
 * mode and export profile, and passes each run entry to ReadRunAsync. ReadRunAsync checks the
 * run's zip package by size and SHA-256, then checks the run manifest inside it, stream outcomes,
 * object contents and attachment blobs against their declared hashes. The Require helpers turn a
 * missing or malformed JSON property into an exception, so no partially validated result is
 * returned.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Jalsavo.Import.Qbo;

/// <summary>
/// Imports a GardeVo accepted-run evidence window independently of its QBO credential.
/// The reader validates structure and content hashes without reaching the source provider,
/// then returns the verified records.
/// </summary>
public sealed class QboEvidenceWindowReader
{
    /// <summary>
    /// The manifest must match these four values exactly, using ordinal comparison for the strings.
    /// The contract version and dialect are also copied into the result.
    /// </summary>
    public const string SupportedSchemaId = "jalsavo.gardevo.evidence-window";
    public const int SupportedSchemaVersion = 1;
    public const string SupportedContractVersion = "1.0";
    public const string SupportedSourceDialect = "qbo";

    // Reject implausible packages before opening them for archive enumeration.
    private const long MaximumRunPackageBytes = 2_147_483_648L;
    /// <summary>
    /// Every stream in a run manifest must report one of these statuses, with case ignored. A
    /// status such as "running" fails the run.
    /// </summary>
    private static readonly HashSet<string> TerminalStreamStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "captured",
        "empty",
        "not_entitled",
        "unsupported",
        "api_unavailable",
        "failed_auth",
        "failed_transient",
        "failed",
        "cancelled",
        "stopped_error"
    };

    /// <summary>
    /// Returns the window root, the raw manifest text and its hash, the identifying fields, the
    /// export profile, and the runs in manifest order.
    /// </summary>
    public async Task<QboEvidenceWindowReadResult> ReadAsync(
        string windowPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(windowPath);

        if (!Directory.Exists(windowPath))
        {
            throw new DirectoryNotFoundException($"QBO evidence window was not found: {windowPath}");
        }

        // The trailing separator is trimmed so that SafePath can append exactly one separator when
        // it tests the prefix.
        var rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(windowPath));
        var manifestPath = Path.Combine(rootPath, "manifest.json");
        if (!File.Exists(manifestPath))
        {
            throw new InvalidOperationException("QBO evidence window is missing manifest.json.");
        }

        var manifestJson = await File.ReadAllTextAsync(manifestPath, cancellationToken);
        // The hash covers the UTF-8 encoding of the text as it was read, and the same hash is
        // returned in the result.
        var manifestHash = Sha256Hex(System.Text.Encoding.UTF8.GetBytes(manifestJson));
        // The hash is checked before the JSON is parsed, so a manifest that was altered or
        // corrupted is reported as a hash failure rather than a parse error.
        await ValidateRootManifestHashAsync(rootPath, manifestHash, cancellationToken);

        using var document = JsonDocument.Parse(manifestJson);
        var root = document.RootElement;
        RequireEqual(root, "schemaId", SupportedSchemaId);
        RequireEqual(root, "contractVersion", SupportedContractVersion);
        RequireEqual(root, "sourceDialect", SupportedSourceDialect);
        if (RequireInt(root, "schemaVersion") != SupportedSchemaVersion)
        {
            throw new InvalidOperationException("QBO evidence window schema version is unsupported.");
        }

        var attachmentId = RequireGuid(root, "attachmentId");
        var companyId = RequireInt(root, "gardeVoCompanyId");
        var realmId = RequireString(root, "sourceOrganisationRef");
        var exportMode = RequireString(root, "exportMode");
        // Only these two modes are accepted. Each one changes a later rule: IncrementalSince needs
        // a start cursor, and FullLatest needs exactly one run.
        if (exportMode is not "FullLatest" and not "IncrementalSince")
        {
            throw new InvalidOperationException($"QBO evidence export mode '{exportMode}' is unsupported.");
        }
        // The start cursor may be absent or JSON null when the mode is FullLatest. The end cursor
        // is always required.
        var windowStartCursor = OptionalString(root, "windowStartCursor");
        var windowEndCursor = RequireString(root, "windowEndCursor");
        if (exportMode == "IncrementalSince" && string.IsNullOrWhiteSpace(windowStartCursor))
        {
            throw new InvalidOperationException("Incremental QBO evidence window is missing its starting cursor.");
        }

        var profileElement = root.GetProperty("exportProfile");
        var profile = new QboEvidenceExportProfile(
            RequireBool(profileElement, "attachmentsRequested"),
            RequireBool(profileElement, "attachmentBlobsIncluded"),
            RequireBool(profileElement, "supplementalHistoryRequested"),
            RequireBool(profileElement, "supplementalHistorySupported"),
            RequireString(profileElement, "supplementalHistoryStatus"));
        // Blobs may only be included when attachments were requested. ReadRunAsync enforces the
        // other direction: it rejects blobs when the profile says they are excluded.
        if (profile.AttachmentBlobsIncluded && !profile.AttachmentsRequested)
        {
            throw new InvalidOperationException("QBO evidence window includes attachment blobs that were not requested.");
        }

        var runs = new List<QboEvidenceRunReadResult>();
        var runIds = new HashSet<Guid>();
        // This holds the previous run's completion time, so that runs can be checked for
        // non-decreasing order as the loop goes.
        DateTimeOffset? priorCompletion = null;
        foreach (var runElement in root.GetProperty("runs").EnumerateArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each run is fully read and verified before the duplicate and order checks run. A bad
            // package therefore fails on its own check before a repeated run id is detected.
            var run = await ReadRunAsync(
                rootPath,
                runElement,
                companyId,
                realmId,
                profile.AttachmentBlobsIncluded,
                cancellationToken);
            if (!runIds.Add(run.RunId))
            {
                throw new InvalidOperationException($"QBO evidence window repeats run {run.RunId:D}.");
            }
            // Equal timestamps are allowed. For example, completions at 10:00, 10:00 and 11:00
            // pass, but 11:00 followed by 10:00 throws.
            if (priorCompletion is not null && run.CompletedAtUtc < priorCompletion.Value)
            {
                throw new InvalidOperationException("QBO evidence window runs are not ordered by accepted completion frontier.");
            }
            priorCompletion = run.CompletedAtUtc;
            runs.Add(run);
        }
        // An IncrementalSince window may contain any number of runs, including none. FullLatest
        // must contain exactly one.
        if (exportMode == "FullLatest" && runs.Count != 1)
        {
            throw new InvalidOperationException("FullLatest QBO evidence window must include exactly one accepted run.");
        }

        return new QboEvidenceWindowReadResult(
            rootPath,
            manifestJson,
            manifestHash,
            SupportedContractVersion,
            SupportedSourceDialect,
            exportMode,
            RequireString(root, "selectionBasis"),
            attachmentId,
            companyId,
            realmId,
            windowStartCursor,
            windowEndCursor,
            profile,
            runs);
    }

    /// <summary>
    /// The company id and realm id come from the window manifest. Every run must repeat them so
    /// that a package taken from another window cannot be spliced in.
    /// </summary>
    private static async Task<QboEvidenceRunReadResult> ReadRunAsync(
        string rootPath,
        JsonElement runElement,
        int expectedCompanyId,
        string expectedRealmId,
        bool attachmentBlobsExpected,
        CancellationToken cancellationToken)
    {
        // Guid.Parse throws FormatException, not InvalidOperationException, when the run reference
        // is not a GUID.
        var runId = Guid.Parse(RequireString(runElement, "runReference"));
        var packagePath = RequireString(runElement, "packagePath");
        var packageFullPath = SafePath(rootPath, packagePath);
        var packageSize = RequireLong(runElement, "packageSizeBytes");
        // The declared size is range-checked before it is compared with the file on disk, so a
        // negative value or one over 2 GiB is rejected without any file I/O.
        if (packageSize < 0 || packageSize > MaximumRunPackageBytes)
        {
            throw new InvalidOperationException($"QBO run package {runId:D} exceeds the supported size boundary.");
        }
        if (!File.Exists(packageFullPath))
        {
            throw new InvalidOperationException($"QBO run package {runId:D} is missing.");
        }
        var packageInfo = new FileInfo(packageFullPath);
        if (packageInfo.Length != packageSize)
        {
            throw new InvalidOperationException($"QBO run package {runId:D} size does not match its manifest.");
        }
        // The whole package file is hashed before it is opened as a zip, so archive parsing only
        // runs on bytes that match the window manifest.
        var packageHash = await FileSha256HexAsync(packageFullPath, cancellationToken);
        RequireHash(packageHash, RequireString(runElement, "packageSha256"), "QBO run package");

        await using var archiveStream = File.OpenRead(packageFullPath);
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, leaveOpen: false);
        // The run manifest's hash is checked against the value recorded in the window manifest.
        // This links the outer manifest to each package's inner manifest.
        var runManifestJson = await ReadTextAsync(RequireEntry(archive, "manifest.v1.json"), cancellationToken);
        var runManifestHash = Sha256Hex(System.Text.Encoding.UTF8.GetBytes(runManifestJson));
        RequireHash(runManifestHash, RequireString(runElement, "manifestSha256"), "QBO run manifest");

        using var runDocument = JsonDocument.Parse(runManifestJson);
        var runManifest = runDocument.RootElement;
        RequireEqual(runManifest, "schemaId", "gardevo.qbo.evidence-manifest");
        RequireEqual(runManifest, "sourceDialect", "quickbooks_online");
        var runInfo = runManifest.GetProperty("run");
        // The run must carry the same id as the window entry, the same company and realm, and a
        // status of completed, with case ignored for the status.
        if (RequireGuid(runInfo, "runId") != runId
            || RequireInt(runInfo, "companyId") != expectedCompanyId
            || !string.Equals(RequireString(runInfo, "realmId"), expectedRealmId, StringComparison.Ordinal)
            || !string.Equals(RequireString(runInfo, "status"), "completed", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"QBO run package {runId:D} does not belong to this accepted evidence window.");
        }

        var streams = runManifest.GetProperty("streams")
            .EnumerateArray()
            .Select(element => new QboEvidenceStreamOutcome(
                RequireString(element, "streamName"),
                RequireString(element, "status"),
                RequireBool(element, "isSelected"),
                RequireBool(element, "isSupported"),
                RequireBool(element, "isEntitled"),
                RequireInt(element, "recordsCaptured"),
                OptionalString(element, "reasonCode")))
            .ToArray();
        // Two checks share one exception. Every status must be terminal, and selected stream names
        // must be unique with case ignored. For example, selected streams "Bill" and "bill" give 1
        // distinct name against 2 selected streams, so the run throws.
        if (streams.Any(stream => !TerminalStreamStatuses.Contains(stream.Status))
            || streams.Where(stream => stream.IsSelected).Select(stream => stream.StreamName).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != streams.Count(stream => stream.IsSelected))
        {
            throw new InvalidOperationException($"QBO run package {runId:D} has incomplete stream outcome accounting.");
        }

        var objects = new List<QboEvidenceObject>();
        // Each object entry is read from the archive and hashed before it is recorded. The content
        // is kept as decoded UTF-8 text.
        foreach (var item in runManifest.GetProperty("objects").EnumerateArray())
        {
            var path = RequireString(item, "packagePath");
            var content = await ReadTextAsync(RequireEntry(archive, path), cancellationToken);
            RequireHash(Sha256Hex(System.Text.Encoding.UTF8.GetBytes(content)), RequireString(item, "contentSha256"), "QBO raw evidence");
            objects.Add(new QboEvidenceObject(
                RequireGuid(item, "captureId"),
                RequireString(item, "streamName"),
                RequireString(item, "entityType"),
                OptionalString(item, "sourceId"),
                path,
                RequireString(item, "contentSha256"),
                RequireDate(item, "capturedAtUtc"),
                content));
        }
        // Only selected streams are counted. A selected stream reporting recordsCaptured 3 needs
        // exactly 3 objects whose streamName matches it with case ignored. Objects for unselected
        // streams are not counted against any outcome.
        foreach (var stream in streams.Where(item => item.IsSelected))
        {
            if (objects.Count(item => string.Equals(item.StreamName, stream.StreamName, StringComparison.OrdinalIgnoreCase))
                != stream.RecordsCaptured)
            {
                throw new InvalidOperationException($"QBO stream {stream.StreamName} object count does not match its terminal outcome.");
            }
        }

        var blobs = new List<QboEvidenceAttachmentBlob>();
        // The attachments.blobs array must exist even when blobs are excluded. An empty array is
        // what satisfies the profile check below.
        var attachments = runManifest.GetProperty("attachments").GetProperty("blobs");
        foreach (var item in attachments.EnumerateArray())
        {
            var path = RequireString(item, "packagePath");
            var blobEntry = RequireEntry(archive, path);
            // The entry's declared uncompressed length is compared with the manifest before
            // reading. The bytes that were actually read are then compared again after hashing.
            if (blobEntry.Length != RequireLong(item, "size"))
            {
                throw new InvalidOperationException("QBO attachment blob size does not match its manifest.");
            }
            var content = await ReadBytesAsync(blobEntry, cancellationToken);
            RequireHash(Sha256Hex(content), RequireString(item, "contentSha256"), "QBO attachment blob");
            if (content.LongLength != RequireLong(item, "size"))
            {
                throw new InvalidOperationException("QBO attachment blob size does not match its manifest.");
            }
            blobs.Add(new QboEvidenceAttachmentBlob(
                RequireGuid(item, "blobCaptureId"),
                RequireString(item, "sourceId"),
                path,
                RequireString(item, "contentSha256"),
                content.LongLength,
                content));
        }
        // This check runs only after every blob has been read and verified, so a failure in a
        // blob's own checks surfaces first.
        if (!attachmentBlobsExpected && blobs.Count != 0)
        {
            throw new InvalidOperationException("QBO evidence window contains attachment blobs excluded by its profile.");
        }

        return new QboEvidenceRunReadResult(
            runId,
            RequireDate(runElement, "completedAtUtc"),
            RequireString(runElement, "captureProfile"),
            packagePath,
            packageHash,
            runManifestJson,
            runManifestHash,
            streams,
            objects,
            blobs);
    }

    private static async Task ValidateRootManifestHashAsync(
        string rootPath,
        string actualHash,
        CancellationToken cancellationToken)
    {
        var hashPath = Path.Combine(rootPath, "manifest.sha256");
        if (!File.Exists(hashPath))
        {
            throw new InvalidOperationException("QBO evidence window is missing manifest.sha256.");
        }
        // Only the first whitespace-separated token is used, so a line in the form "<hash>
        // manifest.json" is accepted. An empty file yields an empty expected value, which
        // RequireHash rejects because it is not 64 characters long.
        var parts = (await File.ReadAllTextAsync(hashPath, cancellationToken))
            .Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        var expected = parts.FirstOrDefault();
        RequireHash(actualHash, expected ?? string.Empty, "QBO evidence window manifest");
    }

    /// <summary>
    /// Resolves a window-relative path and requires the result to lie strictly under the root. For
    /// example, with root /w, "../x/p.zip" resolves to /x/p.zip and throws. A sibling such as
    /// /wx/p.zip also fails, because the prefix tested is "/w/". The comparison is ordinal, so it
    /// is case-sensitive.
    /// </summary>
    private static string SafePath(string rootPath, string relativePath)
    {
        if (Path.IsPathRooted(relativePath))
        {
            throw new InvalidOperationException($"QBO evidence manifest contains an unsafe path: {relativePath}");
        }
        var combined = Path.GetFullPath(Path.Combine(rootPath, relativePath));
        if (!combined.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"QBO evidence manifest contains an unsafe path: {relativePath}");
        }
        return combined;
    }

    private static ZipArchiveEntry RequireEntry(ZipArchive archive, string path)
    {
        // Rooted paths and any ".." segment are rejected, whether the segments are split on
        // forward slashes or backslashes. Entry lookup by name then has to match exactly.
        if (Path.IsPathRooted(path) || path.Split('/', '\\').Contains(".."))
        {
            throw new InvalidOperationException($"QBO run manifest contains an unsafe path: {path}");
        }
        return archive.GetEntry(path)
            ?? throw new InvalidOperationException($"QBO run package is missing manifest entry: {path}");
    }

    private static async Task<string> ReadTextAsync(ZipArchiveEntry entry, CancellationToken cancellationToken)
        => System.Text.Encoding.UTF8.GetString(await ReadBytesAsync(entry, cancellationToken));

    /// <summary>
    /// The loop stops as soon as the bytes read would pass the entry's declared length. For
    /// example, with a declared length of 100, a stream yielding 81920 bytes throws on the first
    /// read instead of buffering the extra data.
    /// </summary>
    private static async Task<byte[]> ReadBytesAsync(ZipArchiveEntry entry, CancellationToken cancellationToken)
    {
        var declaredLength = entry.Length;
        if (declaredLength < 0 || declaredLength > MaximumRunPackageBytes)
        {
            throw new InvalidOperationException($"QBO run package entry {entry.FullName} exceeds the supported size boundary.");
        }
        await using var input = entry.Open();
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            if (output.Length + read > declaredLength)
            {
                throw new InvalidOperationException($"QBO run package entry {entry.FullName} exceeds its declared size.");
            }
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    private static async Task<string> FileSha256HexAsync(string path, CancellationToken cancellationToken)
    {
        await using var input = File.OpenRead(path);
        // Convert.ToHexString yields uppercase hex, which is why RequireHash compares with case
        // ignored.
        var hash = await SHA256.HashDataAsync(input, cancellationToken);
        return Convert.ToHexString(hash);
    }

    private static string Sha256Hex(ReadOnlySpan<byte> content)
        => Convert.ToHexString(SHA256.HashData(content));

    private static void RequireHash(string actual, string expected, string subject)
    {
        // A SHA-256 digest is 64 hex characters. Any expected value of a different length fails,
        // so an empty or truncated expected hash can never match.
        if (expected.Length != 64 || !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"{subject} hash verification failed.");
        }
    }

    private static void RequireEqual(JsonElement element, string property, string expected)
    {
        if (!string.Equals(RequireString(element, property), expected, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"QBO evidence property '{property}' is unsupported.");
        }
    }

    /// <summary>
    /// Missing properties throw KeyNotFoundException from GetProperty, and non-string values throw
    /// from GetString. Only JSON null and the empty string produce the "required" message. A
    /// whitespace-only string is accepted.
    /// </summary>
    private static string RequireString(JsonElement element, string property)
    {
        var value = element.GetProperty(property).GetString();
        if (value is null or { Length: 0 })
        {
            throw new InvalidOperationException($"QBO evidence property '{property}' is required.");
        }
        return value;
    }

    /// <summary>
    /// Returns null both when the property is absent and when it is not a JSON string, such as null
    /// or a number.
    /// </summary>
    private static string? OptionalString(JsonElement element, string property)
        => element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// The typed readers rely on JsonElement's own exceptions for wrong kinds or out-of-range
    /// values. For example, GetInt32 throws on 3000000000.
    /// </summary>
    private static int RequireInt(JsonElement element, string property)
        => element.GetProperty(property).GetInt32();

    private static long RequireLong(JsonElement element, string property)
        => element.GetProperty(property).GetInt64();

    private static bool RequireBool(JsonElement element, string property)
        => element.GetProperty(property).GetBoolean();

    private static Guid RequireGuid(JsonElement element, string property)
        => element.GetProperty(property).GetGuid();

    private static DateTimeOffset RequireDate(JsonElement element, string property)
        => element.GetProperty(property).GetDateTimeOffset();
}
