/*
 * Checks a QBO import window against the accounting reports captured in its latest run. The trial
 * balance debits must equal its credits. The general ledger must net to zero. The aged receivables
 * and payables totals must match the summed open balances of the current landed documents. For
 * incremental windows, every captured object must also appear in landed state without going back
 * on its source-updated time. The one-argument Verify builds landed state from the window's own
 * objects and passes it to the two-argument overload. The overall result passes when no check has
 * status Fail, and it names the first check that failed.
 */
using System.Globalization;
using System.Text.Json;
using Jalsavo.Application;

namespace Jalsavo.Import.Qbo;

/// <summary>
/// Holds no instance state, so its methods give the same result for the same input no matter which
/// instance is called.
/// </summary>
public sealed class QboAccountingVerificationService
{
    /// <summary>
    /// The bound is inclusive: 100.00 against 100.01 reconciles, but 100.00 against 100.02 fails.
    /// </summary>
    private static readonly decimal Tolerance = 0.01m;

    /// <summary>
    /// Builds the state list from every capture in every run of the window, not just the newest
    /// ones. Each capture is kept, and only the newest capture of each entity is flagged as
    /// current, so only those count toward subledger totals. Objects without a SourceId are keyed
    /// by their own CaptureId, so each one forms its own group and is always current. Malformed
    /// RawJson makes ReadSourceUpdatedAt throw out of this method, because this path has no catch.
    /// </summary>
    public QboAccountingVerificationResult Verify(QboEvidenceWindowReadResult window)
    {
        // Dated covered-window reads are a transport read model, not an accounting
        // truth layer. For an incremental proof, source-updated revisions and
        // deleted/voided handling must be folded into land-wide latest document
        // state before subledger oracles are evaluated. The runs in a dated window
        // are still required below, which keeps this proof interval-scoped while
        // using global semantic state where required.
        var state = window.Runs
            .SelectMany(run => run.Objects)
            .GroupBy(item => (item.EntityType, SourceId: item.SourceId ?? item.CaptureId.ToString("D")))
            .SelectMany(group =>
            {
                // OrderBy is a stable sort, so when two captures share a CapturedAtUtc, the one
                // that appears later in run order is chosen as latest.
                var latest = group
                    .OrderBy(item => item.CapturedAtUtc)
                    .Last();
                // Current status is decided by CaptureId, so duplicate entries with the same
                // CaptureId would all be flagged current.
                return group.Select(item => (Item: item, IsCurrent: item.CaptureId == latest.CaptureId));
            })
            .Select(entry => new QboAccountingStateObject(
                entry.Item.EntityType,
                entry.Item.SourceId ?? entry.Item.CaptureId.ToString("D"),
                entry.Item.RawJson,
                entry.Item.CapturedAtUtc.UtcDateTime,
                ReadSourceUpdatedAt(entry.Item.RawJson),
                entry.Item.ContentSha256,
                entry.IsCurrent))
            .ToArray();
        // The state built here includes every window object, so in the snapshot check the presence
        // test always matches and only the frontier test can fail.
        return Verify(window, state);
    }

    public QboAccountingVerificationResult Verify(
        QboEvidenceWindowReadResult window,
        IReadOnlyList<QboAccountingStateObject> state)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(state);
        // Returning early avoids indexing Runs[^1] on an empty list; the single pass check keeps
        // the result shape the same.
        if (window.Runs.Count == 0)
        {
            return new(true, null, [
                new QboAccountingCheckResult(
                    "emptyIncrement",
                    "Pass",
                    "The verified incremental window contains no new accepted runs.")
            ]);
        }

        // Only the last run supplies report evidence; earlier runs affect only the snapshot check
        // and, through state, the subledger totals.
        var run = window.Runs[^1];
        // Every check is always run, with no short-circuit. The order of this list decides which
        // failure is reported as the first.
        var checks = new List<QboAccountingCheckResult>
        {
            VerifyTrialBalance(run),
            VerifyGeneralLedger(run),
            VerifySubledgerControl(
                run,
                state,
                "AgedReceivables",
                "accountsReceivable",
                ReceivableDocumentBalance),
            VerifySubledgerControl(
                run,
                state,
                "AgedPayables",
                "accountsPayable",
                PayableDocumentBalance),
            VerifySnapshotMovement(window, state)
        };
        // NotApplicable counts as success; only the status Fail makes the overall result fail.
        var firstFailure = checks.FirstOrDefault(
            check => check.Status == "Fail");
        return new(firstFailure is null, firstFailure?.Name, checks);
    }

    /// <summary>
    /// Needs the report's stream to be marked captured, a matching raw report object and a Total
    /// column, in that order. The document side is summed from state rather than from the run's
    /// objects.
    /// </summary>
    private static QboAccountingCheckResult VerifySubledgerControl(
        QboEvidenceRunReadResult run,
        IReadOnlyList<QboAccountingStateObject> state,
        string reportName,
        string checkName,
        Func<QboAccountingStateObject, decimal> documentBalance)
    {
        if (!StreamCaptured(run, $"Report:{reportName}"))
        {
            return new(
                checkName,
                "Fail",
                $"The latest QBO run has no captured {reportName} control report.");
        }

        var report = FindReport(run, reportName);
        if (report is null)
        {
            return new(
                checkName,
                "Fail",
                $"The {reportName} stream has no matching raw report evidence.");
        }

        try
        {
            using var doc = JsonDocument.Parse(report.RawJson);
            var columns = ReadColumns(doc.RootElement);
            // The sum is computed before the column lookup because the no-data branch also needs
            // it. Entity types that the balance function does not handle add 0.
            var total = state.Where(item => item.IsCurrent).Sum(documentBalance);
            // The match is a case-insensitive substring, so the first column whose title contains
            // "Total" is used.
            var totalIndex = FindColumn(columns, "Total");
            if (totalIndex < 0)
            {
                // Intuit reports the canonical no-data explanation in the header
                // while the emitted row set may be absent instead of zero.
                if (HasNoReportData(doc.RootElement) &&
                    Math.Abs(total) <= Tolerance)
                {
                    return new(
                        checkName,
                        "Pass",
                        $"{reportName} explicitly reports no data and the current document balance is {total:N2}.");
                }

                return new(
                    checkName,
                    "Fail",
                    $"The {reportName} report has no total column.");
            }

            // A dated incremental window contains mutations, ordinarily not full
            // aged-report state, so the proof uses the landed temporal state that
            // the same import transaction has durably recorded.

            var reported = ReadGrandTotal(doc.RootElement, totalIndex);
            // A positive difference means the documents exceed the report. For example, 1,250.00
            // against 1,249.50 gives 0.50, which is above Tolerance and fails.
            var difference = total - reported;
            if (Math.Abs(difference) <= Tolerance)
            {
                return new(
                    checkName,
                    "Pass",
                    $"Document balance {total:N2} reconciles to {reportName} total {reported:N2}.");
            }

            return new(
                checkName,
                "Fail",
                $"Document balance {total:N2} differs from {reportName} total {reported:N2} by {difference:N2}.");
        }
        catch (Exception exception)
            when (exception is JsonException or FormatException or InvalidOperationException)
        {
            // Only JSON, format and invalid-operation errors become a Fail result; any other
            // exception still propagates to the caller.
            return new(
                checkName,
                "Fail",
                $"The {reportName} control could not be interpreted: {exception.Message}");
        }
    }

    /// <summary>
    /// Applies only when ExportMode is exactly "IncrementalSince"; any other mode gives
    /// NotApplicable. Each window object must have a landed entry with the same entity type
    /// (ignoring case), id and hash. The method stops and fails at the first object that breaks a
    /// rule. A window with no objects passes with a count of 0.
    /// </summary>
    private static QboAccountingCheckResult VerifySnapshotMovement(
        QboEvidenceWindowReadResult window,
        IReadOnlyList<QboAccountingStateObject> state)
    {
        if (window.ExportMode != "IncrementalSince")
        {
            return new(
                "snapshotMovement",
                "NotApplicable",
                "A full baseline has no prior accepted window movement to compare.");
        }

        var objects = window.Runs.SelectMany(run => run.Objects).ToArray();
        foreach (var item in objects)
        {
            // Uses the same id fallback as the state builder, so objects without a SourceId are
            // matched by their CaptureId text.
            var entityId = item.SourceId ?? item.CaptureId.ToString("D");
            var landed = state.Where(
                candidate => string.Equals(candidate.EntityType, item.EntityType, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(candidate.EntityId, entityId, StringComparison.Ordinal))
                .ToArray();
            // Hashes are compared ignoring case, so upper-case and lower-case hex forms of the
            // same digest match.
            var current = landed.Any(candidate => string.Equals(
                candidate.PayloadHash,
                item.ContentSha256,
                StringComparison.OrdinalIgnoreCase));
            if (!current)
            {
                return new(
                    "snapshotMovement",
                    "Fail",
                    $"Incremental {item.EntityType}/{entityId} is absent from landed temporal evidence.");
            }

            var incomingUpdated = ReadSourceUpdatedAt(item.RawJson);
            // Fails when some landed revision of this entity is newer by source time than this
            // object, unless a later capture in the window carries that newer revision's hash. For
            // example, an object updated at 10:00 and a landed revision updated at 10:05 pass only
            // if a later window capture has the 10:05 hash. Landed entries without a timestamp
            // never trigger this, because comparing with null is false.
            if (incomingUpdated is not null &&
                landed.Any(candidate => candidate.SourceUpdatedAtUtc > incomingUpdated
                    && !objects.Any(later => later.CapturedAtUtc > item.CapturedAtUtc
                        && string.Equals(later.ContentSha256, candidate.PayloadHash, StringComparison.OrdinalIgnoreCase))))
            {
                return new(
                    "snapshotMovement",
                    "Fail",
                    $"Incremental {item.EntityType}/{entityId} regresses its source-updated frontier.");
            }
        }

        return new(
            "snapshotMovement",
            "Pass",
            $"{objects.Length:N0} incremental object(s) match landed temporal evidence without source revision regression.");
    }

    /// <summary>
    /// Invoices add their open Balance. Credit memos subtract RemainingCredit, or Balance if that
    /// is absent. Payments subtract unapplied cash. Every other type adds nothing.
    /// </summary>
    private static decimal ReceivableDocumentBalance(QboAccountingStateObject item) =>
        item.EntityType switch
        {
            "Invoice" => ReadMoney(item.RawJson, "Balance"),
            "CreditMemo" => -ReadMoney(item.RawJson, "RemainingCredit", "Balance"),
            "Payment" => -ReadMoney(item.RawJson, "UnappliedAmt"),
            _ => 0m
        };

    /// <summary>
    /// VendorCredit tries Balance before RemainingCredit, the reverse of CreditMemo. Only bills and
    /// vendor credits affect the payables total.
    /// </summary>
    private static decimal PayableDocumentBalance(QboAccountingStateObject item) =>
        item.EntityType switch
        {
            "Bill" => ReadMoney(item.RawJson, "Balance"),
            "VendorCredit" => -ReadMoney(item.RawJson, "Balance", "RemainingCredit"),
            _ => 0m
        };

    /// <summary>
    /// Unlike the subledger checks, a no-data header passes here without any balance condition, but
    /// only when the debit or credit column is missing.
    /// </summary>
    private static QboAccountingCheckResult VerifyTrialBalance(QboEvidenceRunReadResult run)
    {
        if (!StreamCaptured(run, "Report:TrialBalance"))
        {
            return new(
                "trialBalance",
                "Fail",
                "The latest QBO run has no captured Trial Balance oracle.");
        }

        var report = FindReport(run, "TrialBalance");
        if (report is null)
        {
            return new(
                "trialBalance",
                "Fail",
                "The Trial Balance stream has no matching raw report evidence.");
        }

        try
        {
            using var doc = JsonDocument.Parse(report.RawJson);
            var columns = ReadColumns(doc.RootElement);
            var debitIndex = FindColumn(columns, "Debit");
            var creditIndex = FindColumn(columns, "Credit");
            if (debitIndex < 0 || creditIndex < 0)
            {
                if (HasNoReportData(doc.RootElement))
                {
                    return new(
                        "trialBalance",
                        "Pass",
                        "Trial Balance explicitly reports no accounting data for the selected period.");
                }

                return new(
                    "trialBalance",
                    "Fail",
                    "The Trial Balance does not expose debit and credit columns.");
            }

            // Only rows that have ColData are summed. Section summaries sit under a separate
            // Summary property, so subtotals are not counted twice.
            var rows = ReadDataRows(doc.RootElement).ToArray();
            var debits = rows.Sum(row => ReadDecimal(row, debitIndex));
            var credits = rows.Sum(row => ReadDecimal(row, creditIndex));
            return Math.Abs(debits - credits) <= Tolerance
                ? new(
                    "trialBalance",
                    "Pass",
                    $"Trial Balance debits {debits:N2} equal credits {credits:N2}.")
                : new(
                    "trialBalance",
                    "Fail",
                    $"Trial Balance debits {debits:N2} do not equal credits {credits:N2}.");
        }
        catch (Exception exception)
            when (exception is JsonException or FormatException or InvalidOperationException)
        {
            return new(
                "trialBalance",
                "Fail",
                $"The Trial Balance could not be interpreted: {exception.Message}");
        }
    }

    /// <summary>
    /// Uses the ledger report chosen by CapturedGeneralLedgerReportName. It prefers separate debit
    /// and credit columns and falls back to one signed amount column.
    /// </summary>
    private static QboAccountingCheckResult VerifyGeneralLedger(QboEvidenceRunReadResult run)
    {
        var reportName = CapturedGeneralLedgerReportName(run);
        if (reportName is null)
        {
            return new(
                "generalLedgerDetail",
                "Fail",
                "The latest QBO run has no captured General Ledger evidence.");
        }

        var report = FindReport(run, reportName);
        if (report is null)
        {
            return new(
                "generalLedgerDetail",
                "Fail",
                "The General Ledger stream has no matching raw report evidence.");
        }

        try
        {
            using var doc = JsonDocument.Parse(report.RawJson);
            var columns = ReadColumns(doc.RootElement);
            var debitIndex = FindColumn(columns, "Debit");
            var creditIndex = FindColumn(columns, "Credit");
            var amountIndex = FindColumn(columns, "Amount");
            var rows = ReadDataRows(doc.RootElement).ToArray();
            // This runs before the column lookup, so a report with no data rows passes whatever
            // its columns are.
            if (rows.Length == 0)
            {
                return new(
                    "generalLedgerDetail",
                    "Pass",
                    "General Ledger is structurally valid and contains no period activity.");
            }

            decimal imbalance;
            string operationsDescription;
            // When a report has both kinds of column, the debit and credit columns win. For
            // example, 500.00 debits against 499.99 credits leaves 0.01 and passes.
            if (debitIndex >= 0 && creditIndex >= 0)
            {
                var debits = rows.Sum(row => ReadDecimal(row, debitIndex));
                var credits = rows.Sum(row => ReadDecimal(row, creditIndex));
                imbalance = debits - credits;
                operationsDescription = $"General Ledger debits {debits:N2} and credits {credits:N2}";
            }
            else if (amountIndex >= 0)
            {
                // Some subscriptions export a signed amount rather than separate
                // debit and credit presentation columns. The signed rows must
                // still net to the zero imbalance representation.
                var amount = rows.Sum(row => ReadDecimal(row, amountIndex));
                imbalance = amount;
                operationsDescription = $"General Ledger signed amount total {amount:N2}";
            }
            else
            {
                return new(
                    "generalLedgerDetail",
                    "Fail",
                    "General Ledger exposes neither debit/credit nor signed amount columns.");
            }

            return Math.Abs(imbalance) <= Tolerance
                ? new(
                    "generalLedgerDetail",
                    "Pass",
                    $"{operationsDescription} reconcile within {Tolerance:N2}.")
                : new(
                    "generalLedgerDetail",
                    "Fail",
                    $"{operationsDescription} do not reconcile; imbalance {imbalance:N2}.");
        }
        catch (Exception exception)
            when (exception is JsonException or FormatException or InvalidOperationException)
        {
            return new(
                "generalLedgerDetail",
                "Fail",
                $"General Ledger could not be interpreted: {exception.Message}");
        }
    }

    private static string? CapturedGeneralLedgerReportName(QboEvidenceRunReadResult run)
    {
        // QBO distinguishes the aggregated General Ledger from the row-level
        // General Ledger Detail report. Evidence from older landed runs therefore
        // keeps its original intrinsic balance oracle without ambiguously relabelling
        // broad regenerated proofs as detail coverage.
        if (StreamCaptured(run, "Report:GeneralLedger"))
        {
            return "GeneralLedger";
        }

        return StreamCaptured(run, "Report:GeneralLedgerDetail")
            ? "GeneralLedgerDetail"
            : null;
    }

    /// <summary>
    /// Stream names and the captured status are both compared ignoring case. A stream in any other
    /// status counts as not captured.
    /// </summary>
    private static bool StreamCaptured(QboEvidenceRunReadResult run, string streamName) =>
        run.Streams.Any(stream =>
            string.Equals(stream.StreamName, streamName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(stream.Status, "captured", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matches by SourceId or by the "Report:" stream name. LastOrDefault means the last matching
    /// object in the run wins.
    /// </summary>
    private static QboEvidenceObject? FindReport(
        QboEvidenceRunReadResult run,
        string reportName) =>
        run.Objects.LastOrDefault(
            item => string.Equals(
                item.SourceId,
                reportName,
                StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    item.StreamName,
                    $"Report:{reportName}",
                    StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// GetProperty throws when Columns or Column is absent. Each title falls back to ColType and
    /// then to an empty string, so positions stay aligned with the ColData cells.
    /// </summary>
    private static IReadOnlyList<string> ReadColumns(JsonElement root)
    {
        var reportColumns = root.GetProperty("Columns").GetProperty("Column");
        return reportColumns.EnumerateArray()
            .Select(column => ReadString(column, "ColTitle")
                ?? ReadString(column, "ColType")
                ?? string.Empty)
            .ToArray();
    }

    /// <summary>
    /// Returns the first column whose title contains the name, or -1. For example, in ["Account",
    /// "Debit", "Credit"] the name "Debit" gives 1. Empty titles never match a non-empty name.
    /// </summary>
    private static int FindColumn(IReadOnlyList<string> columns, string name)
    {
        for (var index = 0; index < columns.Count; index++)
        {
            if (columns[index].Contains(name, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// A report without Rows.Row yields nothing. Rows are yielded lazily as cell arrays, so callers
    /// call ToArray before summing more than once.
    /// </summary>
    private static IEnumerable<JsonElement[]> ReadDataRows(JsonElement root)
    {
        if (!root.TryGetProperty("Rows", out var rows) ||
            !rows.TryGetProperty("Row", out var rowElement))
        {
            yield break;
        }

        foreach (var row in WalkRows(rowElement))
        {
            if (row.TryGetProperty("ColData", out var cells) &&
                cells.ValueKind == JsonValueKind.Array)
            {
                yield return cells.EnumerateArray().ToArray();
            }
        }
    }

    private static decimal ReadGrandTotal(JsonElement root, int totalIndex)
    {
        // A source total is authoritative. The detail-row fallback below preserves
        // compatibility for copied fixtures and reduced reports that expose only line
        // rows; it must not double-count a report that already supplies its grand
        // totals literally.
        if (!root.TryGetProperty("Rows", out var rows) ||
            !rows.TryGetProperty("Row", out var rowElement))
        {
            // The subledger check catches this as an invalid-operation error and turns it into a
            // Fail.
            throw new InvalidOperationException("The report contains no rows.");
        }

        // Collects Summary cells from rows at every depth. The last one, from the last summary row
        // in the depth-first walk, is taken as the grand total.
        var summaryRows = WalkRows(rowElement)
            .Where(row => row.TryGetProperty("Summary", out _))
            .Select(row => row.GetProperty("Summary"))
            .Where(summary => summary.TryGetProperty("ColData", out _))
            .Select(summary => summary.GetProperty("ColData").EnumerateArray().ToArray())
            .ToArray();
        if (summaryRows.Length > 0)
        {
            return ReadDecimal(summaryRows[^1], totalIndex);
        }

        var dataRows = ReadDataRows(root).ToArray();
        // Used only when there are no summary rows. It sums the Total column over the detail rows
        // and gives 0 when there are none.
        return dataRows.Length == 0 ? 0m : dataRows.Sum(row => ReadDecimal(row, totalIndex));
    }

    /// <summary>
    /// Walks depth-first, each parent before its nested rows. A value that is not an array gives no
    /// rows.
    /// </summary>
    private static IEnumerable<JsonElement> WalkRows(JsonElement rows)
    {
        if (rows.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var row in rows.EnumerateArray())
        {
            yield return row;
            if (row.TryGetProperty("Rows", out var nested) &&
                nested.TryGetProperty("Row", out var nestedRows))
            {
                foreach (var child in WalkRows(nestedRows))
                {
                    yield return child;
                }
            }
        }
    }

    /// <summary>
    /// An index past the end of the row, a missing value, a non-string value or a blank value all
    /// count as 0, so short rows do not fail a check.
    /// </summary>
    private static decimal ReadDecimal(IReadOnlyList<JsonElement> cells, int index)
    {
        if (index >= cells.Count)
        {
            return 0m;
        }

        var raw = ReadString(cells[index], "value");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return 0m;
        }

        // Turns accounting notation into a signed number: "(1,234.50)" becomes "-1234.50", which
        // parses to -1234.50.
        raw = raw.Replace(",", string.Empty, StringComparison.Ordinal)
            .Replace("(", "-", StringComparison.Ordinal)
            .Replace(")", string.Empty, StringComparison.Ordinal);
        // Text that still does not parse throws a FormatException, which each check turns into a
        // Fail.
        return decimal.TryParse(
            raw,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out var parsed)
            ? parsed
            : throw new FormatException($"'{raw}' is not a report amount.");
    }

    /// <summary>
    /// Returns null for numbers and other non-string kinds, so numeric cell values are read as
    /// missing.
    /// </summary>
    private static string? ReadString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// True only when the Header.Option array holds an entry named NoReportData with value "true",
    /// both ignoring case.
    /// </summary>
    private static bool HasNoReportData(JsonElement root)
    {
        if (!root.TryGetProperty("Header", out var header) ||
            !header.TryGetProperty("Option", out var options) ||
            options.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        return options.EnumerateArray().Any(
            option => string.Equals(
                ReadString(option, "Name"),
                "NoReportData",
                StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    ReadString(option, "Value"),
                    "true",
                    StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Tries the names in order, and the first property that is a number or a parseable string
    /// wins. A property that is present but cannot be parsed is skipped. For example,
    /// RemainingCredit 40 with Balance 55 gives 40, so the credit memo adds -40.
    /// </summary>
    private static decimal ReadMoney(string rawJson, params string[] names)
    {
        using var doc = JsonDocument.Parse(rawJson);
        foreach (var name in names)
        {
            if (!doc.RootElement.TryGetProperty(name, out var element))
            {
                continue;
            }

            if (element.ValueKind == JsonValueKind.Number &&
                element.TryGetDecimal(out var exact))
            {
                return exact;
            }

            if (element.ValueKind == JsonValueKind.String &&
                decimal.TryParse(
                    element.GetString(),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var parsed))
            {
                return parsed;
            }
        }

        return 0m;
    }

    /// <summary>
    /// Reads MetaData.LastUpdatedTime. A timestamp without an offset is taken as UTC. A missing or
    /// unparseable value gives null, which the frontier test ignores.
    /// </summary>
    private static DateTime? ReadSourceUpdatedAt(string rawJson)
    {
        using var doc = JsonDocument.Parse(rawJson);
        return doc.RootElement.TryGetProperty("MetaData", out var metadata)
            && metadata.TryGetProperty("LastUpdatedTime", out var updated)
            && updated.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(
                updated.GetString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var value)
                ? value.UtcDateTime
                : null;
    }
}
