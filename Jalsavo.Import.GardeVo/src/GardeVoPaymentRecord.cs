/*
 * Immutable payment record with nullable identifiers, date, amount, type, status and reference,
 * plus a source key and raw XML.
 */
using System;

namespace Jalsavo.Import.GardeVo;

public sealed record GardeVoPaymentRecord(
    int? GardeVoId,
    Guid? XeroId,
    Guid? InvoiceId,
    Guid? CreditNoteId,
    Guid? AccountId,
    DateTime? Date,
    decimal? Amount,
    string? PaymentType,
    string? Status,
    string? Reference,
    string SourceKey,
    string RawXml);
