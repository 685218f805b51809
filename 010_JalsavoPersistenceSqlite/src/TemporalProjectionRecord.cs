namespace Jalsavo.Persistence.Sqlite;

/// <summary>
/// One source record for a temporal projection: the source file, its raw XML,
/// its record count and the checksums of the file and its manifest.
/// </summary>
public sealed record TemporalProjectionRecord(
    string SourceFileName,
    string SourceChecksumSha256,
    string RawXml,
    int SourceRecordCount,
    string ManifestChecksumSha256);
