/*
 * Immutable manual journal record: nullable date, status and narration, line items, a source key
 * and raw XML.
 */
using System;
using System.Collections.Generic;

namespace Jalsavo.Import.GardeVo;

public sealed record GardeVoManualJournalRecord(
    int? GardeVoId,
    Guid? XeroId,
    DateTime? Date,
    string? Status,
    string? Narration,
    IReadOnlyList<GardeVoLineItemRecord> Lines,
    string SourceKey,
    string RawXml);
