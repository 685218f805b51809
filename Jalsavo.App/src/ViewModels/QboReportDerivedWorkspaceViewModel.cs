/*
 * Turns captured QuickBooks Online report evidence into report-harness models for a fixed set of
 * report routes. SetDialect or Load decides whether the company counts as QBO and which evidence
 * and attestations are held. SetDialect clears both lists, so Load must follow it before any data
 * appears. TryBuild maps a route to a report name and picks the last matching evidence item. It
 * then builds either a table of captured rows or a "not captured" model, and it returns false only
 * for non-QBO companies or unknown routes. Rows are carried as text cells, and every numeric field
 * of the row model is set to zero.
 */
using Jalsavo.Application.SourceEvidence;
using Jalsavo.Domain.Integration;
using System.Globalization;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Report-derived integrity surfaces backed by accepted GardeVo/QBO evidence. Reports are exact captured rows,
/// not a synthetic journal substitute.
/// </summary>
public sealed class QboReportDerivedWorkspaceViewModel
{
    private bool _isQboCompany;
    private IReadOnlyList<CanonicalSourceReportEvidence> _reports = Array.Empty<CanonicalSourceReportEvidence>();
    private IReadOnlyList<CanonicalSourceVerificationAttestation> _attestations = Array.Empty<CanonicalSourceVerificationAttestation>();

    public void SetDialect(JalsavoSourceDialect dialect)
    {
        // Any dialect other than QuickBooksOnline disables TryBuild. Clearing the lists drops
        // evidence left from a previous company.
        _isQboCompany = dialect == JalsavoSourceDialect.QuickBooksOnline;
        _reports = Array.Empty<CanonicalSourceReportEvidence>();
        _attestations = Array.Empty<CanonicalSourceVerificationAttestation>();
    }

    public void Load(CanonicalSourceEvidenceProjection projection)
    {
        ArgumentNullException.ThrowIfNull(projection);
        // Loading evidence always marks the company as QBO, whatever dialect was set before.
        _isQboCompany = true;
        _reports = projection.Reports;
        _attestations = projection.VerificationAttestations;
    }

    internal bool TryBuild(string route, out SimpleReportHarnessModel? report)
    {
        if (!_isQboCompany || !TryReportName(route, out var reportName, out var title, out var harness))
        {
            report = null;
            return false;
        }

        // With LastOrDefault, the latest match in list order wins when several captures match. The
        // first attestation is used for every report, not one matched to this report.
        var evidence = _reports.LastOrDefault(item => ReportNamesMatch(item, reportName));
        // A known route with no matching evidence still returns true, so a known route on a QBO
        // company always yields a model.
        report = evidence is null ? Missing(title, harness, reportName) : Build(title, harness, evidence, _attestations.FirstOrDefault());
        return true;
    }

    private static SimpleReportHarnessModel Build(
        string title,
        string harness,
        CanonicalSourceReportEvidence evidence,
        CanonicalSourceVerificationAttestation? attestation)
    {
        // The table has at most nine columns, matching the nine cell slots. When the evidence has
        // no columns, a single placeholder header is used.
        var columns = evidence.Columns.Take(9).ToArray();
        if (columns.Length == 0)
        {
            columns = new[] { "Report row" };
        }

        var rows = evidence.Rows.Select(row =>
        {
            // Values are padded with empty strings and cut to nine, so values[0] to values[8] are
            // always in range. For example, three values become those three followed by six
            // blanks.
            var values = row.Values.Concat(Enumerable.Repeat(string.Empty, 9)).Take(9).ToArray();
            // The row label is the first non-blank value, else the group path, else a fixed
            // placeholder. The group-path column falls back to that same label.
            var identifier = values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? row.GroupPath ?? "Report row";
            return new ReportHarnessTableRowViewModel(
                row.RowIdentity,
                identifier,
                row.GroupPath ?? identifier,
                0m,
                0m,
                0m,
                0m,
                1,
                0m,
                evidence.EndPeriod?.ToDateTime(TimeOnly.MinValue),
                "SourceDocument",
                "Evidence")
            {
                Cell1 = values[0],
                Cell2 = values[1],
                Cell3 = values[2],
                Cell4 = values[3],
                Cell5 = values[4],
                Cell6 = values[5],
                Cell7 = values[6],
                Cell8 = values[7],
                Cell9 = values[8],
                PrimaryActionLabel = "Source report",
                SecondaryActionLabel = "Evidence"
            };
        }).ToArray();

        // Either end of the period may be missing. For example, evidence with only an end date
        // reads "start not declared to" followed by that date in dd MMM yyyy form.
        var period = evidence.StartPeriod is null && evidence.EndPeriod is null
            ? "Period not declared by source report"
            : $"{evidence.StartPeriod?.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) ?? "start not declared"} to {evidence.EndPeriod?.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) ?? "end not declared"}";
        return new SimpleReportHarnessModel(
            title,
            $"Reports > QuickBooks > {title}",
            $"Report-derived evidence · QuickBooks {DisplayName(evidence.ReportName)}. {period}. " +
            $"Accepted-window verification: {attestation?.Status ?? "attestation unavailable"}. " +
            "Captured report rows are shown as supplied; they are not synthetic journal lines.",
            harness,
            new[]
            {
                new ReportHarnessKpiCardViewModel("Evidence basis", "Report-derived", "QuickBooks captured report"),
                new ReportHarnessKpiCardViewModel("Verification", attestation?.Status ?? "Unavailable", VerificationNote(attestation)),
                new ReportHarnessKpiCardViewModel("Accounting basis", evidence.AccountingBasis ?? "Not declared", "Source report header"),
                new ReportHarnessKpiCardViewModel("Rows", rows.Length.ToString("N0", CultureInfo.InvariantCulture), "Detail and summary rows")
            },
            columns,
            rows,
            $"Source: GardeVo/QBO · captured {evidence.Provenance.CapturedAtUtc:O} · payload {evidence.Provenance.PayloadHash}. {VerificationDetail(attestation)} No journal-line fidelity is implied.");
    }

    /// <summary>
    /// Used when the route is known but no evidence matches. The model has one status card, one
    /// header and no rows.
    /// </summary>
    private static SimpleReportHarnessModel Missing(string title, string harness, string reportName) =>
        new(
            title,
            $"Reports > QuickBooks > {title}",
            $"QuickBooks {DisplayName(reportName)} was not captured in the accepted evidence window. Jalsavo will not substitute local or synthetic journal data.",
            harness,
            new[] { new ReportHarnessKpiCardViewModel("Evidence status", "Not captured", "Accepted QBO evidence only") },
            new[] { "Report status" },
            Array.Empty<ReportHarnessTableRowViewModel>(),
            "No report-derived evidence is available for this route.");

    /// <summary>
    /// Account Transactions and General Ledger both map to GeneralLedger evidence. Any other route
    /// yields empty strings and so returns false.
    /// </summary>
    private static bool TryReportName(string route, out string reportName, out string title, out string harness)
    {
        (reportName, title, harness) = route switch
        {
            "Reports:Profit & Loss" => ("ProfitAndLoss", "Profit & Loss", "FINANCIAL_STATEMENT"),
            "Reports:Balance Sheet" => ("BalanceSheet", "Balance Sheet", "FINANCIAL_STATEMENT"),
            "Reports:Trial Balance" => ("TrialBalance", "Trial Balance", "FINANCIAL_STATEMENT"),
            "Reports:General Ledger" => ("GeneralLedger", "General Ledger", "ACTIVITY"),
            "Reports:Account Transactions" => ("GeneralLedger", "Account Transactions", "ACTIVITY"),
            _ => (string.Empty, string.Empty, string.Empty)
        };
        return !string.IsNullOrWhiteSpace(reportName);
    }

    /// <summary>
    /// Names outside this list are shown unchanged.
    /// </summary>
    private static string DisplayName(string name) => name switch
    {
        "GeneralLedger" or "GeneralLedgerDetail" => "General Ledger",
        "TrialBalance" => "Trial Balance",
        "ProfitAndLoss" => "Profit and Loss",
        "BalanceSheet" => "Balance Sheet",
        _ => name
    };

    /// <summary>
    /// Counts only checks whose status equals "Pass" exactly, compared ordinally and
    /// case-sensitively.
    /// </summary>
    private static string VerificationNote(CanonicalSourceVerificationAttestation? attestation) => attestation is null
        ? "No accepted-window attestation was loaded"
        : $"{attestation.Checks.Count(check => check.Status == "Pass"):N0} checks passed at {attestation.VerifiedAtUtc:O}";

    private static string VerificationDetail(CanonicalSourceVerificationAttestation? attestation)
    {
        if (attestation is null)
        {
            return "Accepted-window attestation unavailable.";
        }
        // Only the trial-balance and general-ledger checks are listed. If none are present, the
        // text ends with an empty list after the colon.
        var checks = attestation.Checks
            .Where(check => check.Name is "trialBalance" or "generalLedger" or "generalLedgerDetail")
            .Select(check => $"{check.Name}: {check.Status} ({check.Detail})");
        return $"Accounting attestation {attestation.Status}: {string.Join("; ", checks)}.";
    }

    /// <summary>
    /// A match is by report name or by provenance source id, ignoring case. A GeneralLedger request
    /// also accepts GeneralLedgerDetail evidence.
    /// </summary>
    private static bool ReportNamesMatch(CanonicalSourceReportEvidence evidence, string reportName)
    {
        if (string.Equals(evidence.ReportName, reportName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(evidence.Provenance.SourceId, reportName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return string.Equals(reportName, "GeneralLedger", StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(evidence.ReportName, "GeneralLedgerDetail", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(evidence.Provenance.SourceId, "GeneralLedgerDetail", StringComparison.OrdinalIgnoreCase));
    }
}
