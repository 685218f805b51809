/*
 * Builds the read-only payroll surfaces of the demo workspace from a GardeVo import result. A
 * surface key picks a row builder. The builder takes the latest snapshots of the named source
 * sections, reads fields from each snapshot's raw XML, and looks up other payroll sections
 * (employee names, calendar names, pay-run payment dates, payslips) to fill the display rows. A
 * builder that finds no snapshots returns a single "Empty import surface" placeholder, which
 * BuildPayrollEvidenceRows then restates as an empty or absent source section.
 * PayrollEvidenceSection wraps the rows with cards, metrics and an inspector, and BuildPayrollRows
 * returns the same rows without the placeholder.
 */
using Jalsavo.Import.GardeVo;
using Jalsavo.Import.Qbo;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// Puts one payroll section together: cards and metrics come from the whole import result,
    /// while the rows depend on surfaceKey. The same surfaceKey chooses the row builder and is
    /// stored on the view model, so the two always refer to the same surface. Module is always
    /// "Payroll".
    /// </summary>
    private static WorkspaceSectionViewModel PayrollEvidenceSection(
        GardeVoImportResult result,
        string title,
        string heading,
        string description,
        string inspectorTitle,
        IReadOnlyCollection<string> sectionNames,
        string prefix,
        string rowType,
        string emptyMessage,
        string metricState,
        string inspectorEvidence,
        string inspectorWorkflow,
        string surfaceKey)
    {
        // rowType is used twice here: for the inspector and, only when surfaceKey has no named
        // builder, for the fallback snapshot rows.
        return new WorkspaceSectionViewModel(
            title,
            heading,
            description,
            inspectorTitle,
            BuildPayrollCards(result),
            BuildPayrollEvidenceRows(result, sectionNames, prefix, rowType, emptyMessage, surfaceKey),
            PayrollMetrics(result, metricState),
            StandardInspector(rowType, inspectorEvidence, inspectorWorkflow),
            Module: "Payroll",
            SurfaceKey: surfaceKey);
    }

    /// <summary>
    /// The rows of one payroll surface built from the result's snapshots, without the placeholder
    /// row an empty surface gets.
    /// </summary>
    internal static IReadOnlyList<WorkItemRowViewModel> BuildPayrollRows(GardeVoImportResult result, IReadOnlyCollection<string> sectionNames, string prefix, string surfaceKey) =>
        BuildPayrollEvidenceRows(result, sectionNames, prefix, string.Empty, string.Empty, surfaceKey).Where(row => row.Type != "Empty import surface").ToArray();

    /// <summary>
    /// Sends each surface key to its own builder and then rewrites the lone placeholder row those
    /// builders produce when they find nothing. The named builders ignore rowType. That is why
    /// BuildPayrollRows can pass empty strings for rowType and emptyMessage without changing real
    /// rows.
    /// </summary>
    private static System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel> BuildPayrollEvidenceRows(
        GardeVoImportResult result,
        IReadOnlyCollection<string> sectionNames,
        string prefix,
        string rowType,
        string emptyMessage,
        string surfaceKey)
    {
        // Keys must match exactly, including case and the "&" in "Payroll:Salary & Wages". Any
        // other key falls through to the generic snapshot rows tagged "Read-only evidence".
        var rows = surfaceKey switch
        {
            "Payroll:Employees" => BuildPayrollEmployeeRows(result, sectionNames, prefix, emptyMessage),
            "Payroll:Bank Accounts" => BuildPayrollBankAccountRows(result, sectionNames, prefix, emptyMessage),
            "Payroll:Salary & Wages" => BuildPayrollSalaryWageRows(result, sectionNames, prefix, emptyMessage),
            "Payroll:Leave Applications" => BuildPayrollLeaveRows(result, sectionNames, prefix, emptyMessage),
            "Payroll:Pay Runs" => BuildPayrollPayRunRows(result, sectionNames, prefix, emptyMessage),
            "Payroll:Payslips" => BuildPayrollPayslipRows(result, sectionNames, prefix, emptyMessage),
            "Payroll:Pay Templates" => BuildPayrollPayTemplateRows(result, sectionNames, prefix, emptyMessage),
            "Payroll:Pay Items" => BuildPayrollPayItemRows(result, sectionNames, prefix, emptyMessage),
            "Payroll:Next Pay Day" => BuildPayrollNextPayDayRows(result, sectionNames, prefix, emptyMessage),
            "Payroll:Timesheets" => BuildPayrollTimesheetRows(result, sectionNames, prefix, emptyMessage),
            "Payroll:Calendars" => BuildPayrollCalendarRows(result, sectionNames, prefix, emptyMessage),
            "Payroll:Super Funds" => BuildPayrollSuperFundRows(result, sectionNames, prefix, emptyMessage),
            "Payroll:Payroll Settings" => BuildPayrollSettingsRows(result, sectionNames, prefix, emptyMessage),
            _ => BuildSnapshotRows(result, sectionNames, prefix, rowType, emptyMessage, "Read-only evidence")
        };

        // Only a result of exactly one row whose Type is the placeholder text counts as empty.
        // Real rows, and any count other than one, are returned untouched.
        if (rows.Count != 1 || rows[0].Type != "Empty import surface")
        {
            return rows;
        }

        // "Source section empty" needs at least one named section to exist with RecordCount 0. A
        // section that is missing, or present with records that produced no rows, gives "Source
        // section absent". For example, if one of the names maps to a summary with RecordCount 0,
        // the row shows Status "No records". If no name is in result.Sections, it shows
        // "Unavailable".
        var sectionState = sectionNames.Any(sectionName => result.Sections.TryGetValue(sectionName, out var summary) && summary.RecordCount == 0)
            ? "Source section empty"
            : "Source section absent";
        // Writing back through the indexer swaps the placeholder inside the same
        // ObservableCollection instead of building a new list. The with-expression keeps the
        // placeholder's Type, so BuildPayrollRows can still filter it out afterwards.
        rows[0] = rows[0] with
        {
            Status = sectionState == "Source section empty" ? "No records" : "Unavailable",
            SourceStatus = sectionState,
            LocalOperationalStatus = "Review only",
            SentState = "No date",
            PaymentState = "No people",
            AmountPaid = "0",
            AmountDue = "Masked",
            DueState = "Not available yet",
            RemoteSyncStatus = "Workspace only",
            CapabilityState = "Read-only"
        };
        return rows;
    }

    /// <summary>
    /// Builds one row per employee snapshot and adds three cross-checks from other payroll
    /// sections: whether a pay template exists, whether a bank account exists, and the date of the
    /// latest payslip. The candidate id element names tell LatestPayrollSnapshots how to identify
    /// an employee snapshot.
    /// </summary>
    private static System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel> BuildPayrollEmployeeRows(
        GardeVoImportResult result,
        IReadOnlyCollection<string> sectionNames,
        string prefix,
        string emptyMessage)
    {
        var snapshots = LatestPayrollSnapshots(result, sectionNames, ["EmployeeId", "EmployeeID", "Id"]);
        if (snapshots.Length == 0)
        {
            return EmptyRows(prefix, emptyMessage, "Read-only evidence");
        }

        // Each id set comes from the named section's EmployeeId or EmployeeID element. Employees
        // are matched by their own EmployeeId text, so an employee record with no id element
        // cannot match any bank or template entry.
        var bankEmployeeIds = PayrollSnapshotIds(result, ["PayrollEmployeeBankAccounts"], ["EmployeeId", "EmployeeID"]);
        var templateEmployeeIds = PayrollSnapshotIds(result, ["PayrollPayTemplates"], ["EmployeeId", "EmployeeID"]);
        var leaveEmployeeIds = PayrollSnapshotIds(result, ["PayrollLeaveApplications"], ["EmployeeId", "EmployeeID"]);
        // Payslips are grouped by employee id, ignoring case. Within a group, the snapshot with
        // the highest PayrollSnapshotSortKey under ordinal string order is kept. The dictionary
        // then answers "latest payslip for this employee" in one lookup for each row.
        var payslipsByEmployee = LatestPayrollSnapshots(result, ["PayrollPayslips"], ["PayslipId", "PayslipID", "Id"])
            .GroupBy(snapshot => FirstXmlText(snapshot.RawXml, ["EmployeeId", "EmployeeID"], string.Empty), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.OrderByDescending(PayrollSnapshotSortKey, StringComparer.Ordinal).First(),
                StringComparer.OrdinalIgnoreCase);

        return new System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel>(snapshots
            .Select((snapshot, index) =>
            {
                var raw = snapshot.RawXml;
                var employeeId = FirstXmlText(raw, ["EmployeeId", "EmployeeID"], string.Empty);
                var name = PayrollEmployeeName(raw);
                var email = FirstXmlText(raw, ["EmailAddress", "Email"], "No email");
                var status = DisplayStatus(FirstXmlText(raw, ["Status", "EmploymentStatus"], "Imported"));
                var startDate = FormatRawDate(FirstXmlText(raw, ["StartDate"], "No start date"));
                _ = FormatRawDate(FirstXmlText(raw, ["EndDate", "TerminationDate"], "No end date"));
                var basis = FirstXmlText(raw, ["EmploymentType", "EmploymentBasis", "RegionCode"], "AU");
                var templateState = templateEmployeeIds.Contains(employeeId) ? "Template recorded" : "Missing template";
                var bankState = bankEmployeeIds.Contains(employeeId) ? "Bank recorded" : "Missing bank";
                _ = leaveEmployeeIds.Contains(employeeId);
                // The payslip's PaymentDate is used first, then its CapturedDateUtc. Employees
                // with no grouped payslip get "No payslip".
                var lastPayslip = payslipsByEmployee.TryGetValue(employeeId, out var payslip)
                    ? FormatRawDate(FirstXmlText(payslip.RawXml, ["PaymentDate", "CapturedDateUtc"], "Payslip captured"))
                    : "No payslip";

                // The employee number comes from the row's position in the snapshot array. The
                // same number goes into the document reference and the last column, so any change
                // to the snapshot order renumbers employees.
                return new WorkItemRowViewModel(
                    DocumentReference(prefix, EmployeeNumber(index), snapshot.GardeVoId),
                    name,
                    email,
                    "-",
                    status,
                    StatusTone(status),
                    "Imported",
                    templateState,
                    startDate,
                    email,
                    basis,
                    lastPayslip,
                    bankState,
                    "Mapped source ID",
                    "Read-only",
                    0,
                    EmployeeNumber(index));
            }));
    }

    /// <summary>
    /// One row per bank account snapshot, labelled with the owning employee's name, which is looked
    /// up through PayrollEmployeeNameMap.
    /// </summary>
    private static System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel> BuildPayrollBankAccountRows(
        GardeVoImportResult result,
        IReadOnlyCollection<string> sectionNames,
        string prefix,
        string emptyMessage)
    {
        // The name map is built before the empty check, so it is built even when the surface has
        // no snapshots.
        var employeeNames = PayrollEmployeeNameMap(result);
        var snapshots = LatestPayrollSnapshots(result, sectionNames, ["BankAccountId", "Id"]);
        if (snapshots.Length == 0)
        {
            return EmptyRows(prefix, emptyMessage, "Read-only evidence");
        }

        return new System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel>(snapshots.Select(snapshot =>
        {
            var raw = snapshot.RawXml;
            var employee = PayrollEmployeeNameFor(raw, employeeNames);
            var accountNumber = FirstXmlText(raw, ["AccountNumber"], string.Empty);
            var split = PayrollPaymentSplit(raw);
            var accountName = FirstXmlText(raw, ["AccountName"], "Unnamed account");
            // The reference uses the employee name rather than an account id. Several accounts of
            // one employee share that part and differ only by GardeVoId. The account number is
            // always passed through MaskAccountNumber, and the BSB through FormatBsb, before
            // display.
            return new WorkItemRowViewModel(
                DocumentReference(prefix, employee, snapshot.GardeVoId),
                accountName,
                employee,
                "-",
                split,
                "sync",
                "Imported",
                "Review only",
                FormatBsb(FirstXmlText(raw, ["Bsb", "BSB"], "-")),
                MaskAccountNumber(accountNumber),
                FirstXmlText(raw, ["StatementText"], "-"),
                "Read-only",
                "Source evidence",
                "Mapped source ID",
                "Read-only",
                0,
                employee);
        }));
    }

    /// <summary>
    /// One row per salary-and-wages snapshot. The row's type and amount are chosen from whichever
    /// pay field is present.
    /// </summary>
    private static System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel> BuildPayrollSalaryWageRows(
        GardeVoImportResult result,
        IReadOnlyCollection<string> sectionNames,
        string prefix,
        string emptyMessage)
    {
        var employeeNames = PayrollEmployeeNameMap(result);
        var snapshots = LatestPayrollSnapshots(result, sectionNames, ["SalaryAndWagesId", "Id"]);
        if (snapshots.Length == 0)
        {
            return EmptyRows(prefix, emptyMessage, "Read-only evidence");
        }

        return new System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel>(snapshots.Select(snapshot =>
        {
            var raw = snapshot.RawXml;
            var employee = PayrollEmployeeNameFor(raw, employeeNames);
            var annual = FirstXmlText(raw, ["AnnualSalary"], string.Empty);
            var rate = FirstXmlText(raw, ["RatePerUnit", "Rate"], string.Empty);
            // AnnualSalary takes priority over RatePerUnit or Rate. For example, an empty
            // AnnualSalary with Rate "32.50" shows FormatRawMoney("32.50"). If both are blank, the
            // amount is "Not captured".
            var amount = !string.IsNullOrWhiteSpace(annual) ? FormatRawMoney(annual) : (!string.IsNullOrWhiteSpace(rate) ? FormatRawMoney(rate) : "Not captured");
            // The type follows the same priority as the amount: SALARY when an annual figure
            // exists, WAGES when only a rate exists, and EARNINGS when neither exists.
            var type = !string.IsNullOrWhiteSpace(annual) ? "SALARY" : (!string.IsNullOrWhiteSpace(rate) ? "WAGES" : "EARNINGS");
            var units = FirstXmlText(raw, ["NumberOfUnitsPerWeek"], string.Empty);
            // Trailing zeros and then a trailing dot are trimmed for display, e.g. "38.000"
            // becomes "38" and "37.50" becomes "37.5". A value with no decimal point such as "40"
            // is shown as given.
            var hours = !string.IsNullOrWhiteSpace(units) ? (units.Contains('.') ? units.TrimEnd('0').TrimEnd('.') : units) + " units/week" : "Source frequency";
            // The status is always "Active" with a success tone, whatever the source record says.
            // Blank weekly units show "Source frequency" instead of a units figure.
            return new WorkItemRowViewModel(
                DocumentReference(prefix, employee, snapshot.GardeVoId),
                type,
                employee,
                amount,
                "Active",
                "success",
                "Imported",
                hours,
                FormatRawDate(FirstXmlText(raw, ["EffectiveFrom", "StartDate"], "No date")),
                type,
                amount,
                "Read-only",
                "Source evidence",
                "Mapped source ID",
                "Read-only",
                0,
                employee);
        }));
    }

    /// <summary>
    /// One row per leave application. The leave type name is resolved by PayrollLeaveTypeName from
    /// either the name or the type id, and the period is shown as "start - end".
    /// </summary>
    private static System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel> BuildPayrollLeaveRows(
        GardeVoImportResult result,
        IReadOnlyCollection<string> sectionNames,
        string prefix,
        string emptyMessage)
    {
        var employeeNames = PayrollEmployeeNameMap(result);
        var snapshots = LatestPayrollSnapshots(result, sectionNames, ["LeaveApplicationId", "Id"]);
        if (snapshots.Length == 0)
        {
            return EmptyRows(prefix, emptyMessage, "Read-only evidence");
        }

        return new System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel>(snapshots.Select(snapshot =>
        {
            var raw = snapshot.RawXml;
            var employee = PayrollEmployeeNameFor(raw, employeeNames);
            var type = PayrollLeaveTypeName(FirstXmlText(raw, ["LeaveTypeName", "LeaveTypeId"], "Leave"));
            var start = FormatRawDate(FirstXmlText(raw, ["StartDate"], "No start"));
            var end = FormatRawDate(FirstXmlText(raw, ["EndDate"], "No end"));
            var units = FirstXmlText(raw, ["Units", "Hours"], "-");
            var status = DisplayStatus(FirstXmlText(raw, ["Status"], "Scheduled"));
            // These rows never link to a pay run. The units value fills both the amount column and
            // a later column, and falls back to "-".
            return new WorkItemRowViewModel(
                DocumentReference(prefix, employee, snapshot.GardeVoId),
                type,
                employee,
                units,
                status,
                StatusTone(status),
                "Imported",
                "No linked pay run",
                $"{start} - {end}",
                FirstXmlText(raw, ["PayOutType"], "Default"),
                units,
                "Read-only",
                "Source evidence",
                "Mapped source ID",
                "Read-only",
                0,
                employee);
        }));
    }

    /// <summary>
    /// Pay runs are listed newest first, and each row shows how many payslips refer to that run.
    /// </summary>
    private static System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel> BuildPayrollPayRunRows(
        GardeVoImportResult result,
        IReadOnlyCollection<string> sectionNames,
        string prefix,
        string emptyMessage)
    {
        var calendarNames = PayrollCalendarNameMap(result);
        // Payslips are counted per PayRunId, ignoring case. This count is built before the empty
        // check, so it runs even when there are no pay-run snapshots.
        var payslipsByRun = LatestPayrollSnapshots(result, ["PayrollPayslips"], ["PayslipId", "PayslipID", "Id"])
            .GroupBy(snapshot => FirstXmlText(snapshot.RawXml, ["PayRunId", "PayRunID"], string.Empty), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        var snapshots = LatestPayrollSnapshots(result, sectionNames, ["PayRunId", "PayRunID", "Id"]);
        if (snapshots.Length == 0)
        {
            return EmptyRows(prefix, emptyMessage, "Read-only evidence");
        }

        // The order is a descending ordinal comparison of raw text taken from PaymentDate, then
        // PeriodEndDate, then CapturedDateUtc. It only matches date order when that text is
        // year-first and fixed-width. Runs with none of the three elements get an empty key and
        // sort last.
        return new System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel>(snapshots.OrderByDescending(snapshot => FirstXmlText(snapshot.RawXml, ["PaymentDate", "PeriodEndDate", "CapturedDateUtc"], string.Empty), StringComparer.Ordinal)
            .Select(snapshot =>
            {
                var raw = snapshot.RawXml;
                var payRunId = FirstXmlText(raw, ["PayRunId", "PayRunID"], string.Empty);
                var calendar = PayrollCalendarNameFor(raw, calendarNames);
                var start = FormatRawDate(FirstXmlText(raw, ["PeriodStartDate"], "No start"));
                var end = FormatRawDate(FirstXmlText(raw, ["PeriodEndDate"], "No end"));
                var status = DisplayStatus(FirstXmlText(raw, ["Status"], "Imported"));
                // GetValueOrDefault gives 0 for a run with no payslips. N0 then formats the count
                // with the current culture's group separator and no decimals, so 1234 shows as
                // "1,234" under an English culture. NetPay fills two columns.
                return new WorkItemRowViewModel(
                    DocumentReference(prefix, payRunId, snapshot.GardeVoId),
                    calendar,
                    FirstXmlText(raw, ["RegionCode"], "AU payroll"),
                    FormatRawMoney(FirstXmlText(raw, ["NetPay"], "-")),
                    status,
                    StatusTone(status),
                    "Imported",
                    FormatRawMoney(FirstXmlText(raw, ["Tax"], "-")),
                    $"{start} - {end}",
                    FormatRawDate(FirstXmlText(raw, ["PaymentDate"], "No payment date")),
                    FormatRawMoney(FirstXmlText(raw, ["Wages", "Gross"], "-")),
                    FormatRawMoney(FirstXmlText(raw, ["NetPay"], "-")),
                    FormatRawMoney(FirstXmlText(raw, ["Super", "Superannuation"], "-")),
                    "Mapped source ID",
                    $"{payslipsByRun.GetValueOrDefault(payRunId):N0}",
                    0,
                    ShortId(payRunId, snapshot.GardeVoId));
            }));
    }

    /// <summary>
    /// Payslips are listed newest first by a payment date that PayrollPayslipPaymentDate resolves
    /// from the payslip itself and the pay-run date map.
    /// </summary>
    private static System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel> BuildPayrollPayslipRows(
        GardeVoImportResult result,
        IReadOnlyCollection<string> sectionNames,
        string prefix,
        string emptyMessage)
    {
        // The pay-run map is loaded once and passed to PayrollPayslipPaymentDate for both sorting
        // and display, so the order and the shown date come from the same lookup.
        var payRuns = PayrollPayRunPaymentDateMap(result);
        var snapshots = LatestPayrollSnapshots(result, sectionNames, ["PayslipId", "PayslipID", "Id"]);
        if (snapshots.Length == 0)
        {
            return EmptyRows(prefix, emptyMessage, "Read-only evidence");
        }

        // The sort is an ordinal comparison of the resolved date text, so it has the same
        // year-first requirement as the pay-run ordering.
        return new System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel>(snapshots.OrderByDescending(snapshot => PayrollPayslipPaymentDate(snapshot.RawXml, payRuns), StringComparer.Ordinal)
            .Select(snapshot =>
            {
                var raw = snapshot.RawXml;
                var payRunId = FirstXmlText(raw, ["PayRunId", "PayRunID"], string.Empty);
                var paymentDate = PayrollPayslipPaymentDate(raw, payRuns);
                // The status is always "Posted" with a success tone. The employee name is read
                // from the payslip's own EmployeeName element, not from the employee map, and
                // falls back to "Employee".
                return new WorkItemRowViewModel(
                    DocumentReference(prefix, FirstXmlText(raw, ["PayslipId", "PayslipID"], string.Empty), snapshot.GardeVoId),
                    ShortId(payRunId, null),
                    FirstXmlText(raw, ["EmployeeName"], "Employee"),
                    FormatRawMoney(FirstXmlText(raw, ["NetPay"], "-")),
                    "Posted",
                    "success",
                    "Imported",
                    FormatRawMoney(FirstXmlText(raw, ["Super", "Superannuation"], "-")),
                    FormatRawDate(paymentDate),
                    FormatRawMoney(FirstXmlText(raw, ["Tax"], "-")),
                    FormatRawMoney(FirstXmlText(raw, ["Deductions"], "-")),
                    "Source evidence",
                    FormatRawMoney(FirstXmlText(raw, ["NetPay"], "-")),
                    "Mapped source ID",
                    "Read-only",
                    0,
                    FirstXmlText(raw, ["EmployeeName"], "Employee"));
            }));
    }

    /// <summary>
    /// Pay template rows mostly carry fixed labels. Only the employee name and the captured date
    /// come from the snapshot.
    /// </summary>
    private static System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel> BuildPayrollPayTemplateRows(
        GardeVoImportResult result,
        IReadOnlyCollection<string> sectionNames,
        string prefix,
        string emptyMessage)
    {
        var employeeNames = PayrollEmployeeNameMap(result);
        // Empty handling and snapshot selection are left to PayrollGenericLatestRows, which
        // receives emptyMessage and the candidate id names. EmployeeId is one of those candidates,
        // so a template without its own id is identified by its employee.
        return PayrollGenericLatestRows(result, sectionNames, prefix, emptyMessage, ["PayTemplateId", "EmployeeId", "Id"], snapshot =>
        {
            var raw = snapshot.RawXml;
            var employee = PayrollEmployeeNameFor(raw, employeeNames);
            return new WorkItemRowViewModel(
                DocumentReference(prefix, employee, snapshot.GardeVoId),
                "Pay template",
                employee,
                "Read-only",
                "Imported",
                "sync",
                "Imported",
                "Super lines",
                FormatRawDate(FirstXmlText(raw, ["CapturedDateUtc"], "No date")),
                "Earnings lines",
                "Leave lines",
                "Source evidence",
                "Deductions",
                "Mapped source ID",
                "Read-only",
                0,
                employee);
        });
    }

    /// <summary>
    /// Pay items of several kinds share one surface. Earnings rates, deduction types and leave
    /// types are told apart only by which id element they carry.
    /// </summary>
    private static System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel> BuildPayrollPayItemRows(
        GardeVoImportResult result,
        IReadOnlyCollection<string> sectionNames,
        string prefix,
        string emptyMessage)
    {
        // The constructor call below passes 15 arguments. The remaining record parameters keep
        // their declared defaults.
        return PayrollGenericLatestRows(result, sectionNames, prefix, emptyMessage, ["PayItemId", "EarningsRateId", "DeductionTypeId", "LeaveTypeId", "Id"], snapshot =>
        {
            var raw = snapshot.RawXml;
            // The display name falls back through descriptive fields to EarningsRateId and Id, and
            // finally to "Pay item". So an item with no name elements shows its raw id.
            var name = FirstXmlText(raw, ["Name", "DisplayName", "Description", "EarningsRateId", "Id"], "Pay item");
            var type = FirstXmlText(raw, ["PayItemType", "Type", "RateType", "CalculationType"], "Payroll item");
            return new WorkItemRowViewModel(
                DocumentReference(prefix, name, snapshot.GardeVoId),
                name,
                type,
                "Read-only",
                type,
                "sync",
                "Imported",
                "Source evidence",
                FirstXmlText(raw, ["Category", "ExpenseAccountCode", "LiabilityAccountCode"], "-"),
                FirstXmlText(raw, ["RateType", "EarningsRateId", "Code"], "-"),
                FirstXmlText(raw, ["IsTaxable", "TaxTypeName", "IsExemptFromSuper"], "-"),
                "Read-only",
                "Read-only",
                "Mapped source ID",
                "Read-only");
        });
    }

    /// <summary>
    /// Next pay day rows are calendar rows reread: each calendar row's SentState becomes the shown
    /// next date.
    /// </summary>
    private static System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel> BuildPayrollNextPayDayRows(
        GardeVoImportResult result,
        IReadOnlyCollection<string> sectionNames,
        string prefix,
        string emptyMessage)
    {
        var rows = BuildPayrollCalendarRows(result, sectionNames, prefix, emptyMessage);
        // The placeholder is returned as it is. BuildPayrollEvidenceRows still recognises it and
        // rewrites it as empty or absent.
        if (rows.Count == 1 && rows[0].Type == "Empty import surface")
        {
            return rows;
        }

        // "No date" is the text that marks a calendar row without a next date. Such rows get Name
        // "No next date captured" and Status "Absent", and every other row shows its date with
        // "Available".
        return new System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel>(rows.Select(row => row with
        {
            Name = row.SentState == "No date" ? "No next date captured" : row.SentState,
            Status = row.SentState == "No date" ? "Absent" : "Available",
            AmountPaid = row.AmountPaid,
            LocalOperationalStatus = "Projection only",
            DueState = "No pay-run creation",
            AmountDue = "Read-only"
        }));
    }

    /// <summary>
    /// One row per timesheet, labelled with the employee name from the map and the period as "start
    /// - end".
    /// </summary>
    private static System.Collections.ObjectModel.ObservableCollection<WorkItemRowViewModel> BuildPayrollTimesheetRows(
        GardeVoImportResult result,
        IReadOnlyCollection<string> sectionNames,
        string prefix,
        string emptyMessage)
    {
        var employeeNames = PayrollEmployeeNameMap(result);
        return PayrollGenericLatestRows(result, sectionNames, prefix, emptyMessage, ["TimesheetId", "TimesheetID", "Id"], snapshot =>
        {
            var raw = snapshot.RawXml;
            var employee = PayrollEmployeeNameFor(raw, employeeNames);
            var start = FormatRawDate(FirstXmlText(raw, ["StartDate", "PeriodStartDate"], "No start"));
            var end = FormatRawDate(FirstXmlText(raw, ["EndDate", "PeriodEndDate"], "No end"));
            var status = DisplayStatus(FirstXmlText(raw, ["Status", "TimesheetStatus"], "Imported"));
            // Hours or TotalHours fills two columns. The linked pay run id is shown as given, or
            // "No pay run" when it is missing.
            return new WorkItemRowViewModel(
                DocumentReference(prefix, employee, snapshot.GardeVoId),
                "Timesheet",
                employee,
                FirstXmlText(raw, ["Hours", "TotalHours"], "-"),
                status,
                StatusTone(status),
                "Imported",
                "Source evidence",
                $"{start} - {end}",
                FirstXmlText(raw, ["Hours", "TotalHours"], "-"),
                FirstXmlText(raw, ["PayRunId", "PayRunID"], "No pay run"),
                "Read-only",
                "Read-only",
                "Mapped source ID",
                "Read-only",
                0,
                employee);
        });
    }
}
