/*
 * Immutable records describe one report: provenance, name, accounting basis, optional start and
 * end periods, currency, column names and its rows.
 */
using System;
using System.Collections.Generic;

namespace Jalsavo.Application.SourceEvidence;

public sealed record CanonicalSourceReportEvidence(
    CanonicalSourceProvenance Provenance,
    string ReportName,
    string AccountingBasis,
    DateOnly? StartPeriod,
    DateOnly? EndPeriod,
    string CurrencyCode,
    IReadOnlyList<string> Columns,
    IReadOnlyList<CanonicalSourceReportRow> Rows);

/// <summary>
/// Each row carries an identity, a group path, a summary flag and its values as strings.
/// </summary>
public sealed record CanonicalSourceReportRow(
    string RowIdentity,
    string GroupPath,
    bool IsSummary,
    IReadOnlyList<string> Values);
