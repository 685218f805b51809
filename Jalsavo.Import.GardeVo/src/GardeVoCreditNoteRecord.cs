/*
 * Holds one imported credit note as an immutable positional record, carrying its totals, remaining
 * credit, line items, source key and raw XML.
 */
using System;
using System.Collections.Generic;

namespace Jalsavo.Import.GardeVo;

/// <summary>
/// Only Lines is non-nullable, so every other value, including DueDate and RemainingCredit, may be
/// null when absent.
/// </summary>
public sealed record GardeVoCreditNoteRecord(
    int? GardeVoId,
    Guid? XeroId,
    Guid? ContactId,
    string? Number,
    string? Type,
    string? Status,
    string? Reference,
    string? CurrencyCode,
    DateTime? Date,
    DateTime? DueDate,
    decimal? SubTotal,
    decimal? TotalTax,
    decimal? Total,
    decimal? RemainingCredit,
    IReadOnlyList<GardeVoLineItemRecord> Lines,
    string? SourceKey,
    string? RawXml);
