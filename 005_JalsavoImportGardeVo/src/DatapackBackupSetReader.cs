using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Jalsavo.Import.GardeVo;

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
