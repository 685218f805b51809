/*
 * Holds one imported invoice as an immutable record of nullable header fields, its line items, a
 * source key and raw XML.
 */
namespace Jalsavo.Import.GardeVo;

/// <summary>
/// Generated equality compares Lines by list reference, so separately built but identical line
/// lists make records unequal.
/// </summary>
public sealed record GardeVoInvoiceRecord(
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
    decimal? AmountDue,
    decimal? AmountPaid,
    decimal? AmountCredited,
    IReadOnlyList<GardeVoLineItemRecord> Lines,
    string? SourceKey,
    string? RawXml);
