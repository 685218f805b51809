/*
 * Packs every file under a source directory into a zip archive, together with a JSON manifest that
 * lists each file's relative path, byte length and lowercase SHA-256 hex, and unpacks such an
 * archive into a target directory. Creating a backup hashes the files while building the manifest,
 * writes each file as an entry named by its forward-slash relative path, and writes the manifest
 * entry last. Restoring reads the manifest first and extracts only the files it lists. Each
 * restored file is read back from disk and its hash is compared with the manifest value.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Jalsavo.Application.Operations;

public sealed record CompanyBackupManifest(
    Guid BackupId,
    DateTime CreatedAtUtc,
    string SourceDirectory,
    IReadOnlyList<CompanyBackupFile> Files);

public sealed class CompanyBackupService
{
    private const string ManifestEntryName = "jalsavo-backup-manifest.json";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so the same options
    /// object must be used both to write and to read the manifest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public async Task<CompanyBackupManifest> CreateBackupAsync(
        string sourceDirectory,
        string backupFilePath,
        CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(sourceDirectory))
        {
            throw new DirectoryNotFoundException(sourceDirectory);
        }

        var backupDirectory = Path.GetDirectoryName(Path.GetFullPath(backupFilePath));
        Directory.CreateDirectory(backupDirectory!);

        var sourceRoot = Path.GetFullPath(sourceDirectory);
        // Ordinal sorting gives the manifest and the entries a fixed order for a given set of
        // paths; each file is read fully into memory here to measure and hash it, and read again
        // from disk when it is added to the archive.
        var files = Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories)
            .OrderBy(path => path, StringComparer.Ordinal)
            .Select(path =>
            {
                // Backslashes become forward slashes so that entry names follow zip convention,
                // for example "invoices\ledger.db" becomes "invoices/ledger.db".
                var relativePath = Path.GetRelativePath(sourceRoot, path).Replace('\\', '/');
                var content = File.ReadAllBytes(path);
                return new CompanyBackupFile(relativePath, content.LongLength, ComputeSha256(content));
            })
            .ToArray();

        var manifest = new CompanyBackupManifest(
            Guid.NewGuid(),
            DateTime.UtcNow,
            sourceRoot,
            files);

        // ZipArchiveMode.Create needs a new file, so any existing archive at this path is removed
        // first.
        if (File.Exists(backupFilePath))
        {
            File.Delete(backupFilePath);
        }

        using var archive = ZipFile.Open(backupFilePath, ZipArchiveMode.Create);
        foreach (var file in files)
        {
            // Cancellation is checked only between entries, not while an entry is being
            // compressed.
            cancellationToken.ThrowIfCancellationRequested();
            var source = Path.Combine(sourceRoot, file.RelativePath);
            archive.CreateEntryFromFile(source, file.RelativePath, CompressionLevel.Optimal);
        }

        var manifestEntry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
        await using (var manifestStream = manifestEntry.Open())
        {
            await JsonSerializer.SerializeAsync(manifestStream, manifest, JsonOptions, cancellationToken);
        }

        return manifest;
    }

    public async Task<CompanyBackupManifest> RestoreBackupAsync(
        string backupFilePath,
        string targetDirectory,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(backupFilePath))
        {
            throw new FileNotFoundException("Backup file was not found.", backupFilePath);
        }

        Directory.CreateDirectory(targetDirectory);
        using var archive = ZipFile.OpenRead(backupFilePath);
        var manifestEntry = archive.GetEntry(ManifestEntryName)
            ?? throw new InvalidOperationException("Backup manifest is missing.");

        CompanyBackupManifest? manifest;
        await using (var manifestStream = manifestEntry.Open())
        {
            manifest = await JsonSerializer.DeserializeAsync<CompanyBackupManifest>(
                manifestStream,
                JsonOptions,
                cancellationToken);
        }

        if (manifest is null)
        {
            throw new InvalidOperationException("Backup manifest could not be read.");
        }

        // The trailing separator makes the prefix test match whole directory names: with target
        // "/data/co", the path "/data/company/x" does not start with "/data/co/".
        var targetRoot = EnsureTrailingDirectorySeparator(Path.GetFullPath(targetDirectory));
        foreach (var manifestFile in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = archive.GetEntry(manifestFile.RelativePath);
            if (entry is null)
            {
                throw new InvalidOperationException($"Backup entry {manifestFile.RelativePath} is missing.");
            }

            // GetFullPath collapses "..", so a manifest path such as "../x" resolves outside
            // targetRoot and the prefix check rejects it.
            var destination = Path.GetFullPath(Path.Combine(targetRoot, manifestFile.RelativePath));
            if (!IsPathInsideDirectory(targetRoot, destination))
            {
                throw new InvalidOperationException("Backup entry attempted to restore outside the target directory.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // The file is written first and then hashed from disk; on a mismatch the written file
            // stays in place and the loop stops, so later files are not restored.
            entry.ExtractToFile(destination, overwrite: true);
            var content = await File.ReadAllBytesAsync(destination, cancellationToken);
            var checksum = ComputeSha256(content);
            if (!string.Equals(checksum, manifestFile.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Checksum mismatch restoring {manifestFile.RelativePath}.");
            }
        }

        return manifest;
    }

    private static string ComputeSha256(byte[] content)
    {
        // Lowercase hex matches the value stored at creation, and the restore comparison ignores
        // case anyway.
        return Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
    }

    private static string EnsureTrailingDirectorySeparator(string path)
    {
        return path.EndsWith(Path.DirectorySeparatorChar)
            ? path
            : path + Path.DirectorySeparatorChar;
    }

    private static bool IsPathInsideDirectory(string directoryPath, string candidatePath)
    {
        return candidatePath.StartsWith(directoryPath, StringComparison.Ordinal);
    }
}
