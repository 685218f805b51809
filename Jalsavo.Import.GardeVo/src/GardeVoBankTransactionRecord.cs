/*
 * Holds one imported bank transaction as an immutable positional record, keeping its line items,
 * source key and raw XML together.
 */
using System;
using System.Collections.Generic;

namespace Jalsavo.Import.GardeVo;

/// <summary>
/// Every value except IsReconciled and Lines is nullable, so a missing source value stays null
/// instead of taking a default.
/// </summary>
public sealed record GardeVoBankTransactionRecord(
    int? GardeVoId,
    Guid? XeroId,
    Guid? BankAccountId,
    Guid? ContactId,
    bool IsReconciled,
    string? Type,
    string? Status,
    string? Reference,
    string? CurrencyCode,
    DateTime? Date,
    decimal? SubTotal,
    decimal? TotalTax,
    decimal? Total,
    IReadOnlyList<GardeVoLineItemRecord> Lines,
    string? SourceKey,
    string? RawXml);
