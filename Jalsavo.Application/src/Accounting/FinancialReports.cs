/*
 * Immutable records hold the results of the tax, aged-document and ledger-drilldown reports, each
 * tagged with its LedgerReportBasis; none computes anything, so whoever builds them must keep the
 * totals consistent.
 */
using System;
using System.Collections.Generic;

namespace Jalsavo.Application.Accounting;

public sealed record TaxSummaryReport(
    LedgerReportBasis Basis,
    decimal GstCollected,
    decimal GstPaid,
    decimal NetGstPayable,
    IReadOnlyList<FinancialReportRow> Rows);

/// <summary>
/// DueAmount and AgeDays are stored as given; nothing here derives them from the gross, paid,
/// credited or written-off amounts.
/// </summary>
public sealed record AgedDocumentRow(
    Guid DraftId,
    string DocumentType,
    string DocumentNumber,
    string Reference,
    string Status,
    decimal GrossTotal,
    decimal PaidAmount,
    decimal CreditedAmount,
    decimal WrittenOffAmount,
    decimal DueAmount,
    int AgeDays);

public sealed record AgedDocumentsReport(
    LedgerReportBasis Basis,
    string ReportType,
    IReadOnlyList<AgedDocumentRow> Rows,
    decimal TotalDue);

public sealed record LedgerEntryDrilldownReport(
    LedgerReportBasis Basis,
    PostedLedgerEntryRecord Entry,
    string DrilldownType,
    Guid? SourceDraftId,
    string SourceEvidenceState,
    string PostedDocumentState);
