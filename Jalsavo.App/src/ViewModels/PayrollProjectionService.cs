/*
 * Turns the company file's payroll snapshots into rows for each payroll section. Every snapshot
 * payload is parsed into a source record, and unreadable ones are dropped. The records go into an
 * otherwise empty import result, and the demo payroll row builder runs once per surface with that
 * surface's source sections and prefix. Each built row is copied into a PayrollProjectionRow. The
 * method is an iterator, so the snapshots are parsed when the result is first enumerated, and
 * again on each new enumeration.
 */
using System.Text.Json;
using Jalsavo.Application.Payroll;
using Jalsavo.Import.GardeVo;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Projects the company file's payroll entity snapshots into rows per payroll section, through the
/// same row builders the demo workspace uses for the backup XML. Each snapshot's payload JSON
/// carries the imported record's SectionName, SourceKey, GardeVoId and RawXml; sections with no
/// snapshots yield no rows.
/// </summary>
public sealed class PayrollProjectionService
{
    /// <summary>
    /// Thirteen surfaces, one per section key. A surface can draw on several source sections, such
    /// as Next Pay Day from calendars and pay runs.
    /// </summary>
    private static readonly (string SectionKey, string[] Sections, string Prefix)[] Surfaces =
    [
        ("Payroll:Employees", ["PayrollEmployees", "Employees"], "PAYEMP"),
        ("Payroll:Bank Accounts", ["PayrollEmployeeBankAccounts"], "PAYBANK"),
        ("Payroll:Salary & Wages", ["PayrollSalaryAndWages"], "PAYWAGE"),
        ("Payroll:Leave Applications", ["PayrollLeaveApplications"], "PAYLEAVE"),
        ("Payroll:Pay Runs", ["PayrollPayRuns"], "PAYRUN"),
        ("Payroll:Payslips", ["PayrollPayslips"], "PAYSLIP"),
        ("Payroll:Pay Templates", ["PayrollPayTemplates"], "PAYTPL"),
        ("Payroll:Pay Items", ["PayrollPayItems"], "PAYITEM"),
        ("Payroll:Next Pay Day", ["PayrollCalendars", "PayrollPayRuns"], "PAYNEXT"),
        ("Payroll:Timesheets", ["PayrollTimesheets", "PayrollTimesheetLines"], "PAYTIME"),
        ("Payroll:Calendars", ["PayrollCalendars"], "PAYCAL"),
        ("Payroll:Super Funds", ["PayrollSuperFunds", "PayrollPayTemplates", "PayrollEmployees"], "PAYSUPER"),
        ("Payroll:Payroll Settings", ["PayrollSettings", "PayrollCalendars", "PayrollPayItems"], "PAYSET")
    ];

    public IEnumerable<(string SectionKey, IReadOnlyList<PayrollProjectionRow> Rows)> ProjectRows(IReadOnlyList<PayrollEntitySnapshot> snapshots)
    {
        // Every surface shares one result holding all readable snapshots, and the builder picks
        // rows by the section names passed to it.
        var result = MainWindowViewModel.EmptyImportResult(string.Empty) with
        {
            SourceSnapshots = snapshots.Select(ReadSnapshot).OfType<SourceSnapshotRecord>().ToArray()
        };
        foreach (var (sectionKey, sections, prefix) in Surfaces)
        {
            // The builder's rows are copied field by field and materialised per surface.
            yield return (sectionKey, DemoAccountingWorkspace.BuildPayrollRows(result, sections, prefix, sectionKey)
                .Select(row => new PayrollProjectionRow(row.Reference, row.Name, row.Type, row.Amount, row.Status, row.Tone, row.SourceStatus,
                    row.LocalOperationalStatus, row.SentState, row.PaymentState, row.AmountPaid, row.AmountDue, row.DueState,
                    row.RemoteSyncStatus, row.CapabilityState, row.DisplayReference))
                .ToArray());
        }
    }

    /// <summary>
    /// A payload that is not JSON or carries no RawXml is skipped.
    /// </summary>
    private static SourceSnapshotRecord? ReadSnapshot(PayrollEntitySnapshot snapshot)
    {
        try
        {
            // The document is disposed at the end of the try, whether the method returns or
            // throws.
            using var document = JsonDocument.Parse(snapshot.PayloadJson);
            var root = document.RootElement;
            var rawXml = JsonText(root, "RawXml");
            if (string.IsNullOrWhiteSpace(rawXml))
            {
                return null;
            }

            // GardeVoId is kept only when it is a JSON number; a string or a missing id gives
            // null.
            int? gardeVoId = root.TryGetProperty("GardeVoId", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt32() : null;
            var sourceKey = JsonText(root, "SourceKey");
            // The section name becomes empty when absent. The source key falls back to the
            // snapshot's entity id when blank.
            return new SourceSnapshotRecord(JsonText(root, "SectionName"), snapshot.EntityType,
                string.IsNullOrWhiteSpace(sourceKey) ? snapshot.EntityId : sourceKey, gardeVoId, null, rawXml);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns an empty string for a non-object root, a missing property or a non-string value. A
    /// RawXml given as a number therefore counts as missing, and the snapshot is skipped.
    /// </summary>
    private static string JsonText(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;
}
