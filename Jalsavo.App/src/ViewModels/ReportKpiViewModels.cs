/*
 * Immutable records carrying report data: per-invoice sales amounts, plus labelled KPI cards and
 * column headers.
 */
using System;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Internal, so only this assembly builds these per-invoice rows.
/// </summary>
internal sealed record SalesByCustomerInvoiceProjection(
    InvoiceSourceDocumentViewModel Invoice,
    string ContactReference,
    DateTime InvoiceDate,
    decimal Total,
    decimal Paid,
    decimal Due);

public sealed record ReportHarnessKpiCardViewModel(string Label, string Value, string Note);

public sealed record ReportHarnessColumnViewModel(string Label);
