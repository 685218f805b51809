/*
 * Compares a saved source report's account amounts with locally computed account balances and
 * returns a status, an explanation and one row per account code. Compare first checks that report
 * type, period, basis, currency and scope match, and returns an Issue result at the first
 * mismatch. It then keys source rows by account code through sourceAccountCodes and joins them to
 * local accounts by code, ignoring case.
 */
using System.Globalization;

namespace Jalsavo.Application.Reporting;

public static class SourceReportComparison
{
    public static SourceReportComparisonResult Compare(
        StoredSourceReport report, string kind, DateTime? from, DateTime to,
        string basis, string currency, bool unfiltered,
        IReadOnlyList<LocalReportAccount> local,
        IReadOnlyDictionary<string, string> sourceAccountCodes)
    {
        if (report.ParseIssue is not null) return Issue(report.ParseIssue);
        if (report.Kind != kind) return Issue("Choose the same type of report.");
        // Only profit and loss reports also need a matching start date; other kinds are matched on
        // the end date alone, and a missing saved end date never matches.
        if (report.To != to.Date || (kind == "ProfitAndLoss" && report.From != from?.Date))
            return Issue("The saved report period must exactly match the local report period.");
        if (report.Basis is null || !string.Equals(report.Basis, basis, StringComparison.OrdinalIgnoreCase))
            return Issue("The accounting basis is different or was not recorded.");
        if (currency is null || report.Currency is null || !string.Equals(currency, report.Currency, StringComparison.OrdinalIgnoreCase))
            return Issue("The report currencies are different or unknown.");
        if (!unfiltered) return Issue("Clear local report filters before comparing the full saved report.");
        if (report.Scope != "AllAccounts") return Issue("The saved report's account and tracking scope was not recorded.");

        var source = report.Lines.Where(x => x.IsAccountRow).ToArray();
        if (source.Length == 0) return Issue("The source report contains no account rows.");
        var mapped = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var duplicates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var partial = false;
        foreach (var line in source)
        {
            // A row with no account id, no code mapping or no single parseable amount is skipped
            // and marks the comparison partial.
            if (line.AccountId is null || !sourceAccountCodes.TryGetValue(line.AccountId, out var code) || line.Amount is not { } amount)
            { partial = true; continue; }
            // A code seen twice is dropped from the map and remembered, so a third or later
            // occurrence stays excluded rather than being re-added.
            if (duplicates.Contains(code) || !mapped.TryAdd(code, amount)) { partial = true; duplicates.Add(code); mapped.Remove(code); }
        }
        // Rejecting duplicate local codes here also keeps ToDictionary below from throwing on a
        // repeated key.
        if (local.GroupBy(x => x.Code, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
            return Issue("Local account identities are ambiguous.");
        var localMap = local.ToDictionary(x => x.Code, StringComparer.OrdinalIgnoreCase);

        // Source-only codes become rows that use the code as their name, with a local amount of 0
        // and the last flag false.
        var rows = local.Select(x => new ReportComparisonRow(
                x.Code,
                x.Name,
                x.Amount,
                mapped.TryGetValue(x.Code, out var amount) ? amount : null,
                true))
            .Concat(mapped.Where(x => !localMap.ContainsKey(x.Key)).Select(x => new ReportComparisonRow(x.Key, x.Key, 0m, x.Value, false)))
            .OrderBy(x => x.Code, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // A local account with no mapped source amount also makes the comparison partial.
        partial = partial || rows.Any(x => x.Source is null);
        var differenceCount = rows.Count(x => x.Difference is { } d && d != 0m);
        // Partial wins over differences; for example, two differing rows plus one skipped source
        // row still give "Partial comparison".
        var status = partial ? "Partial comparison" : differenceCount <= 0 ? "Account balances match" : $"{differenceCount} {(differenceCount == 1 ? "difference" : "differences")}";
        return new(status,
            partial ? "Some rows lack account identities, have multiple value columns, or have no source counterpart. Only mapped amounts are compared; this is not a full reconciliation."
            : differenceCount > 0 ? "Amounts differ for the same period and basis. Review the transactions and saved source report."
            : "All supplied account rows agree for this period and basis. This does not verify the completeness of the underlying books.", rows);
    }

    /// <summary>
    /// Failed checks return no rows, so callers can tell them apart from a comparison that simply
    /// found no accounts.
    /// </summary>
    internal static SourceReportComparisonResult Issue(string why) => new("Cannot compare", why, []);
}
public sealed record StoredReportLine(string Label, string? AccountId, IReadOnlyList<string> Cells, bool IsAccountRow)
{
    public string Display => string.Join("    ·    ", Cells);
    /// <summary>
    /// An amount exists only when the row has exactly two cells; the second is parsed with the
    /// invariant culture, so "(1,234.50)" gives -1234.50.
    /// </summary>
    public decimal? Amount => Cells.Count == 2 && decimal.TryParse(Cells[1],
        NumberStyles.Number | NumberStyles.AllowParentheses,
        CultureInfo.InvariantCulture, out var value) ? value : null;
}
public sealed record StoredSourceReport(string Id, string Name, string Kind, string Period, DateTime? From, DateTime? To,
    string? Basis, string? Currency, string? BackupReference, DateTime AcceptedAtUtc, string? SourceUpdated,
    IReadOnlyList<StoredReportLine> Lines, string RawXml, string? ParseIssue, string? Scope = null)
{
    public string Description => $"{Name} · {Period} · {Currency ?? "currency unknown"}";
    public string Provenance => $"Saved Xero report · backup {BackupReference} · evidence observed {AcceptedAtUtc:dd MMM yyyy HH:mm} UTC";
    public string BasisDisplay => (Basis ?? "Basis unknown") + " · " + (Currency ?? "Currency unknown");
    public override string ToString() => Description;
}
