/*
 * Loads a Jalsavo datapack from a zip archive or a folder, checks it, and returns its manifest
 * fields with one read result per listed backup library. ReadAsync first hashes manifest.json and
 * matches it against manifest.sha256. It then parses the manifest, measures each listed file with
 * MeasureAsync and keeps the passing entries in a dictionary keyed by path. ReadSnapshotAsync
 * reads each snapshot's files only through that dictionary and the shared Open function, and hands
 * backupset.xml to a GardeVoBackupImporter. The archive opened at the start stays open until every
 * snapshot has been read, because Open reads from it.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Jalsavo.Import.GardeVo;

/// <summary>
/// Reads a Jalsavo datapack, a zip or a folder holding manifest.json, manifest.sha256 and
/// snapshots/&lt;id&gt;/, and throws InvalidOperationException when any listed file's size or hash,
/// or the manifest's own hash, does not match. Nothing partial is returned.
/// </summary>
public sealed class JalsavoDatapackReader
{
    /// <summary>
    /// Matched by exact ordinal string equality at the version check, so "1.00" or "1" is rejected.
    /// </summary>
    public const string SupportedFormatVersion = "1.0";

    /// <summary>
    /// One importer serves every snapshot read by this reader instance.
    /// </summary>
    private readonly GardeVoBackupImporter _backupImporter = new();

    public async Task<JalsavoDatapackReadResult> ReadAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var rootPath = Path.GetFullPath(path);
        // An existing file is always treated as a zip archive; otherwise the path must be an
        // existing directory.
        var isZip = File.Exists(rootPath);
        if (!isZip && !Directory.Exists(rootPath))
        {
            throw new FileNotFoundException($"Datapack was not found: {path}", path);
        }

        // Null in folder mode; disposed only when ReadAsync returns, after every snapshot has used
        // Open.
        using var archive = isZip ? ZipFile.OpenRead(rootPath) : null;
        // Zip entries are looked up by exact name; folder paths must stay inside the folder.
        Stream? Open(string relativePath) => archive is not null
            ? archive.GetEntry(relativePath)?.Open()
            : File.Exists(SafePath(rootPath, relativePath)) ? File.OpenRead(SafePath(rootPath, relativePath)) : null;

        var manifestBytes = await ReadBytesAsync(Open("manifest.json"), "manifest.json", cancellationToken).ConfigureAwait(false);
        // Hashed from the raw bytes before any decoding, so the check covers the exact file
        // content, including any byte order mark.
        var manifestHash = Convert.ToHexString(SHA256.HashData(manifestBytes)).ToLowerInvariant();
        var checksumText = Encoding.UTF8.GetString(
            await ReadBytesAsync(Open("manifest.sha256"), "manifest.sha256", cancellationToken).ConfigureAwait(false));
        // The sha256sum layout "hash  manifest.json": only the first token is the checksum.
        var manifestChecksum = checksumText.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault() ?? string.Empty;
        // An empty or blank manifest.sha256 yields an empty token, which never equals a
        // 64-character hash, so it fails here.
        if (!string.Equals(manifestChecksum, manifestHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Datapack manifest does not match manifest.sha256.");
        }

        var manifestJson = Encoding.UTF8.GetString(manifestBytes);
        using var document = JsonDocument.Parse(manifestJson);
        var root = document.RootElement;
        // GetProperty throws KeyNotFoundException if the property is absent, so a manifest without
        // it fails before the version comparison.
        if (root.GetProperty("datapackFormatVersion").GetString() != SupportedFormatVersion)
        {
            throw new InvalidOperationException("Datapack format version is unsupported.");
        }

        var exportMode = root.GetProperty("exportMode").GetString()
            ?? throw new InvalidOperationException("Datapack manifest has no export mode.");
        // Null when the property is missing, not a string or unparseable; it later serves as the
        // fallback capture time for snapshots.
        var generatedAtUtc = ReadDate(root, "generatedTimestamp");
        // The organisation object is kept as its raw JSON text; without it an empty object is
        // stored.
        var organisationJson = root.TryGetProperty("organisation", out var organisation)
            ? organisation.GetRawText()
            : "{}";

        // Every listed file is measured before any is parsed; a file not listed is never read.
        var files = new Dictionary<string, JalsavoDatapackFileEntry>(StringComparer.Ordinal);
        foreach (var item in root.GetProperty("files").EnumerateArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The listed hash is lowercased so that the case-sensitive record comparison below
            // accepts manifests written with uppercase hex.
            var listed = new JalsavoDatapackFileEntry(
                item.GetProperty("path").GetString() ?? string.Empty,
                item.GetProperty("sizeBytes").GetInt64(),
                (item.GetProperty("sha256").GetString() ?? string.Empty).ToLowerInvariant());
            var actual = await MeasureAsync(listed.Path, Open(listed.Path), cancellationToken).ConfigureAwait(false);
            // Record equality compares path, size and hash; the path matches by construction, so
            // only size or hash can differ.
            if (actual != listed)
            {
                throw new InvalidOperationException($"Datapack file {listed.Path} does not match its manifest size or hash.");
            }

            // A path listed twice is measured twice, and the later entry overwrites the earlier.
            files[listed.Path] = listed;
        }

        var snapshots = new List<JalsavoDatapackSnapshotReadResult>();
        // The backupset.xml path is built from each id rather than taken from the file list, and
        // snapshots come out in manifest order.
        foreach (var id in root.GetProperty("backupLibraryIds").EnumerateArray().Select(item => item.GetInt32()))
        {
            var manifestSnapshot = new JalsavoDatapackManifestSnapshot(
                id,
                $"snapshots/{id}/backupset.xml",
                generatedAtUtc,
                exportMode);
            // Snapshots are read one after another, each finishing its import before the next
            // starts.
            snapshots.Add(await ReadSnapshotAsync(manifestSnapshot, files, Open, cancellationToken).ConfigureAwait(false));
        }

        // Trailing separators are trimmed so that a folder path such as /data/pack/ gives the
        // package name pack instead of an empty string; a zip keeps its file name with extension.
        return new JalsavoDatapackReadResult(
            Path.GetFileName(rootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            rootPath,
            manifestJson,
            manifestHash,
            generatedAtUtc,
            organisationJson,
            exportMode,
            snapshots);
    }

    private async Task<JalsavoDatapackSnapshotReadResult> ReadSnapshotAsync(
        JalsavoDatapackManifestSnapshot manifestSnapshot,
        IReadOnlyDictionary<string, JalsavoDatapackFileEntry> files,
        Func<string, Stream?> open,
        CancellationToken cancellationToken)
    {
        var snapshotPath = $"snapshots/{manifestSnapshot.Id}";

        // Only files the manifest lists and the size and hash checks passed are read. The JSON
        // arrays are optional and read as empty when not listed.
        async Task<string?> ReadTextAsync(string name, string? fallback)
        {
            var relativePath = $"{snapshotPath}/{name}";
            // Text is read only when its path is a key in the verified dictionary; the store is
            // never probed for unlisted files.
            if (!files.ContainsKey(relativePath))
            {
                // A null fallback marks the file as required: metadata.json passes null and throws
                // when absent, while the JSON arrays pass "[]".
                return fallback ?? throw new InvalidOperationException($"Datapack snapshot is missing {relativePath}.");
            }

            return Encoding.UTF8.GetString(
                await ReadBytesAsync(open(relativePath), relativePath, cancellationToken).ConfigureAwait(false));
        }

        var metadataJson = (await ReadTextAsync("metadata.json", null).ConfigureAwait(false))!;
        // The backup set must be listed; a snapshot id with no listed backupset.xml fails here.
        if (!files.TryGetValue(manifestSnapshot.BackupSetPath, out var backupSet))
        {
            throw new InvalidOperationException($"Datapack snapshot is missing {manifestSnapshot.BackupSetPath}.");
        }

        GardeVoImportResult backupSetImport;
        // The backup set is opened a second time for import, since MeasureAsync consumed the first
        // stream, and its verified hash is passed along.
        await using (var stream = open(backupSet.Path)!)
        {
            backupSetImport = await _backupImporter
                .ImportAsync(stream, backupSet.Path, backupSet.Sha256, cancellationToken)
                .ConfigureAwait(false);
        }

        using var metadata = JsonDocument.Parse(metadataJson);
        var backupStartedUtc = ReadDate(metadata.RootElement, "backupStartedUtc");
        var backupCompletedUtc = ReadDate(metadata.RootElement, "backupCompletedUtc");
        // CapturedAtUtc takes backupCompletedUtc, then the manifest's generatedTimestamp, and
        // throws only if both are absent; BackupType falls back to the manifest's exportMode.
        return new JalsavoDatapackSnapshotReadResult(
            manifestSnapshot.Id,
            snapshotPath,
            metadataJson,
            backupStartedUtc,
            backupCompletedUtc,
            backupCompletedUtc ?? manifestSnapshot.CapturedAtUtc
                ?? throw new InvalidOperationException($"Datapack snapshot {manifestSnapshot.Id} has no capture time."),
            ReadString(metadata.RootElement, "backupType") ?? manifestSnapshot.Mode,
            ReadString(metadata.RootElement, "xmlContentHash") ?? string.Empty,
            ReadString(metadata.RootElement, "xmlPackageHash") ?? string.Empty,
            JsonSerializer.Serialize(backupSetImport.Sections.Values.Where(section => section.WasPresent)),
            (await ReadTextAsync("stream-outcomes.json", "[]").ConfigureAwait(false))!,
            (await ReadTextAsync("field-coverage.json", "[]").ConfigureAwait(false))!,
            (await ReadTextAsync("supplemental-history.json", "[]").ConfigureAwait(false))!,
            (await ReadTextAsync("supplemental-attachments.json", "[]").ConfigureAwait(false))!,
            backupSetImport);
    }

    private static async Task<JalsavoDatapackFileEntry> MeasureAsync(
        string relativePath,
        Stream? stream,
        CancellationToken cancellationToken)
    {
        // A listed file that cannot be opened throws here instead of producing a size or hash
        // mismatch.
        await using var input = stream
            ?? throw new InvalidOperationException($"Datapack is missing listed file {relativePath}.");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long size = 0;
        int read;
        // Size sums whatever each read returns, so a 0-byte file gives size 0 and the SHA-256 of
        // empty input.
        while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            size += read;
        }

        // Hex is lowercased to match the lowercased manifest hash in the record comparison.
        return new JalsavoDatapackFileEntry(relativePath, size, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant());
    }

    private static async Task<byte[]> ReadBytesAsync(Stream? stream, string relativePath, CancellationToken cancellationToken)
    {
        await using var input = stream
            ?? throw new InvalidOperationException($"Datapack is missing {relativePath}.");
        using var output = new MemoryStream();
        // Copies the whole stream into memory; used for the manifest files and snapshot text,
        // while backupset.xml is streamed to the importer instead.
        await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        return output.ToArray();
    }

    /// <summary>
    /// Throws rather than returning when a path is rooted or resolves outside the root. With root
    /// /data/pack, ../pack2/x resolves to /data/pack2/x, which lacks the prefix /data/pack/ and is
    /// rejected; the appended separator keeps such sibling folders from passing a plain prefix
    /// check.
    /// </summary>
    private static string SafePath(string rootPath, string relativePath)
    {
        var combined = Path.GetFullPath(Path.Combine(rootPath, relativePath));
        if (Path.IsPathRooted(relativePath)
            || !combined.StartsWith(rootPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Datapack manifest contains an unsafe path: {relativePath}");
        }

        return combined;
    }

    /// <summary>
    /// Null for a missing property or any non-string value, such as a number or JSON null.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName) =>
        element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A null string makes TryParse fail, giving null. A value without an offset is taken as UTC;
    /// one with an offset is shifted, so 12:00+02:00 becomes 10:00 UTC.
    /// </summary>
    private static DateTime? ReadDate(JsonElement element, string propertyName) =>
        DateTime.TryParse(
            ReadString(element, propertyName),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : null;
}

/// <summary>
/// ManifestChecksumSha256 is the lowercase hash of the manifest bytes, which the reader has matched
/// against manifest.sha256.
/// </summary>
public sealed record JalsavoDatapackReadResult(
    string PackageName,
    string RootPath,
    string ManifestJson,
    string ManifestChecksumSha256,
    DateTime? GeneratedAtUtc,
    string OrganisationJson,
    string ExportMode,
    IReadOnlyList<JalsavoDatapackSnapshotReadResult> Snapshots
);

/// <summary>
/// Backup start and completion times may be null, but CapturedAtUtc is always set.
/// </summary>
public sealed record JalsavoDatapackSnapshotReadResult(
    int BackupLibraryId,
    string SnapshotPath,
    string MetadataJson,
    DateTime? BackupStartedUtc,
    DateTime? BackupCompletedUtc,
    DateTime CapturedAtUtc,
    string BackupType,
    string XmlContentHash,
    string XmlPackageHash,
    string SurfaceSummaryJson,
    string StreamOutcomesJson,
    string FieldCoverageJson,
    string SupplementalHistoryJson,
    string SupplementalAttachmentsJson,
    GardeVoImportResult BackupSetImport
);

/// <summary>
/// Records compare by value, so entries with the same path, size and hash are equal.
/// </summary>
public sealed record JalsavoDatapackFileEntry(
    string Path,
    long SizeBytes,
    string Sha256
);

/// <summary>
/// CapturedAtUtc is nullable here, unlike the read result's.
/// </summary>
internal sealed record JalsavoDatapackManifestSnapshot(
    int Id,
    string BackupSetPath,
    DateTime? CapturedAtUtc,
    string Mode
);
