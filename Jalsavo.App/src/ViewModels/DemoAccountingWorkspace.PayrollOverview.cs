/*
 * Turns a GardeVo import result into payroll view-model collections: read-only rows for calendars,
 * super funds and settings, lookup maps, status cards, metrics, overview rows and inspector
 * events. Each row builder hands its section names and identity fields to
 * PayrollGenericLatestRows. That method uses LatestPayrollSnapshots to keep one latest snapshot
 * per identity, then applies a per-section factory that reads values from the snapshot's raw XML.
 * The name and payment-date maps reuse the same deduplication, and the Payroll*For helpers read
 * them when a record refers to another by ID. Cards, metrics and overview rows work only from
 * per-section record counts.
 */
using Jalsavo.Import.GardeVo;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// Builds one read-only row per distinct payroll calendar. A calendar is identified by
    /// PayrollCalendarId, then CalendarId, then Id. Every editable-looking column gets a fixed
    /// placeholder instead of a value.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildPayrollCalendarRows(GardeVoImportResult result, IReadOnlyCollection<string> sectionNames, string prefix, string emptyMessage)
    {
        return PayrollGenericLatestRows(result, sectionNames, prefix, emptyMessage,
        [
            "PayrollCalendarId", "CalendarId", "Id"
        ],
        snapshot =>
        {
            var raw = snapshot.RawXml;
            // The same name supplies the document reference, the display column and the trailing
            // name argument. A calendar with neither Name nor CalendarName shows as "Payroll
            // calendar" in all three.
            var name = FirstXmlText(raw, ["Name", "CalendarName"], "Payroll calendar");
            return new WorkItemRowViewModel(
                DocumentReference(prefix, name, snapshot.GardeVoId),
                FirstXmlText(raw, ["CalendarType", "PayFrequency"], "Calendar"),
                name,
                "-",
                "Imported",
                "sync",
                "Imported",
                "Read-only",
                FormatRawDate(FirstXmlText(raw, ["PaymentDate", "NextPayDate"], "No date")),
                "Employees mapped later",
                FormatRawDate(FirstXmlText(raw, ["StartDate"], "No start")),
                "Read-only",
                "Read-only",
                "Mapped source ID",
                "Read-only",
                0,
                name,
                "",
                "");
        });
    }

    /// <summary>
    /// Builds read-only super fund rows, keyed by SuperFundId, then SuperMembershipId, then Id.
    /// SuperMembershipID is the last name candidate, so a membership record with no fund name is
    /// still labelled by its ID rather than the generic fallback.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildPayrollSuperFundRows(GardeVoImportResult result, IReadOnlyCollection<string> sectionNames, string prefix, string emptyMessage)
    {
        return PayrollGenericLatestRows(result, sectionNames, prefix, emptyMessage,
        [
            "SuperFundId", "SuperMembershipId", "Id"
        ],
        snapshot =>
        {
            var raw = snapshot.RawXml;
            var name = FirstXmlText(raw, ["Name", "FundName", "SuperFundName", "SuperMembershipID"], "Super fund");
            // Unlike the calendar row, this passes no numeric argument and no trailing name
            // arguments.
            return new WorkItemRowViewModel(
                DocumentReference(prefix, name, snapshot.GardeVoId),
                name,
                "Superannuation",
                "Sensitive",
                "Imported",
                "sync",
                "Imported",
                "Source evidence",
                FirstXmlText(raw, ["ABN", "USI", "RegistrationNumber"], "-"),
                "Employee usage",
                "Masked as needed",
                "Read-only",
                "Read-only",
                "Mapped source ID",
                "Read-only");
        });
    }

    /// <summary>
    /// Builds payroll setting rows. Name sits before Id among the identity fields, so settings
    /// without a component ID but with the same name (case-insensitively) collapse into one row,
    /// and only the latest of them is kept.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildPayrollSettingsRows(GardeVoImportResult result, IReadOnlyCollection<string> sectionNames, string prefix, string emptyMessage)
    {
        return PayrollGenericLatestRows(result, sectionNames, prefix, emptyMessage,
        [
            "SettingComponentId", "ComponentId", "Name", "Id"
        ],
        snapshot =>
        {
            var raw = snapshot.RawXml;
            var name = FirstXmlText(raw, ["Name", "ComponentName", "SettingName", "Id"], "Payroll setting");
            return new WorkItemRowViewModel(
                DocumentReference(prefix, name, snapshot.GardeVoId),
                name,
                FirstXmlText(raw, ["ComponentType", "Type", "RegionCode"], "Payroll settings"),
                "Read-only",
                "Imported",
                "sync",
                "Imported",
                "Source evidence",
                FormatRawDate(FirstXmlText(raw, ["CapturedDateUtc"], "No date")),
                FirstXmlText(raw, ["Value", "Status", "RegionCode"], "Captured"),
                "Source",
                "Read-only",
                "Read-only",
                "Mapped source ID",
                "Read-only");
        });
    }

    /// <summary>
    /// Shared pipeline for the section row builders. It deduplicates the matching snapshots to the
    /// latest per identity, then maps each survivor through rowFactory. When no snapshot matches,
    /// it returns the EmptyRows placeholder collection rather than an empty list, so the caller
    /// always has something to display.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> PayrollGenericLatestRows(
        GardeVoImportResult result,
        IReadOnlyCollection<string> sectionNames,
        string prefix,
        string emptyMessage,
        IReadOnlyList<string> identityFields,
        Func<SourceSnapshotRecord, WorkItemRowViewModel> rowFactory)
    {
        var snapshots = LatestPayrollSnapshots(result, sectionNames, identityFields);
        if (snapshots.Length == 0)
        {
            return EmptyRows(prefix, emptyMessage, "Read-only evidence");
        }

        // The collection constructor enumerates the lazy Select at once, so rowFactory runs
        // exactly once per snapshot here, in display-name order.
        return new ObservableCollection<WorkItemRowViewModel>(snapshots.Select(rowFactory));
    }

    /// <summary>
    /// Filters snapshots to the given sections (section names compared case-insensitively) and
    /// groups them by identity. From each group it keeps the copy with the greatest sort key, then
    /// orders the survivors by display name. Callers get a fresh array each time.
    /// </summary>
    private static SourceSnapshotRecord[] LatestPayrollSnapshots(
        GardeVoImportResult result,
        IReadOnlyCollection<string> sectionNames,
        IReadOnlyList<string> identityFields)
    {
        return result.SourceSnapshots
            .Where(snapshot => sectionNames.Any(sectionName => string.Equals(snapshot.SectionName, sectionName, StringComparison.OrdinalIgnoreCase)))
            .GroupBy(snapshot => FirstXmlText(snapshot.RawXml, identityFields, snapshot.SourceKey), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(PayrollSnapshotSortKey, StringComparer.Ordinal).First())
            .OrderBy(snapshot => PayrollSnapshotDisplayName(snapshot.RawXml), StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns the identity values of the latest snapshots. The empty fallback plus the blank
    /// filter leaves out snapshots that were grouped only by SourceKey.
    /// </summary>
    private static HashSet<string> PayrollSnapshotIds(GardeVoImportResult result, IReadOnlyCollection<string> sectionNames, IReadOnlyList<string> identityFields)
    {
        return LatestPayrollSnapshots(result, sectionNames, identityFields)
            .Select(snapshot => FirstXmlText(snapshot.RawXml, identityFields, string.Empty))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps employee ID to display name across both employee section names. Only EmployeeId or
    /// EmployeeID count as the key here, not Id, so a snapshot identified only by a generic Id
    /// never enters the map. Grouping before ToDictionary keeps a repeated ID from throwing; the
    /// first entry in display-name order wins.
    /// </summary>
    private static IReadOnlyDictionary<string, string> PayrollEmployeeNameMap(GardeVoImportResult result)
    {
        return LatestPayrollSnapshots(result, ["PayrollEmployees", "Employees"], ["EmployeeId", "EmployeeID", "Id"])
            .Select(snapshot => new
            {
                Id = FirstXmlText(snapshot.RawXml, ["EmployeeId", "EmployeeID"], string.Empty),
                Name = PayrollEmployeeName(snapshot.RawXml)
            })
            .Where(employee => !string.IsNullOrWhiteSpace(employee.Id))
            .GroupBy(employee => employee.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => SafeText(group.First().Name, "Employee"), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps calendar ID to calendar name with the same dedupe-then-group pattern. A calendar
    /// without a name still maps, to "Payroll calendar".
    /// </summary>
    private static IReadOnlyDictionary<string, string> PayrollCalendarNameMap(GardeVoImportResult result)
    {
        return LatestPayrollSnapshots(result, ["PayrollCalendars"], ["PayrollCalendarId", "CalendarId", "Id"])
            .Select(snapshot => new
            {
                Id = FirstXmlText(snapshot.RawXml, ["PayrollCalendarId", "CalendarId"], string.Empty),
                Name = FirstXmlText(snapshot.RawXml, ["Name", "CalendarName"], "Payroll calendar")
            })
            .Where(calendar => !string.IsNullOrWhiteSpace(calendar.Id))
            .GroupBy(calendar => calendar.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => SafeText(group.First().Name, "Payroll calendar"), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps pay run ID to its raw PaymentDate. A pay run without one still maps, to an empty
    /// string.
    /// </summary>
    private static IReadOnlyDictionary<string, string> PayrollPayRunPaymentDateMap(GardeVoImportResult result)
    {
        return LatestPayrollSnapshots(result, ["PayrollPayRuns"], ["PayRunId", "PayRunID", "Id"])
            .Select(snapshot => new
            {
                Id = FirstXmlText(snapshot.RawXml, ["PayRunId", "PayRunID"], string.Empty),
                PaymentDate = FirstXmlText(snapshot.RawXml, ["PaymentDate"], string.Empty)
            })
            .Where(payRun => !string.IsNullOrWhiteSpace(payRun.Id))
            .GroupBy(payRun => payRun.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().PaymentDate, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank IDs never match, because the map filters out blank keys. In that case, and for an
    /// unknown ID, the name comes from the record's own fields, with "Employee" as the last resort.
    /// </summary>
    private static string PayrollEmployeeNameFor(string rawXml, IReadOnlyDictionary<string, string> employeeNames)
    {
        var employeeId = FirstXmlText(rawXml, ["EmployeeId", "EmployeeID"], string.Empty);
        return employeeNames.TryGetValue(employeeId, out var name)
            ? name
            : FirstXmlText(rawXml, ["EmployeeName", "Name", "FirstName", "LastName"], "Employee");
    }

    /// <summary>
    /// Resolves a calendar name by ID through the map. When the ID is absent or unmapped, it falls
    /// back to the record's own Name or CalendarName.
    /// </summary>
    private static string PayrollCalendarNameFor(string rawXml, IReadOnlyDictionary<string, string> calendarNames)
    {
        var calendarId = FirstXmlText(rawXml, ["PayrollCalendarId", "CalendarId"], string.Empty);
        return calendarNames.TryGetValue(calendarId, out var name)
            ? name
            : FirstXmlText(rawXml, ["Name", "CalendarName"], "Payroll calendar");
    }

    /// <summary>
    /// Prefers a trimmed "first last" join. For example, " Ana " and "" give "Ana". The other name
    /// fields are consulted only when both parts are blank.
    /// </summary>
    private static string PayrollEmployeeName(string rawXml)
    {
        var first = FirstXmlText(rawXml, ["FirstName"], string.Empty);
        var last = FirstXmlText(rawXml, ["LastName"], string.Empty);
        var name = SafeText($"{first.Trim()} {last.Trim()}".Trim(), string.Empty);
        return string.IsNullOrWhiteSpace(name)
            ? FirstXmlText(rawXml, ["EmployeeName", "Name", "DisplayName"], "Employee")
            : name;
    }

    /// <summary>
    /// Used only to order rows. The candidate list mixes names, dates and Id so records from any
    /// payroll section have something to sort on.
    /// </summary>
    private static string PayrollSnapshotDisplayName(string rawXml)
    {
        return FirstXmlText(rawXml, ["EmployeeName", "AccountName", "Name", "DisplayName", "FirstName", "LastName", "PaymentDate", "EffectiveFrom", "CapturedDateUtc", "Id"], "Payroll row");
    }

    private static string PayrollSnapshotSortKey(SourceSnapshotRecord snapshot)
    {
        // Zero-padding to twelve characters makes the ordinal comparison match numeric order: "9"
        // and "10" become "000000000009" and "000000000010". A missing backup ID pads to all zeros
        // and sorts lowest. IDs longer than twelve characters are left unpadded and compare as
        // text.
        var backupId = FirstXmlText(snapshot.RawXml, ["BackupLibraryId"], "0").PadLeft(12, '0');
        var capturedDate = FirstXmlText(snapshot.RawXml, ["CapturedDateUtc", "SourceUpdatedDateUtc"], string.Empty);
        // A missing GardeVoId becomes twelve zeros, so among copies with equal backup ID and
        // capture date, a copy without an ID loses to any copy with one.
        var gardeVoId = snapshot.GardeVoId?.ToString("D12", CultureInfo.InvariantCulture) ?? "000000000000";
        // For example, backup 42, captured 2024-01-05, GardeVoId 7 gives
        // "000000000042|2024-01-05|000000000007". The capture date sits in the middle and is
        // compared as raw text, so dates only order correctly when the source writes them in a
        // sortable form.
        return $"{backupId}|{capturedDate}|{gardeVoId}";
    }

    /// <summary>
    /// A non-blank Amount wins, giving for example "Fixed (...)" with the amount formatted.
    /// Otherwise, a Remainder of "true" in any letter case gives "Remainder", and anything else,
    /// including a missing value, gives "Split".
    /// </summary>
    private static string PayrollPaymentSplit(string rawXml)
    {
        var amount = FirstXmlText(rawXml, ["Amount"], string.Empty);
        if (!string.IsNullOrWhiteSpace(amount))
        {
            return $"Fixed ({FormatRawMoney(amount)})";
        }

        return FirstXmlText(rawXml, ["Remainder"], string.Empty).Equals("true", StringComparison.OrdinalIgnoreCase)
            ? "Remainder"
            : "Split";
    }

    /// <summary>
    /// Two fixed identifiers map to named leave types. The match is exact and case-sensitive, so
    /// any other spelling of those values passes through SafeText, with "Leave" used when the value
    /// is blank.
    /// </summary>
    private static string PayrollLeaveTypeName(string sourceValue)
    {
        return sourceValue switch
        {
            "15b5b149-afd8-4cbe-a76d-5a7b32baa374" => "Annual Leave",
            "59c622d5-d078-4566-81fe-f7e3ae045daf" => "Personal / Carer's Leave",
            _ => SafeText(sourceValue, "Leave")
        };
    }

    /// <summary>
    /// Resolves a payslip date in three steps: the payslip's own PaymentDate, then its pay run's
    /// date from the map, then CapturedDateUtc. A mapped pay run with no date returns its empty
    /// string, and the captured-date fallback is not reached.
    /// </summary>
    private static string PayrollPayslipPaymentDate(string rawXml, IReadOnlyDictionary<string, string> payRunPaymentDates)
    {
        var ownPaymentDate = FirstXmlText(rawXml, ["PaymentDate"], string.Empty);
        if (!string.IsNullOrWhiteSpace(ownPaymentDate))
        {
            return ownPaymentDate;
        }

        var payRunId = FirstXmlText(rawXml, ["PayRunId", "PayRunID"], string.Empty);
        return payRunPaymentDates.TryGetValue(payRunId, out var payRunPaymentDate)
            ? payRunPaymentDate
            : FirstXmlText(rawXml, ["CapturedDateUtc"], "No payment date");
    }

    /// <summary>
    /// Turns a zero-based index into a one-based number of at least four digits: 0 gives
    /// "EMP-0001", and 9999 gives "EMP-10000".
    /// </summary>
    private static string EmployeeNumber(int index)
    {
        return $"EMP-{index + 1:0000}";
    }

    /// <summary>
    /// Keeps only digit characters. Exactly six digits are split three and three, so "123 456"
    /// gives "123-456". Any other count returns the input through SafeText, with "-" as the
    /// fallback.
    /// </summary>
    private static string FormatBsb(string value)
    {
        var digits = new string(SafeText(value, string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length == 6 ? $"{digits[..3]}-{digits[3..]}" : SafeText(value, "-");
    }

    /// <summary>
    /// Shows at most the last four digits. For example, "12 3456 789" gives "***6789". Four or
    /// fewer digits give bare "***", so a short number is never shown whole.
    /// </summary>
    private static string MaskAccountNumber(string accountNumber)
    {
        var digits = new string(SafeText(accountNumber, string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length <= 4 ? "***" : $"***{digits[^4..]}";
    }

    private static string ShortId(string value, int? fallbackGardeVoId)
    {
        // Whitespace-only counts as blank. With no GardeVoId either, the result is "-".
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallbackGardeVoId?.ToString(CultureInfo.InvariantCulture) ?? "-";
        }

        // This truncates to the first 8 characters, for example a GUID prefix; the GardeVoId is
        // used only when the value is blank.
        return value.Length <= 8 ? value : value[..8];
    }

    /// <summary>
    /// Builds the payroll status cards from section record counts. Each card carries a title,
    /// value, action text, tone and a navigation key. Employees are counted across both employee
    /// section names. The review card is always "warning", and the privacy card is fixed.
    /// </summary>
    private static ObservableCollection<StatusCardViewModel> BuildPayrollCards(GardeVoImportResult result)
    {
        var employeeCount = SectionRecordCount(result, "PayrollEmployees") + SectionRecordCount(result, "Employees");
        var payRunCount = SectionRecordCount(result, "PayrollPayRuns");
        var payslipCount = SectionRecordCount(result, "PayrollPayslips");
        var leaveCount = SectionRecordCount(result, "PayrollLeaveApplications");
        var bankAccountCount = SectionRecordCount(result, "PayrollEmployeeBankAccounts");
        var payCalendarCount = SectionRecordCount(result, "PayrollCalendars");
        // Totals records across every name in PayrollSectionNames, so any payroll record at all
        // turns the review card into "Review queue".
        var payrollSectionCount = PayrollSectionNames.Sum(sectionName => SectionRecordCount(result, sectionName));

        return new ObservableCollection<StatusCardViewModel>
        {
            new(
                "Ready to pay",
                employeeCount > 0 ? $"{employeeCount:N0} people" : "No people",
                "Open payroll employees",
                employeeCount > 0 ? "success" : "warning",
                "Payroll:Employees"),
            new(
                "Needs review",
                payrollSectionCount > 0 ? "Review queue" : "Payroll not ready",
                "Open employee setup checks",
                "warning",
                "Payroll:Employees"),
            new(
                "Next pay date",
                payCalendarCount > 0 ? "Available" : "Not available",
                "Open next pay day",
                payCalendarCount > 0 ? "sync" : "warning",
                "Payroll:Next Pay Day"),
            new(
                "Recent pay runs",
                $"{payRunCount:N0}",
                payRunCount > 0 ? "Open pay runs" : "No pay runs to inspect",
                payRunCount > 0 ? "success" : "warning",
                "Payroll:Pay Runs"),
            new(
                "Payslips",
                $"{payslipCount:N0}",
                payslipCount > 0 ? "Open payslips" : "No payslips to inspect",
                payslipCount > 0 ? "success" : "warning",
                "Payroll:Payslips"),
            new(
                "Leave requests",
                $"{leaveCount:N0}",
                leaveCount > 0 ? "Open leave applications" : "No leave requests waiting",
                leaveCount > 0 ? "success" : "warning",
                "Payroll:Leave Applications"),
            new(
                "Payment details",
                bankAccountCount > 0 ? $"{bankAccountCount:N0} records" : "No bank details",
                "Open masked payment accounts",
                bankAccountCount > 0 ? "success" : "warning",
                "Payroll:Bank Accounts"),
            new("Privacy mode", "Locked", "Open payroll settings", "sync", "Payroll:Payroll Settings")
        };
    }

    /// <summary>
    /// Each metric takes its value from SectionCount rather than a numeric record count. The last
    /// metric echoes the caller's state string unchanged.
    /// </summary>
    private static ObservableCollection<DetailMetricViewModel> PayrollMetrics(GardeVoImportResult result, string state)
    {
        return new ObservableCollection<DetailMetricViewModel>
        {
                new DetailMetricViewModel("Employees imported", SectionCount(result, "PayrollEmployees"), "", "", "", "", false, "", "", "", ""),
                new DetailMetricViewModel("Bank accounts", SectionCount(result, "PayrollEmployeeBankAccounts"), "", "", "", "", false, "", "", "", ""),
                new DetailMetricViewModel("Pay runs", SectionCount(result, "PayrollPayRuns"), "", "", "", "", false, "", "", "", ""),
                new DetailMetricViewModel("Payslips", SectionCount(result, "PayrollPayslips"), "", "", "", "", false, "", "", "", ""),
                new DetailMetricViewModel("Leave applications", SectionCount(result, "PayrollLeaveApplications"), "", "", "", "", false, "", "", "", ""),
                new DetailMetricViewModel("Sensitive data", "Masked by default; Reveal records PayrollSensitiveFieldReveal", "", "", "", "", false, "", "", "", ""),
                new DetailMetricViewModel("Source evidence", "Read-only", "", "", "", "", false, "", "", "", ""),
                new DetailMetricViewModel("Local review", "Overlay boundary", "", "", "", "", false, "", "", "", ""),
                new DetailMetricViewModel("State", state, "", "", "", "", false, "", "", "", "")
        };
    }

    /// <summary>
    /// Always returns the same six workbench rows, whatever the counts. The counts decide only the
    /// amounts, statuses and detail text, and the missing-essentials row is always "Needs review".
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildPayrollOverviewRows(GardeVoImportResult result)
    {
        var employees = SectionRecordCount(result, "PayrollEmployees") + SectionRecordCount(result, "Employees");
        var payRuns = SectionRecordCount(result, "PayrollPayRuns");
        var payslips = SectionRecordCount(result, "PayrollPayslips");
        var leave = SectionRecordCount(result, "PayrollLeaveApplications");
        var bankAccounts = SectionRecordCount(result, "PayrollEmployeeBankAccounts");
        var calendars = SectionRecordCount(result, "PayrollCalendars");
        var payTemplates = SectionRecordCount(result, "PayrollPayTemplates");

        return new ObservableCollection<WorkItemRowViewModel>
        {
            PayrollWorkbenchRow("PAY-WHO", "No employees available for payroll review", "People to pay", $"{employees:N0} people", employees > 0 ? "Ready" : "Blocked", "Employees", "No payroll employee records", "Review people", "Open Employees", "Masked profile data", "Read-only"),
            PayrollWorkbenchRow("PAY-NEXT", "Next pay date not available", "Upcoming payroll", calendars > 0 ? "Calendar available" : "No date", calendars > 0 ? "Ready" : "Blocked", "Next pay day", "No payroll calendar/pay run date", "Review calendars", "Open Next Pay Day", "Date only", "Read-only"),
            PayrollWorkbenchRow("PAY-MISSING", "Missing employee essentials", "Review queue", "Bank, tax, template", "Needs review", "Employee checks", $"{bankAccounts:N0} bank / {payTemplates:N0} templates", "Clear missing details", "Open Employees", "Sensitive", "Planned overlay"),
            PayrollWorkbenchRow("PAY-RUNS", "No recent pay runs to review", "Pay runs", $"{payRuns:N0} runs", payRuns > 0 ? "Ready" : "Empty", "Pay runs", payslips > 0 ? $"{payslips:N0} payslips" : "No payslips", "Review pay runs", "Open Pay Runs", "Payslip pay masked", "Read-only"),
            PayrollWorkbenchRow("PAY-LEAVE", "No leave requests waiting", "Leave", $"{leave:N0} requests", leave > 0 ? "Review" : "Empty", "Leave applications", "No leave balance projection", "Review leave", "Open Leave Applications", "Leave data masked", "Read-only"),
            PayrollWorkbenchRow("PAY-EVIDENCE", "Payroll data is present as an empty backup area", "Evidence", "0 payroll records", "Source empty", "Backup snapshot", "Captured 2026-05-27", "Use as audit context", "View Source Evidence", "No sensitive values shown", "Evidence only")
        };
    }

    /// <summary>
    /// Only statuses containing "Ready" in any case get the "success" tone. "Blocked", "Empty",
    /// "Review", "Needs review" and "Source empty" all get "warning". The amount fills two columns,
    /// and when and peopleOrDetail take the date and detail positions.
    /// </summary>
    private static WorkItemRowViewModel PayrollWorkbenchRow(
        string reference,
        string name,
        string workArea,
        string amount,
        string status,
        string when,
        string peopleOrDetail,
        string nextStep,
        string action,
        string privacy,
        string capability)
    {
        return new WorkItemRowViewModel(
            reference,
            name,
            workArea,
            amount,
            status,
            status.Contains("Ready", StringComparison.OrdinalIgnoreCase) ? "success" : "warning",
            "Available",
            nextStep,
            when,
            peopleOrDetail,
            amount,
            privacy,
            action,
            "Mapped in payroll workspace",
            capability);
    }

    /// <summary>
    /// Produces four inspector events. The readiness event depends on the combined employee count,
    /// and the evidence event on whether any payroll section has records. The other two are fixed
    /// text.
    /// </summary>
    private static ObservableCollection<InspectorEventViewModel> PayrollOverviewInspector(GardeVoImportResult result)
    {
        var employees = SectionRecordCount(result, "PayrollEmployees") + SectionRecordCount(result, "Employees");
        var hasAnyPayrollData = PayrollSectionNames.Sum(sectionName => SectionRecordCount(result, sectionName)) > 0;
        return new ObservableCollection<InspectorEventViewModel>
        {
            new("Payroll readiness", employees > 0 ? $"{employees:N0} employees are available for review." : "Payroll cannot be reviewed as a live pay cycle yet because there are no employee records in this backup.", employees > 0 ? "Ready" : "Blocked"),
            new("What to clear", "Before authoring payroll, Jalsavo needs employee, bank, tax, pay-template, calendar, pay-run, and payslip evidence or local payroll authoring support.", "Review"),
            new("Privacy", "Bank, tax, DOB, address, pay-rate, payslip, and payment fields are masked by default. Reveal is explicit and audited.", "Locked"),
            new("Evidence context", hasAnyPayrollData ? "Payroll rows are available as read-only evidence." : "The backup contains payroll sections but no payroll records, so user-facing payroll lists show honest empty states.", "Read-only")
        };
    }
}
