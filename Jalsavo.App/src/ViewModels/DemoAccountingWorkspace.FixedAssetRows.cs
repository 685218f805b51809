/*
 * Builds the view-model rows and cards for the payroll, ledger reference, fixed-asset and
 * project-invoice screens from one GardeVoImportResult. Each builder reads section record counts,
 * source snapshots or invoices from the result and shapes them into WorkItemRowViewModel,
 * StatusCardViewModel or DetailMetricViewModel collections. Nothing is kept between calls, so each
 * call recomputes everything from the result it is given. Fixed-asset and category fields come
 * from each snapshot's raw XML, trying a list of element names in turn before a fallback value.
 * When a builder finds nothing it returns a single placeholder row, which ProjectInvoiceLinkCount
 * and BuildDepreciationRows detect.
 */
using Jalsavo.Import.GardeVo;
using Jalsavo.Reporting;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// Produces a fixed list of eight payroll report rows, all marked Planned. The counts only say
    /// how much source data exists for each report; they never enable a report.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildPayrollReportRows(GardeVoImportResult result)
    {
        // The summary counts records across every payroll section, whereas the audit row further
        // down counts how many of those sections are present at all.
        var payrollSectionCount = PayrollSectionNames.Sum(sectionName => SectionRecordCount(result, sectionName));
        var payRunCount = SectionRecordCount(result, "PayrollPayRuns");
        var payslipCount = SectionRecordCount(result, "PayrollPayslips");
        // Employees can come from either section, so the two counts are added together. If both
        // sections hold the same people, they are counted twice.
        var employeeCount = SectionRecordCount(result, "PayrollEmployees") + SectionRecordCount(result, "Employees");
        var leaveCount = SectionRecordCount(result, "PayrollLeaveApplications");
        // Super funds and pay templates together stand in as the superannuation source for this
        // count.
        var superCount = SectionRecordCount(result, "PayrollSuperFunds") + SectionRecordCount(result, "PayrollPayTemplates");
        // Tuple items map in order to reference, name, type, count, harness note and harness kind.
        // A count above zero renders with culture digit grouping, for example 1234 becomes "1,234
        // source row(s)" under an en-US culture; zero renders as "No projection".
        return new ObservableCollection<WorkItemRowViewModel>(new[]
        {
            ("PAYR-SUMMARY", "Payroll Summary", "Payroll report", payrollSectionCount, "Requires imported payroll source rows", "DASHBOARD"),
            ("PAYR-EARNINGS", "Employee Earnings", "Payroll report", payslipCount, "Requires payslip or earnings source rows", "ENTITY_STATEMENT"),
            ("PAYR-LEAVE", "Leave Liability", "Payroll report", leaveCount, "Requires leave balance/application source rows", "ACTIVITY"),
            ("PAYR-SUPER", "Superannuation Summary", "Payroll report", superCount, "Requires superannuation source rows", "ACTIVITY"),
            ("PAYR-RUNS", "Pay Run History", "Payroll report", payRunCount, "Requires pay-run source rows", "ACTIVITY"),
            ("PAYR-SLIPS", "Payslip Evidence", "Evidence report", payslipCount, "Requires payslip source evidence", "EVIDENCE"),
            ("PAYR-SNAPSHOT", "Employee Snapshot History", "Evidence report", employeeCount, "Requires employee source snapshots", "TEMPORAL"),
            ("PAYR-AUDIT", "Payroll Audit Trail", "Audit report", PayrollSectionNames.Count(sectionName => result.Sections.ContainsKey(sectionName)), "Shows source import and sensitive reveal events", "EVIDENCE")
        }.Select(report => new WorkItemRowViewModel(
            report.Item1,
            report.Item2,
            report.Item3,
            report.Item4 > 0 ? $"{report.Item4:N0} source row(s)" : "No projection",
            "Planned",
            "warning",
            "Report registry",
            "Legacy projection disabled",
            "Not applicable",
            "Report",
            "-",
            "-",
            $"Harness pending: {report.Item5}",
            RemoteSyncStatus: "NotMapped",
            CapabilityState: "Planned",
            LocalOverlayCount: 0,
            ReportHarness: report.Item6)));
    }

    /// <summary>
    /// Only AU can show data here; HasPayrollRegion rejects NZ and UK, so those two rows always
    /// read "No imported rows" and Planned.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildPayrollRegionRows(GardeVoImportResult result)
    {
        return new ObservableCollection<WorkItemRowViewModel>(new[]
        {
            PayrollRegionRow(result, "AU", "Payroll AU", "payroll.xro AU payroll evidence"),
            PayrollRegionRow(result, "NZ", "Payroll NZ", "payroll.xro NZ payroll evidence"),
            PayrollRegionRow(result, "UK", "Payroll UK", "payroll.xro UK payroll evidence")
        });
    }

    /// <summary>
    /// The count is summed directly from RecordCount for each payroll section that exists. It is
    /// forced to 0 for any non-AU region, which only matters when that region is also reported as
    /// available.
    /// </summary>
    private static WorkItemRowViewModel PayrollRegionRow(GardeVoImportResult result, string region, string name, string description)
    {
        // Every availability-dependent column switches together on this flag, between a read-only
        // projection and a planned, absent surface.
        var available = HasPayrollRegion(result, region);
        var count = region == "AU"
            ? PayrollSectionNames.Sum(sectionName => result.Sections.TryGetValue(sectionName, out var section) ? section.RecordCount : 0)
            : 0;
        return new WorkItemRowViewModel(
            $"PAY-{region}",
            name,
            description,
            available ? $"{count:N0} record(s)" : "No imported rows",
            available ? "Source surface present" : "Planned / absent",
            available ? "sync" : "warning",
            available ? "Source evidence" : "No source evidence",
            "None",
            "Region-specific API",
            available ? "Read-only" : "Planned",
            "-",
            "-",
            "Regional mapping planned",
            RemoteSyncStatus: "NotMapped",
            CapabilityState: available ? "Projection" : "Planned",
            LocalOverlayCount: 0);
    }

    /// <summary>
    /// The region match ignores case, so "au" also qualifies. Even then, AU needs at least one
    /// payroll section key in the import; an empty result gives false.
    /// </summary>
    private static bool HasPayrollRegion(GardeVoImportResult result, string region)
    {
        return string.Equals(region, "AU", StringComparison.OrdinalIgnoreCase)
               && PayrollSectionNames.Any(sectionName => result.Sections.ContainsKey(sectionName));
    }

    private static ObservableCollection<StatusCardViewModel> BuildLedgerReferenceCards(
        GardeVoImportResult result,
        TrialBalanceReport trialBalance,
        JournalBalanceValidationReport validation)
    {
        // Tones turn to warning for an empty chart of accounts, for any unbalanced journal, or for
        // a trial balance that is not balanced. The variance is always formatted as AUD, whatever
        // currency the journals carry.
        return new ObservableCollection<StatusCardViewModel>
        {
            new("Accounts", $"{result.Accounts.Count:N0}", "Imported chart", result.Accounts.Count > 0 ? "success" : "warning"),
            new("Journals", $"{validation.TotalJournals:N0}", $"{validation.BalancedJournals:N0} balanced", validation.UnbalancedJournals == 0 ? "success" : "warning"),
            new("Trial balance", Money(trialBalance.Variance, "AUD"), trialBalance.IsBalanced ? "Balanced" : "Review variance", trialBalance.IsBalanced ? "success" : "warning"),
            new("Reference edits", "Planned", "Imported reference data is read-only", "warning")
        };
    }

    private static ObservableCollection<DetailMetricViewModel> FixedAssetMetrics(GardeVoImportResult result, string state)
    {
        // The state text is passed in by the caller. Depreciation is shown as Planned whatever was
        // imported.
        return new ObservableCollection<DetailMetricViewModel>
        {
            new("Asset snapshots", SectionCount(result, "FixedAssetSnapshots")),
            new("Asset details", SectionCount(result, "FixedAssetDetails")),
            new("Depreciation", "Planned"),
            new("State", state)
        };
    }

    private static ObservableCollection<WorkItemRowViewModel> BuildFixedAssetRegisterRows(GardeVoImportResult result)
    {
        // Three section names feed the register, matched without regard to case. FixedAssets rows
        // are included here but not in the category rows further down.
        var fixedAssetSnapshots = result.SourceSnapshots
            .Where(snapshot =>
                string.Equals(snapshot.SectionName, "FixedAssetDetails", StringComparison.OrdinalIgnoreCase)
                || string.Equals(snapshot.SectionName, "FixedAssetSnapshots", StringComparison.OrdinalIgnoreCase)
                || string.Equals(snapshot.SectionName, "FixedAssets", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Snapshot-only and FixedAssets rows are kept for assets that have no FixedAssetDetails
        // snapshot. Within each identity group, a details row beats any other section, then the
        // larger CapturedDateUtc wins. That comparison is ordinal on the raw text, and a missing
        // capture date counts as an empty string, so it sorts last.
        var latestSnapshots = fixedAssetSnapshots
            .GroupBy(FixedAssetIdentity, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(snapshot => string.Equals(snapshot.SectionName, "FixedAssetDetails", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(snapshot => XmlText(snapshot.RawXml, "CapturedDateUtc", string.Empty), StringComparer.Ordinal)
                .First())
            .OrderBy(snapshot => FirstXmlText(snapshot.RawXml, ["AssetNumber", "Name", "AssetName", "Id"], snapshot.SourceKey), StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // An empty register is replaced by one EmptyRows placeholder, so the view never binds to
        // an empty collection.
        if (latestSnapshots.Length == 0)
        {
            return EmptyRows("FA", "No fixed asset register rows were present in this source snapshot.", "Projection");
        }

        return new ObservableCollection<WorkItemRowViewModel>(latestSnapshots.Select(snapshot =>
        {
            // A missing status falls back to "Imported". The same status drives both display
            // columns and the tone.
            var status = FirstXmlText(snapshot.RawXml, ["AssetStatus", "Status"], "Imported");
            var category = FirstXmlText(snapshot.RawXml, ["AssetType", "AssetCategory", "AssetClass"], "No category");
            var method = FirstXmlText(snapshot.RawXml, ["DepreciationMethod", "DepreciationCalculationMethod"], "No depreciation method");
            var rateText = FirstXmlText(snapshot.RawXml, ["DepreciationRate"], string.Empty);
            var lifeText = FirstXmlText(snapshot.RawXml, ["EffectiveLifeYears"], string.Empty);
            // The rate is appended as a percentage when present, else the effective life in years;
            // otherwise the method stands alone.
            var methodRate = !string.IsNullOrWhiteSpace(rateText)
                ? $"{method} {FormatRawPercent(rateText)}"
                : string.IsNullOrWhiteSpace(lifeText) ? method : $"{method} {lifeText} years";
            // The current accumulated amount is preferred over the prior one, and "0" is used when
            // neither exists, so the column always gets a value to format.
            var accumulated = FirstXmlText(snapshot.RawXml, ["CurrentAccumDepreciationAmount", "PriorAccumDepreciationAmount"], "0");
            // The reference falls back to a generated "FA" document reference built from the
            // GardeVo ID. It is also passed again as the trailing argument.
            var assetReference = FirstXmlText(snapshot.RawXml, ["AssetNumber", "AssetId", "Id"], DocumentReference("FA", null, snapshot.GardeVoId));
            return new WorkItemRowViewModel(
                assetReference,
                FirstXmlText(snapshot.RawXml, ["AssetName", "Name", "Description"], "Unnamed fixed asset"),
                category,
                FormatRawMoney(FirstXmlText(snapshot.RawXml, ["BookValue", "PurchaseAmount"], "-")),
                DisplayStatus(status),
                StatusTone(status),
                DisplayStatus(status),
                category,
                FormatRawDate(FirstXmlText(snapshot.RawXml, ["PurchaseDate", "CapturedDateUtc"], "No date")),
                FormatRawMoney(FirstXmlText(snapshot.RawXml, ["PurchaseAmount", "Cost"], "-")),
                FormatRawMoney(FirstXmlText(snapshot.RawXml, ["BookValue", "WrittenDownValue"], "-")),
                methodRate,
                FormatRawMoney(accumulated),
                RemoteSyncStatus: snapshot.XeroId is not null ? "Mapped source ID" : "NotMapped",
                CapabilityState: "Projection / Read-only",
                LocalOverlayCount: 0,
                assetReference);
        }));
    }

    /// <summary>
    /// Assets without AssetId, AssetNumber or Id group by SourceKey, so each such snapshot usually
    /// stands alone unless keys repeat.
    /// </summary>
    private static string FixedAssetIdentity(SourceSnapshotRecord snapshot)
    {
        return FirstXmlText(snapshot.RawXml, ["AssetId", "AssetNumber", "Id"], snapshot.SourceKey);
    }

    private static ObservableCollection<WorkItemRowViewModel> BuildProjectInvoiceRows(GardeVoImportResult result)
    {
        // Duplicate project IDs, compared without regard to case, collapse to the first document
        // seen, so every lookup below resolves to a single entry.
        var projectsById = BuildProjectSourceDocuments(result)
            .Values
            .GroupBy(project => project.ProjectId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var tasksById = BuildProjectTaskSourceDocuments(result)
            .Values
            .GroupBy(task => task.TaskId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var contactsById = BuildContactNameMap(result);
        var rows = result.Invoices
            .Select(invoice =>
            {
                // Task and project IDs are read separately from the invoice XML; either one may be
                // blank.
                var taskId = TaskIdFromInvoiceXml(invoice.RawXml);
                var task = string.IsNullOrWhiteSpace(taskId)
                    ? null
                    : tasksById.GetValueOrDefault(taskId);
                var projectId = ProjectIdFromInvoiceXml(invoice.RawXml);
                // An explicit project ID wins. If that ID is set but not in the map, the project
                // stays null and the task's project is not tried. The task route is used only when
                // no project ID is present.
                var project = !string.IsNullOrWhiteSpace(projectId)
                    ? projectsById.GetValueOrDefault(projectId)
                    : task is not null
                        ? projectsById.GetValueOrDefault(task.ProjectId)
                        : null;
                return new { Invoice = invoice, Project = project, Task = task, TaskId = taskId, ProjectId = projectId };
            })
            .Where(row => row.Project is not null)
            .OrderBy(row => row.Invoice.Date)
            .Select((row, index) =>
            {
                var invoice = row.Invoice;
                return new WorkItemRowViewModel(
                    DocumentReference("PROJINV", invoice.Number, invoice.GardeVoId),
                    SafeText(invoice.Number, $"Project invoice {index + 1:N0}"),
                    row.Project!.Name,
                    Money(invoice.Total, invoice.CurrencyCode),
                    DisplayStatus(invoice.Status),
                    StatusTone(invoice.Status),
                    "Imported",
                    "None",
                    invoice.Date?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "No date",
                    ContactName(invoice.ContactId, contactsById),
                    Money(invoice.AmountPaid ?? 0m, invoice.CurrencyCode),
                    Money(invoice.AmountDue ?? 0m, invoice.CurrencyCode),
                    string.IsNullOrWhiteSpace(row.ProjectId) && !string.IsNullOrWhiteSpace(row.TaskId) ? "Task link" : "Project link",
                    RemoteSyncStatus: invoice.XeroId is not null ? "Mapped source ID" : "NotMapped",
                    CapabilityState: "Projection");
            })
            .ToArray();

        if (rows.Length == 0)
        {
            // The placeholder row takes the place of an empty list, and ProjectInvoiceLinkCount
            // has to exclude it.
            return EmptyRows("PROJINV", "No project-linked invoices were found in this source snapshot.", "Planned");
        }

        return new ObservableCollection<WorkItemRowViewModel>(rows);
    }

    private static int ProjectInvoiceLinkCount(GardeVoImportResult result)
    {
        // Rebuilds the whole invoice row set on every call. It then counts rows whose Type lacks
        // "Empty", ignoring case, to leave out the placeholder.
        return BuildProjectInvoiceRows(result)
            .Count(row => !row.Type.Contains("Empty", StringComparison.OrdinalIgnoreCase));
    }

    private static ObservableCollection<WorkItemRowViewModel> BuildDepreciationRows(GardeVoImportResult result)
    {
        var rows = BuildSnapshotRows(
            result,
            "FixedAssetDetails",
            "DEP",
            "Asset depreciation evidence",
            "No depreciation schedule was present in this source snapshot. Depreciation posting is planned.",
            "Projection");
        // A lone row whose reference is the bare "DEP" prefix is taken to be the no-data
        // placeholder, and it is returned untouched so its message and state survive.
        if (rows.Count == 1 && rows[0].Reference == "DEP")
        {
            return rows;
        }

        // Real rows are copied with the record's with expression, changing only Type and
        // CapabilityState; every other column keeps what BuildSnapshotRows produced.
        return new ObservableCollection<WorkItemRowViewModel>(rows.Select(row => row with
        {
            Type = "Asset depreciation evidence",
            CapabilityState = "Projection / Planned posting"
        }));
    }

    private static ObservableCollection<WorkItemRowViewModel> BuildAssetCategoryRows(GardeVoImportResult result)
    {
        // Categories are counted per snapshot, not per asset, so several snapshots of one asset
        // add to its category count. Only details and snapshot sections are read here.
        var categories = result.SourceSnapshots
            .Where(snapshot => string.Equals(snapshot.SectionName, "FixedAssetDetails", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(snapshot.SectionName, "FixedAssetSnapshots", StringComparison.OrdinalIgnoreCase))
            .Select(snapshot => FirstXmlText(snapshot.RawXml, ["AssetType", "AssetCategory", "AssetAccount", "Name"], "Uncategorised assets"))
            .Select(value => string.IsNullOrWhiteSpace(value) ? "Uncategorised assets" : value)
            .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (categories.Length == 0)
        {
            return EmptyRows("FA-CAT", "No source asset categories were imported. Local asset categories can be added once category overlays are enabled.", "Planned");
        }

        return new ObservableCollection<WorkItemRowViewModel>(categories.Select(group => new WorkItemRowViewModel(
            "FA-CAT-" + SafeReferenceToken(group.Key),
            group.Key,
            "Asset category projection",
            $"{group.Count():N0} asset(s)",
            "Projection",
            "sync",
            "Source projection",
            "Local planned",
            "Asset detail",
            "Read-only",
            "-",
            "-",
            "Review",
            RemoteSyncStatus: "NotMapped",
            CapabilityState: "Projection / Planned")));
    }
}
