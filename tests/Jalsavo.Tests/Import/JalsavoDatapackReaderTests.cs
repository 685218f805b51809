/*
 * Checks that `JalsavoDatapackReader` reads a datapack both as a folder and as a zip of that
 * folder. It also checks that the reader refuses a datapack whose file or manifest hash no longer
 * matches. `WriteDatapack` builds a datapack around one snapshot, numbered 7, and is also used by
 * other tests to wrap their own backup XML. Its manifest lists each file's path, UTF-8 byte size
 * and SHA-256, and `manifest.sha256` holds the manifest's own hash.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Jalsavo.Import.GardeVo;

namespace Jalsavo.Tests.Import;

public sealed class JalsavoDatapackReaderTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("jalsavo-datapack-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task ReadsFolderAndZipDatapacks()
    {
        var folder = WriteDatapack(_root);
        var zip = Path.Combine(_root, "pack.zip");
        // The zip holds the folder's contents under the same relative paths, so both forms must
        // read the same.
        ZipFile.CreateFromDirectory(folder, zip);

        foreach (var path in new[] { folder, zip })
        {
            var datapack = await new JalsavoDatapackReader().ReadAsync(path);

            Assert.Equal("FullLatest", datapack.ExportMode);
            Assert.Contains("\"orgId\":\"12\"", datapack.OrganisationJson);
            var snapshot = Assert.Single(datapack.Snapshots);
            Assert.Equal(7, snapshot.BackupLibraryId);
            // The capture time comes from `backupCompletedUtc` in the snapshot's `metadata.json`,
            // read as UTC.
            Assert.Equal(new DateTime(2026, 7, 9, 10, 0, 0, DateTimeKind.Utc), snapshot.CapturedAtUtc);
            Assert.Equal("090", Assert.Single(snapshot.BackupSetImport.Accounts).Code);
            Assert.Contains("Accounts", snapshot.StreamOutcomesJson);
            // Not listed in the manifest, so read as empty.
            Assert.Equal("[]", snapshot.FieldCoverageJson);
        }
    }

    [Fact]
    public async Task RefusesATamperedFileOrAWrongManifestHash()
    {
        var tampered = WriteDatapack(_root);
        // Appending one space changes the file's size and hash against the manifest, and the error
        // must name the file that no longer matches.
        File.AppendAllText(Path.Combine(tampered, "snapshots/7/backupset.xml"), " ");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new JalsavoDatapackReader().ReadAsync(tampered));
        Assert.Contains("snapshots/7/backupset.xml", error.Message);

        var wrongHash = WriteDatapack(_root);
        // The manifest itself is left intact and only its recorded hash is replaced, so the error
        // must name `manifest.sha256`.
        File.WriteAllText(Path.Combine(wrongHash, "manifest.sha256"), new string('0', 64) + "  manifest.json");
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => new JalsavoDatapackReader().ReadAsync(wrongHash));
        Assert.Contains("manifest.sha256", error.Message);
    }

    internal static string WriteDatapack(string root, string? backupSetXml = null)
    {
        // Each call writes to a new folder under the root, so several datapacks can share one
        // root.
        var folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
        var files = new Dictionary<string, string>
        {
            ["snapshots/7/metadata.json"] = """{"backupLibraryId":7,"backupCompletedUtc":"2026-07-09T10:00:00Z","backupType":"FullLatest"}""",
            ["snapshots/7/stream-outcomes.json"] = """[{"id":1,"streamKey":"Accounts","status":"Captured","recordCount":1}]""",
            ["snapshots/7/backupset.xml"] = backupSetXml ?? """
                <BackupSet>
                  <GardeVoMetadata><OrgID>12</OrgID><BackupLibraryId>7</BackupLibraryId></GardeVoMetadata>
                  <Accounts><Account><Id>1</Id><Code>090</Code><Name>Bank</Name><Type>BANK</Type></Account></Accounts>
                </BackupSet>
                """,
        };
        var manifest = JsonSerializer.Serialize(new
        {
            datapackFormatVersion = "1.0",
            generatedTimestamp = "2026-07-09T10:05:00Z",
            organisation = new { companyId = "1", orgId = "12" },
            backupLibraryIds = new[] { 7 },
            exportMode = "FullLatest",
            files = files.Select(file => new { path = file.Key, sizeBytes = Encoding.UTF8.GetByteCount(file.Value), sha256 = Sha256(file.Value) }),
        });
        files["manifest.json"] = manifest;
        // The line is the hash, two spaces, then the file name.
        files["manifest.sha256"] = $"{Sha256(manifest)}  manifest.json";
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file.Key))!);
            File.WriteAllText(Path.Combine(folder, file.Key), file.Value);
        }

        return folder;
    }

    /// <summary>
    /// The hash is written as lowercase hex of the text's UTF-8 bytes, matching how the sizes in
    /// the manifest are counted.
    /// </summary>
    private static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
