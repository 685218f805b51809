/*
 * Positional records that group an invoice's header fields, parties, lines, totals, payments,
 * notes and display state into one model for rendering.
 */
namespace Jalsavo.Application.DocumentRendering;

public sealed record InvoiceRenderModel(
    string InvoiceNumber,
    DateOnly IssueDate,
    DateOnly DueDate,
    string CurrencyCode,
    string LineAmountType,
    RenderParty Company,
    RenderParty Customer,
    IReadOnlyList<InvoiceRenderLine> Lines,
    InvoiceRenderTotals Totals,
    IReadOnlyList<InvoiceRenderPayment> Payments,
    string? Notes,
    string? Remittance,
    InvoiceRenderState State
);

/// <summary>
/// Each amount is stored as given; nothing here derives Total or Due from the others.
/// </summary>
public sealed record InvoiceRenderTotals(
    decimal Subtotal,
    decimal Tax,
    decimal Total,
    decimal Paid,
    decimal Due
);

/// <summary>
/// All six values are plain strings, unchecked here.
/// </summary>
public sealed record InvoiceRenderState(
    string SourceStatus,
    string LocalOperationalStatus,
    string RemoteSyncStatus,
    string PaymentState,
    string SentState,
    string Watermark
);
