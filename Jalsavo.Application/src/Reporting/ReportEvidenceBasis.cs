/*
 * Builds the one-line basis footer for reports, either an evidence-based projection naming its
 * period, evidence frontier and included and excluded layers, or a captured provider report, and
 * defines records comparing local account amounts with source report figures.
 */
namespace Jalsavo.Application.Reporting;

/// <summary>
/// Small pure vocabulary for report evidence so every renderer does not
/// hand-assemble equivalent footer wording.
/// </summary>
public static class ReportEvidenceBasis
{
    public static string EvidenceProjection(
        string period,
        string generatedAt,
        ReportEvidenceFrontier frontier,
        string includedLayers,
        string excludedLayers)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(period);
        ArgumentException.ThrowIfNullOrWhiteSpace(generatedAt);
        ArgumentNullException.ThrowIfNull(frontier);

        // The acceptance suffix is appended only when the frontier carries a timestamp, formatted
        // as year-month-day hour:minute with a literal UTC; otherwise the frontier reference
        // stands alone.
        var acceptedAt = frontier.AcceptedAtUtc is { } at
            ? $", accepted {at:yyyy-MM-dd HH:mm 'UTC'}"
            : string.Empty;

        return $"Report basis: Evidence-based projection. {period}. Generated {generatedAt}. " +
               $"Evidence frontier: {frontier.Reference}{acceptedAt}. Included: {includedLayers}. " +
               $"Excluded: {excludedLayers}. This is not a captured historical provider report.";
    }

    public static string CapturedProviderReport(string generatedAt, string providerEvidence) =>
        "Report basis: Captured provider report. Generated " + generatedAt + ". " + providerEvidence;
}

public sealed record LocalReportAccount(string Code, string Name, decimal Amount);

public sealed record ReportComparisonRow(
    string Code,
    string Name,
    decimal Local,
    decimal? Source,
    bool HasLocal = true)
{
    /// <summary>
    /// Local minus source, null when the source is unmapped; for example Local 120 and Source 100
    /// give 20.
    /// </summary>
    public decimal? Difference => Source is null ? null : Local - Source.Value;

    public string LocalDisplay => Local.ToString("N2");

    /// <summary>
    /// Unmapped source amounts show as Not mapped, and their difference as a dash.
    /// </summary>
    public string SourceDisplay => Source?.ToString("N2") ?? "Not mapped";

    public string DifferenceDisplay => Difference?.ToString("N2") ?? "—";
}

public sealed record SourceReportComparisonResult(
    string Status,
    string Explanation,
    IReadOnlyList<ReportComparisonRow> Rows);
