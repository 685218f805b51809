/*
 * Keeps one record's raw XML with its section, element name, key and optional ids.
 */
using System;

namespace Jalsavo.Import.GardeVo;

public sealed record SourceSnapshotRecord(
    string SectionName,
    string RecordElementName,
    string SourceKey,
    int? GardeVoId,
    Guid? XeroId,
    string RawXml
);
