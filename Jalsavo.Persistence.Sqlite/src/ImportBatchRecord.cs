/*
 * Holds one imported file's name, SHA-256 checksum, raw XML and UTC import time under a batch id.
 */
using System;

namespace Jalsavo.Persistence.Sqlite;

public sealed record ImportBatchRecord(
    Guid ImportBatchId,
    string SourceFileName,
    string SourceChecksumSha256,
    string RawXml,
    DateTime ImportedAtUtc);
