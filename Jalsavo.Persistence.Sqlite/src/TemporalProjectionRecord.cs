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

/// <summary>
/// One current entity snapshot read back for a temporal projection; ProjectionKey names the record
/// across captures, so the latest capture of each key goes into the projected backup set.
/// </summary>
public sealed record TemporalProjectionSourceRow(
    string SectionName,
    string RecordElementName,
    string RawXml,
    string? SourceKey,
    DateTime CapturedAtUtc)
{
    public string ProjectionKey { get; } = LocalCompanyFileDatabase.BuildTemporalProjectionKey(SectionName, RecordElementName, RawXml, SourceKey);
}
