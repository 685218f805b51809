/*
 * Fills payroll workspace sections from locally stored payroll data. It loads the latest stored
 * snapshots for twelve payroll entity types and gives them to PayrollProjectionService, which
 * returns rows keyed by section. It then replaces the rows of each matching section. The same
 * loaded snapshot list is counted per entity type to build a fixed set of report rows in the
 * "Payroll:Payroll Reports" section. The caller's sections dictionary is changed in place.
 */
using System.Collections.Generic;
using System.Linq;
using Jalsavo.Application.Payroll;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.ViewModels;

internal static class PayrollWorkspaceHydrator {
    public static void ApplyRows(
        LocalCompanyFileDatabase database,
        IDictionary<string, WorkspaceSectionViewModel> sections,
        string temporalSourceSystem,
        string companyId,
        int sensitiveRevealAuditCount) {
        // These type names are also the keys that ApplyReportRows counts, so a type added here
        // only appears in the reports once it is added to the counts there too.
        var snapshots = LoadSnapshots(
            database,
            temporalSourceSystem,
            companyId,
            "PayrollEmployee",
            "PayrollCalendar",
            "PayrollEmployeeBankAccount",
            "PayrollSalaryAndWages",
            "PayrollLeaveApplication",
            "PayrollPayRun",
            "PayrollPayslip",
            "PayrollPayTemplate",
            "PayrollPayItem",
            "PayrollTimesheet",
            "PayrollSuperFund",
            "PayrollSetting");
        // Each pair links a section key to its projected rows; keys with no entry in sections are
        // skipped.
        foreach (var (iaDesk, rows) in new PayrollProjectionService().ProjectRows(snapshots)) {
            // An empty projection leaves the section's existing rows in place instead of clearing
            // them.
            if (sections.TryGetValue(iaDesk, out var section) && rows.Count > 0) {
                section.Rows.Clear();
                foreach (var row in rows.Select(ToWorkItemRow)) {
                    section.Rows.Add(row);
                }
            }
        }

        // Runs after the projection loop, so the report rows replace anything the loop put in the
        // reports section, unless every count is zero.
        ApplyReportRows(sections, snapshots, sensitiveRevealAuditCount);
    }

    /// <summary>
    /// Makes one database call per entity type and keeps results grouped in parameter order.
    /// ToArray materialises the list so projection and counting reuse it without querying again.
    /// </summary>
    private static IReadOnlyList<PayrollEntitySnapshot> LoadSnapshots(LocalCompanyFileDatabase database, string temporalSourceSystem, string companyId, params string[] entityTypes) {
        return entityTypes
            .SelectMany(entityType => database.LoadLatestEntitySnapshots(companyId, temporalSourceSystem, entityType))
            .Select(snapshot => new PayrollEntitySnapshot(snapshot.EntityType, snapshot.EntityId, snapshot.PayloadJson))
            .ToArray();
    }

    /// <summary>
    /// Copies the projection fields one to one; LocalOverlayCount is always 0 here.
    /// </summary>
    private static WorkItemRowViewModel ToWorkItemRow(PayrollProjectionRow row) {
        return new WorkItemRowViewModel(
            Reference: row.Reference,
            Name: row.Name,
            Type: row.Type,
            Amount: row.Amount,
            Status: row.Status,
            Tone: row.Tone,
            SourceStatus: row.SourceStatus,
            LocalOperationalStatus: row.LocalOperationalStatus,
            SentState: row.SentState,
            PaymentState: row.PaymentState,
            AmountPaid: row.AmountPaid,
            AmountDue: row.AmountDue,
            DueState: row.DueState,
            RemoteSyncStatus: row.RemoteSyncStatus,
            CapabilityState: row.CapabilityState,
            LocalOverlayCount: 0,
            DisplayReference: row.DisplayReference);
    }

    private static void ApplyReportRows(
        IDictionary<string, WorkspaceSectionViewModel> sections,
        IReadOnlyList<PayrollEntitySnapshot> snapshots,
        int sensitiveRevealAuditCount) {
        // Without a reports section nothing is built, and the loaded snapshots serve only the
        // projection.
        if (!sections.TryGetValue("Payroll:Payroll Reports", out var reports)) {
            return;
        }

        var employeeCount = CountSnapshots(snapshots, "PayrollEmployee");
        var bankAccountCount = CountSnapshots(snapshots, "PayrollEmployeeBankAccount");
        var salaryAndWageCount = CountSnapshots(snapshots, "PayrollSalaryAndWages");
        var leaveCount = CountSnapshots(snapshots, "PayrollLeaveApplication");
        var payRunCount = CountSnapshots(snapshots, "PayrollPayRun");
        var payslipCount = CountSnapshots(snapshots, "PayrollPayslip");
        var payTemplateCount = CountSnapshots(snapshots, "PayrollPayTemplate");
        var payItemCount = CountSnapshots(snapshots, "PayrollPayItem");
        var calendarCount = CountSnapshots(snapshots, "PayrollCalendar");
        var timesheetCount = CountSnapshots(snapshots, "PayrollTimesheet");
        var superFundCount = CountSnapshots(snapshots, "PayrollSuperFund");
        var settingCount = CountSnapshots(snapshots, "PayrollSetting");
        // For example, 3 employees, 2 payslips and 1 setting give a total of 6.
        var totalSourceRows = employeeCount + bankAccountCount + salaryAndWageCount + leaveCount + payRunCount + payslipCount + payTemplateCount + payItemCount + calendarCount + timesheetCount + superFundCount + settingCount;
        // With no source rows the reports section keeps whatever rows it already had.
        if (totalSourceRows == 0) {
            return;
        }

        // Each tuple holds reference, name, type, count, requirement text and route. Some counts
        // add up types that overlap. With 2 payslips, 1 super fund and 0 templates, PAYR-SUPER
        // shows 3. PAYR-AUDIT adds the reveal count to the total, so a total of 6 with 4 reveals
        // gives 10.
        var rows = new[] {
            ("PAYR-SUMMARY", "Payroll Summary", "Payroll report", totalSourceRows, "Requires imported payroll source rows", "DASHBOARD"),
            ("PAYR-EARNINGS", "Employee Earnings", "Payroll report", payslipCount + salaryAndWageCount, "Requires payslip or earnings source rows", "ENTITY_STATEMENT"),
            ("PAYR-LEAVE", "Leave Liability", "Payroll report", leaveCount, "Requires leave balance/application source rows", "ACTIVITY"),
            ("PAYR-SUPER", "Superannuation Summary", "Payroll report", superFundCount + payTemplateCount + payslipCount, "Requires superannuation source rows", "ACTIVITY"),
            ("PAYR-RUNS", "Pay Run History", "Payroll report", payRunCount, "Requires pay-run source rows", "ACTIVITY"),
            ("PAYR-SLIPS", "Payslip Evidence", "Evidence report", payslipCount, "Requires payslip source evidence", "EVIDENCE"),
            ("PAYR-SNAPSHOT", "Employee Snapshot History", "Evidence report", employeeCount, "Requires employee source snapshots", "TEMPORAL"),
            ("PAYR-AUDIT", "Payroll Audit Trail", "Audit report", totalSourceRows + sensitiveRevealAuditCount, "Shows source import and sensitive reveal events", "EVIDENCE")};

        reports.Rows.Clear();
        // A count of 1234 is formatted with N0 under the current culture, giving "1,234 source
        // row(s)"; zero gives "No projection".
        foreach (var (reference, name, type, amount, status, route) in rows) {
            // Arguments are positional, so their order must match the constructor's parameter
            // order, with the route in the eighteenth position.
            reports.Rows.Add(new WorkItemRowViewModel(
                reference,
                name,
                type,
                amount > 0 ? $"{amount:N0} source row(s)" : "No projection",
                "Planned",
                "warning",
                "Report registry",
                "Legacy projection disabled",
                "Not applicable",
                "Report",
                "-",
                "-",
                "Harness pending: " + status,
                "NotMapped",
                "Planned",
                0,
                "",
                route,
                ""));
        }
    }

    private static int CountSnapshots(IReadOnlyList<PayrollEntitySnapshot> snapshots, string entityType) {
        // Matching is ordinal and case-insensitive. Each call scans the whole list, so the twelve
        // counts take twelve passes.
        return snapshots.Count(snapshot => snapshot.EntityType.Equals(entityType, System.StringComparison.OrdinalIgnoreCase));
    }
}
