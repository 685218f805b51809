/*
 * Immutable journal record with nullable header fields, its lines, a source key and raw XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalsavo.Import.GardeVo;

public sealed record GardeVoJournalRecord(
    int? GardeVoId,
    Guid? XeroId,
    DateTime? JournalDate,
    int? JournalNumber,
    DateTime? CreatedDateUtc,
    string? Reference,
    Guid? SourceId,
    string? SourceType,
    IReadOnlyList<GardeVoJournalLineRecord> Lines,
    string SourceKey,
    string RawXml)
{
    /// <summary>
    /// Lines with no net amount count as zero.
    /// </summary>
    public decimal NetAmount => Lines.Sum(line => line.NetAmount ?? 0m);
    /// <summary>
    /// Rounds away from zero at four decimals: a sum of 0.00004 balances, 0.00005 does not.
    /// </summary>
    public bool IsBalanced => decimal.Round(NetAmount, 4, MidpointRounding.AwayFromZero) == 0m;
}
