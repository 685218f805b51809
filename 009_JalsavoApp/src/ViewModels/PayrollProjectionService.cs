using System.Globalization;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Jalsavo.Application.Payroll;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Projects the company file's payroll entity snapshots into rows per payroll section, with the
/// same row shapes the demo workspace builds from the backup XML. Each snapshot's payload JSON
/// carries the imported record's SectionName, SourceKey, GardeVoId and RawXml; sections with no
/// snapshots yield no rows.
/// </summary>
public sealed class PayrollProjectionService
{
    private static readonly CultureInfo AustralianCulture = CultureInfo.GetCultureInfo("en-AU");

    public IEnumerable<(string SectionKey, IReadOnlyList<PayrollProjectionRow> Rows)> ProjectRows(IReadOnlyList<PayrollEntitySnapshot> snapshots)
    {
        var source = snapshots.Select(ReadSnapshot).Where(snapshot => snapshot is not null).Select(snapshot => snapshot!).ToArray();
        yield return ("Payroll:Employees", EmployeeRows(source, ["PayrollEmployees", "Employees"], "PAYEMP"));
        yield return ("Payroll:Bank Accounts", BankAccountRows(source, ["PayrollEmployeeBankAccounts"], "PAYBANK"));
        yield return ("Payroll:Salary & Wages", SalaryWageRows(source, ["PayrollSalaryAndWages"], "PAYWAGE"));
        yield return ("Payroll:Leave Applications", LeaveRows(source, ["PayrollLeaveApplications"], "PAYLEAVE"));
        yield return ("Payroll:Pay Runs", PayRunRows(source, ["PayrollPayRuns"], "PAYRUN"));
        yield return ("Payroll:Payslips", PayslipRows(source, ["PayrollPayslips"], "PAYSLIP"));
        yield return ("Payroll:Pay Templates", PayTemplateRows(source, ["PayrollPayTemplates"], "PAYTPL"));
        yield return ("Payroll:Pay Items", PayItemRows(source, ["PayrollPayItems"], "PAYITEM"));
        yield return ("Payroll:Next Pay Day", NextPayDayRows(source, ["PayrollCalendars", "PayrollPayRuns"], "PAYNEXT"));
        yield return ("Payroll:Timesheets", TimesheetRows(source, ["PayrollTimesheets", "PayrollTimesheetLines"], "PAYTIME"));
        yield return ("Payroll:Calendars", CalendarRows(source, ["PayrollCalendars"], "PAYCAL"));
        yield return ("Payroll:Super Funds", SuperFundRows(source, ["PayrollSuperFunds", "PayrollPayTemplates", "PayrollEmployees"], "PAYSUPER"));
        yield return ("Payroll:Payroll Settings", SettingsRows(source, ["PayrollSettings", "PayrollCalendars", "PayrollPayItems"], "PAYSET"));
    }

    private sealed record SourceRow(string SectionName, string SourceKey, int? GardeVoId, string RawXml);

    /// <summary>
    /// A payload that is not JSON or carries no RawXml is skipped.
    /// </summary>
    private static SourceRow? ReadSnapshot(PayrollEntitySnapshot snapshot)
    {
        try
        {
            using var document = JsonDocument.Parse(snapshot.PayloadJson);
            var root = document.RootElement;
            var rawXml = JsonText(root, "RawXml");
            if (string.IsNullOrWhiteSpace(rawXml))
            {
                return null;
            }

            int? gardeVoId = root.TryGetProperty("GardeVoId", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt32() : null;
            return new SourceRow(JsonText(root, "SectionName"), SafeText(JsonText(root, "SourceKey"), snapshot.EntityId), gardeVoId, rawXml);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string JsonText(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;

    private static PayrollProjectionRow Row(
        string reference, string name, string type, string amount, string status, string tone, string sourceStatus, string localOperationalStatus,
        string sentState, string paymentState, string amountPaid, string amountDue, string dueState, string capabilityState, string displayReference = "") =>
        new(reference, name, type, amount, status, tone, sourceStatus, localOperationalStatus, sentState, paymentState, amountPaid, amountDue, dueState, "Mapped source ID", capabilityState, displayReference);

    private static PayrollProjectionRow[] EmployeeRows(SourceRow[] source, string[] sections, string prefix)
    {
        var bankEmployeeIds = SnapshotIds(source, ["PayrollEmployeeBankAccounts"], ["EmployeeId", "EmployeeID"]);
        var templateEmployeeIds = SnapshotIds(source, ["PayrollPayTemplates"], ["EmployeeId", "EmployeeID"]);
        var payslipsByEmployee = Latest(source, ["PayrollPayslips"], ["PayslipId", "PayslipID", "Id"])
            .GroupBy(snapshot => FirstXmlText(snapshot.RawXml, ["EmployeeId", "EmployeeID"], string.Empty), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(SortKey, StringComparer.Ordinal).First(), StringComparer.OrdinalIgnoreCase);
        return Latest(source, sections, ["EmployeeId", "EmployeeID", "Id"]).Select((snapshot, index) =>
        {
            var raw = snapshot.RawXml;
            var employeeId = FirstXmlText(raw, ["EmployeeId", "EmployeeID"], string.Empty);
            var email = FirstXmlText(raw, ["EmailAddress", "Email"], "No email");
            var status = DisplayStatus(FirstXmlText(raw, ["Status", "EmploymentStatus"], "Imported"));
            var lastPayslip = payslipsByEmployee.TryGetValue(employeeId, out var payslip)
                ? FormatRawDate(FirstXmlText(payslip.RawXml, ["PaymentDate", "CapturedDateUtc"], "Payslip captured"))
                : "No payslip";
            var number = $"EMP-{index + 1:0000}";
            return Row(
                DocumentReference(prefix, number, snapshot.GardeVoId), EmployeeName(raw), email, "-", status, StatusTone(status), "Imported",
                templateEmployeeIds.Contains(employeeId) ? "Template recorded" : "Missing template",
                FormatRawDate(FirstXmlText(raw, ["StartDate"], "No start date")), email,
                FirstXmlText(raw, ["EmploymentType", "EmploymentBasis", "RegionCode"], "AU"), lastPayslip,
                bankEmployeeIds.Contains(employeeId) ? "Bank recorded" : "Missing bank", "Read-only", number);
        }).ToArray();
    }

    private static PayrollProjectionRow[] BankAccountRows(SourceRow[] source, string[] sections, string prefix)
    {
        var employeeNames = EmployeeNameMap(source);
        return Latest(source, sections, ["BankAccountId", "Id"]).Select(snapshot =>
        {
            var raw = snapshot.RawXml;
            var employee = EmployeeNameFor(raw, employeeNames);
            return Row(
                DocumentReference(prefix, employee, snapshot.GardeVoId), FirstXmlText(raw, ["AccountName"], "Unnamed account"), employee, "-",
                PaymentSplit(raw), "sync", "Imported", "Review only", FormatBsb(FirstXmlText(raw, ["Bsb", "BSB"], "-")),
                MaskAccountNumber(FirstXmlText(raw, ["AccountNumber"], string.Empty)), FirstXmlText(raw, ["StatementText"], "-"),
                "Read-only", "Source evidence", "Read-only", employee);
        }).ToArray();
    }

    private static PayrollProjectionRow[] SalaryWageRows(SourceRow[] source, string[] sections, string prefix)
    {
        var employeeNames = EmployeeNameMap(source);
        return Latest(source, sections, ["SalaryAndWagesId", "Id"]).Select(snapshot =>
        {
            var raw = snapshot.RawXml;
            var employee = EmployeeNameFor(raw, employeeNames);
            var annual = FirstXmlText(raw, ["AnnualSalary"], string.Empty);
            var rate = FirstXmlText(raw, ["RatePerUnit", "Rate"], string.Empty);
            var amount = !string.IsNullOrWhiteSpace(annual) ? FormatRawMoney(annual) : (!string.IsNullOrWhiteSpace(rate) ? FormatRawMoney(rate) : "Not captured");
            var type = !string.IsNullOrWhiteSpace(annual) ? "SALARY" : (!string.IsNullOrWhiteSpace(rate) ? "WAGES" : "EARNINGS");
            var units = FirstXmlText(raw, ["NumberOfUnitsPerWeek"], string.Empty);
            var hours = !string.IsNullOrWhiteSpace(units) ? units.TrimEnd('0').TrimEnd('.') + " units/week" : "Source frequency";
            return Row(
                DocumentReference(prefix, employee, snapshot.GardeVoId), type, employee, amount, "Active", "success", "Imported", hours,
                FormatRawDate(FirstXmlText(raw, ["EffectiveFrom", "StartDate"], "No date")), type, amount, "Read-only", "Source evidence", "Read-only", employee);
        }).ToArray();
    }

    private static PayrollProjectionRow[] LeaveRows(SourceRow[] source, string[] sections, string prefix)
    {
        var employeeNames = EmployeeNameMap(source);
        return Latest(source, sections, ["LeaveApplicationId", "Id"]).Select(snapshot =>
        {
            var raw = snapshot.RawXml;
            var employee = EmployeeNameFor(raw, employeeNames);
            var units = FirstXmlText(raw, ["Units", "Hours"], "-");
            var status = DisplayStatus(FirstXmlText(raw, ["Status"], "Scheduled"));
            return Row(
                DocumentReference(prefix, employee, snapshot.GardeVoId), LeaveTypeName(FirstXmlText(raw, ["LeaveTypeName", "LeaveTypeId"], "Leave")), employee, units,
                status, StatusTone(status), "Imported", "No linked pay run",
                $"{FormatRawDate(FirstXmlText(raw, ["StartDate"], "No start"))} - {FormatRawDate(FirstXmlText(raw, ["EndDate"], "No end"))}",
                FirstXmlText(raw, ["PayOutType"], "Default"), units, "Read-only", "Source evidence", "Read-only", employee);
        }).ToArray();
    }

    private static PayrollProjectionRow[] PayRunRows(SourceRow[] source, string[] sections, string prefix)
    {
        var calendarNames = Latest(source, ["PayrollCalendars"], ["PayrollCalendarId", "CalendarId", "Id"])
            .Select(snapshot => (Id: FirstXmlText(snapshot.RawXml, ["PayrollCalendarId", "CalendarId"], string.Empty), Name: FirstXmlText(snapshot.RawXml, ["Name", "CalendarName"], "Payroll calendar")))
            .Where(calendar => !string.IsNullOrWhiteSpace(calendar.Id))
            .GroupBy(calendar => calendar.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Name, StringComparer.OrdinalIgnoreCase);
        var payslipsByRun = Latest(source, ["PayrollPayslips"], ["PayslipId", "PayslipID", "Id"])
            .GroupBy(snapshot => FirstXmlText(snapshot.RawXml, ["PayRunId", "PayRunID"], string.Empty), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        return Latest(source, sections, ["PayRunId", "PayRunID", "Id"])
            .OrderByDescending(snapshot => FirstXmlText(snapshot.RawXml, ["PaymentDate", "PeriodEndDate", "CapturedDateUtc"], string.Empty), StringComparer.Ordinal)
            .Select(snapshot =>
            {
                var raw = snapshot.RawXml;
                var payRunId = FirstXmlText(raw, ["PayRunId", "PayRunID"], string.Empty);
                var calendarId = FirstXmlText(raw, ["PayrollCalendarId", "CalendarId"], string.Empty);
                var calendar = calendarNames.TryGetValue(calendarId, out var name) ? name : FirstXmlText(raw, ["Name", "CalendarName"], "Payroll calendar");
                var status = DisplayStatus(FirstXmlText(raw, ["Status"], "Imported"));
                var netPay = FormatRawMoney(FirstXmlText(raw, ["NetPay"], "-"));
                return Row(
                    DocumentReference(prefix, payRunId, snapshot.GardeVoId), calendar, FirstXmlText(raw, ["RegionCode"], "AU payroll"), netPay, status, StatusTone(status),
                    "Imported", FormatRawMoney(FirstXmlText(raw, ["Tax"], "-")),
                    $"{FormatRawDate(FirstXmlText(raw, ["PeriodStartDate"], "No start"))} - {FormatRawDate(FirstXmlText(raw, ["PeriodEndDate"], "No end"))}",
                    FormatRawDate(FirstXmlText(raw, ["PaymentDate"], "No payment date")), FormatRawMoney(FirstXmlText(raw, ["Wages", "Gross"], "-")), netPay,
                    FormatRawMoney(FirstXmlText(raw, ["Super", "Superannuation"], "-")), $"{payslipsByRun.GetValueOrDefault(payRunId):N0}", ShortId(payRunId, snapshot.GardeVoId));
            }).ToArray();
    }

    private static PayrollProjectionRow[] PayslipRows(SourceRow[] source, string[] sections, string prefix)
    {
        var payRunDates = Latest(source, ["PayrollPayRuns"], ["PayRunId", "PayRunID", "Id"])
            .Select(snapshot => (Id: FirstXmlText(snapshot.RawXml, ["PayRunId", "PayRunID"], string.Empty), Date: FirstXmlText(snapshot.RawXml, ["PaymentDate"], string.Empty)))
            .Where(payRun => !string.IsNullOrWhiteSpace(payRun.Id))
            .GroupBy(payRun => payRun.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Date, StringComparer.OrdinalIgnoreCase);
        string PaymentDate(string raw)
        {
            var own = FirstXmlText(raw, ["PaymentDate"], string.Empty);
            return !string.IsNullOrWhiteSpace(own)
                ? own
                : payRunDates.TryGetValue(FirstXmlText(raw, ["PayRunId", "PayRunID"], string.Empty), out var date) ? date : FirstXmlText(raw, ["CapturedDateUtc"], "No payment date");
        }

        return Latest(source, sections, ["PayslipId", "PayslipID", "Id"])
            .OrderByDescending(snapshot => PaymentDate(snapshot.RawXml), StringComparer.Ordinal)
            .Select(snapshot =>
            {
                var raw = snapshot.RawXml;
                var employee = FirstXmlText(raw, ["EmployeeName"], "Employee");
                var netPay = FormatRawMoney(FirstXmlText(raw, ["NetPay"], "-"));
                return Row(
                    DocumentReference(prefix, FirstXmlText(raw, ["PayslipId", "PayslipID"], string.Empty), snapshot.GardeVoId),
                    ShortId(FirstXmlText(raw, ["PayRunId", "PayRunID"], string.Empty), null), employee, netPay, "Posted", "success", "Imported",
                    FormatRawMoney(FirstXmlText(raw, ["Super", "Superannuation"], "-")), FormatRawDate(PaymentDate(raw)), FormatRawMoney(FirstXmlText(raw, ["Tax"], "-")),
                    FormatRawMoney(FirstXmlText(raw, ["Deductions"], "-")), "Source evidence", netPay, "Read-only", employee);
            }).ToArray();
    }

    private static PayrollProjectionRow[] PayTemplateRows(SourceRow[] source, string[] sections, string prefix)
    {
        var employeeNames = EmployeeNameMap(source);
        return Latest(source, sections, ["PayTemplateId", "EmployeeId", "Id"]).Select(snapshot =>
        {
            var employee = EmployeeNameFor(snapshot.RawXml, employeeNames);
            return Row(
                DocumentReference(prefix, employee, snapshot.GardeVoId), "Pay template", employee, "Read-only", "Imported", "sync", "Imported", "Super lines",
                FormatRawDate(FirstXmlText(snapshot.RawXml, ["CapturedDateUtc"], "No date")), "Earnings lines", "Leave lines", "Source evidence", "Deductions", "Read-only", employee);
        }).ToArray();
    }

    private static PayrollProjectionRow[] PayItemRows(SourceRow[] source, string[] sections, string prefix)
    {
        return Latest(source, sections, ["PayItemId", "EarningsRateId", "DeductionTypeId", "LeaveTypeId", "Id"]).Select(snapshot =>
        {
            var raw = snapshot.RawXml;
            var name = FirstXmlText(raw, ["Name", "DisplayName", "Description", "EarningsRateId", "Id"], "Pay item");
            var type = FirstXmlText(raw, ["PayItemType", "Type", "RateType", "CalculationType"], "Payroll item");
            return Row(
                DocumentReference(prefix, name, snapshot.GardeVoId), name, type, "Read-only", type, "sync", "Imported", "Source evidence",
                FirstXmlText(raw, ["Category", "ExpenseAccountCode", "LiabilityAccountCode"], "-"), FirstXmlText(raw, ["RateType", "EarningsRateId", "Code"], "-"),
                FirstXmlText(raw, ["IsTaxable", "TaxTypeName", "IsExemptFromSuper"], "-"), "Read-only", "Read-only", "Read-only");
        }).ToArray();
    }

    /// <summary>
    /// Next Pay Day reuses the calendar rows and reads each row's SentState as the next pay date.
    /// </summary>
    private static PayrollProjectionRow[] NextPayDayRows(SourceRow[] source, string[] sections, string prefix)
    {
        return CalendarRows(source, sections, prefix).Select(row => row with
        {
            Name = row.SentState == "No date" ? "No next date captured" : row.SentState,
            Status = row.SentState == "No date" ? "Absent" : "Available",
            LocalOperationalStatus = "Projection only",
            DueState = "No pay-run creation",
            AmountDue = "Read-only"
        }).ToArray();
    }

    private static PayrollProjectionRow[] TimesheetRows(SourceRow[] source, string[] sections, string prefix)
    {
        var employeeNames = EmployeeNameMap(source);
        return Latest(source, sections, ["TimesheetId", "TimesheetID", "Id"]).Select(snapshot =>
        {
            var raw = snapshot.RawXml;
            var employee = EmployeeNameFor(raw, employeeNames);
            var hours = FirstXmlText(raw, ["Hours", "TotalHours"], "-");
            var status = DisplayStatus(FirstXmlText(raw, ["Status", "TimesheetStatus"], "Imported"));
            return Row(
                DocumentReference(prefix, employee, snapshot.GardeVoId), "Timesheet", employee, hours, status, StatusTone(status), "Imported", "Source evidence",
                $"{FormatRawDate(FirstXmlText(raw, ["StartDate", "PeriodStartDate"], "No start"))} - {FormatRawDate(FirstXmlText(raw, ["EndDate", "PeriodEndDate"], "No end"))}",
                hours, FirstXmlText(raw, ["PayRunId", "PayRunID"], "No pay run"), "Read-only", "Read-only", "Read-only", employee);
        }).ToArray();
    }

    private static PayrollProjectionRow[] CalendarRows(SourceRow[] source, string[] sections, string prefix)
    {
        return Latest(source, sections, ["PayrollCalendarId", "CalendarId", "Id"]).Select(snapshot =>
        {
            var raw = snapshot.RawXml;
            var name = FirstXmlText(raw, ["Name", "CalendarName"], "Payroll calendar");
            return Row(
                DocumentReference(prefix, name, snapshot.GardeVoId), FirstXmlText(raw, ["CalendarType", "PayFrequency"], "Calendar"), name, "-", "Imported", "sync",
                "Imported", "Read-only", FormatRawDate(FirstXmlText(raw, ["PaymentDate", "NextPayDate"], "No date")), "Employees mapped later",
                FormatRawDate(FirstXmlText(raw, ["StartDate"], "No start")), "Read-only", "Read-only", "Read-only", name);
        }).ToArray();
    }

    private static PayrollProjectionRow[] SuperFundRows(SourceRow[] source, string[] sections, string prefix)
    {
        return Latest(source, sections, ["SuperFundId", "SuperMembershipId", "Id"]).Select(snapshot =>
        {
            var name = FirstXmlText(snapshot.RawXml, ["Name", "FundName", "SuperFundName", "SuperMembershipID"], "Super fund");
            return Row(
                DocumentReference(prefix, name, snapshot.GardeVoId), name, "Superannuation", "Sensitive", "Imported", "sync", "Imported", "Source evidence",
                FirstXmlText(snapshot.RawXml, ["ABN", "USI", "RegistrationNumber"], "-"), "Employee usage", "Masked as needed", "Read-only", "Read-only", "Read-only");
        }).ToArray();
    }

    private static PayrollProjectionRow[] SettingsRows(SourceRow[] source, string[] sections, string prefix)
    {
        return Latest(source, sections, ["SettingComponentId", "ComponentId", "Name", "Id"]).Select(snapshot =>
        {
            var raw = snapshot.RawXml;
            var name = FirstXmlText(raw, ["Name", "ComponentName", "SettingName", "Id"], "Payroll setting");
            return Row(
                DocumentReference(prefix, name, snapshot.GardeVoId), name, FirstXmlText(raw, ["ComponentType", "Type", "RegionCode"], "Payroll settings"), "Read-only",
                "Imported", "sync", "Imported", "Source evidence", FormatRawDate(FirstXmlText(raw, ["CapturedDateUtc"], "No date")),
                FirstXmlText(raw, ["Value", "Status", "RegionCode"], "Captured"), "Source", "Read-only", "Read-only", "Read-only");
        }).ToArray();
    }

    /// <summary>
    /// Keeps the newest copy per first identity value (or SourceKey), ordered by display name.
    /// </summary>
    private static SourceRow[] Latest(SourceRow[] source, string[] sections, string[] identityFields)
    {
        return source
            .Where(snapshot => sections.Any(section => string.Equals(snapshot.SectionName, section, StringComparison.OrdinalIgnoreCase)))
            .GroupBy(snapshot => FirstXmlText(snapshot.RawXml, identityFields, snapshot.SourceKey), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(SortKey, StringComparer.Ordinal).First())
            .OrderBy(snapshot => FirstXmlText(snapshot.RawXml, ["EmployeeName", "AccountName", "Name", "DisplayName", "FirstName", "LastName", "PaymentDate", "EffectiveFrom", "CapturedDateUtc", "Id"], "Payroll row"), StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static HashSet<string> SnapshotIds(SourceRow[] source, string[] sections, string[] identityFields) =>
        Latest(source, sections, identityFields)
            .Select(snapshot => FirstXmlText(snapshot.RawXml, identityFields, string.Empty))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static string SortKey(SourceRow snapshot) =>
        $"{FirstXmlText(snapshot.RawXml, ["BackupLibraryId"], "0").PadLeft(12, '0')}|{FirstXmlText(snapshot.RawXml, ["CapturedDateUtc", "SourceUpdatedDateUtc"], string.Empty)}|{snapshot.GardeVoId?.ToString("D12", CultureInfo.InvariantCulture) ?? "000000000000"}";

    private static Dictionary<string, string> EmployeeNameMap(SourceRow[] source) =>
        Latest(source, ["PayrollEmployees", "Employees"], ["EmployeeId", "EmployeeID", "Id"])
            .Select(snapshot => (Id: FirstXmlText(snapshot.RawXml, ["EmployeeId", "EmployeeID"], string.Empty), Name: EmployeeName(snapshot.RawXml)))
            .Where(employee => !string.IsNullOrWhiteSpace(employee.Id))
            .GroupBy(employee => employee.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => SafeText(group.First().Name, "Employee"), StringComparer.OrdinalIgnoreCase);

    private static string EmployeeNameFor(string rawXml, Dictionary<string, string> employeeNames) =>
        employeeNames.TryGetValue(FirstXmlText(rawXml, ["EmployeeId", "EmployeeID"], string.Empty), out var name)
            ? name
            : FirstXmlText(rawXml, ["EmployeeName", "Name", "FirstName", "LastName"], "Employee");

    private static string EmployeeName(string rawXml)
    {
        var name = $"{FirstXmlText(rawXml, ["FirstName"], string.Empty).Trim()} {FirstXmlText(rawXml, ["LastName"], string.Empty).Trim()}".Trim();
        return string.IsNullOrWhiteSpace(name) ? FirstXmlText(rawXml, ["EmployeeName", "Name", "DisplayName"], "Employee") : name;
    }

    private static string PaymentSplit(string rawXml)
    {
        var amount = FirstXmlText(rawXml, ["Amount"], string.Empty);
        if (!string.IsNullOrWhiteSpace(amount))
        {
            return $"Fixed ({FormatRawMoney(amount)})";
        }

        return FirstXmlText(rawXml, ["Remainder"], string.Empty).Equals("true", StringComparison.OrdinalIgnoreCase) ? "Remainder" : "Split";
    }

    private static string LeaveTypeName(string sourceValue) => sourceValue switch
    {
        "15b5b149-afd8-4cbe-a76d-5a7b32baa374" => "Annual Leave",
        "59c622d5-d078-4566-81fe-f7e3ae045daf" => "Personal / Carer's Leave",
        _ => SafeText(sourceValue, "Leave")
    };

    private static string FormatBsb(string value)
    {
        var digits = new string(value.Where(char.IsDigit).ToArray());
        return digits.Length == 6 ? $"{digits[..3]}-{digits[3..]}" : SafeText(value, "-");
    }

    private static string MaskAccountNumber(string accountNumber)
    {
        var digits = new string(accountNumber.Where(char.IsDigit).ToArray());
        return digits.Length <= 4 ? "***" : $"***{digits[^4..]}";
    }

    private static string ShortId(string value, int? fallbackGardeVoId)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallbackGardeVoId?.ToString(CultureInfo.InvariantCulture) ?? "-";
        }

        return value.Length <= 8 ? value : value[..8];
    }

    private static string DocumentReference(string prefix, string number, int? gardeVoId) =>
        !string.IsNullOrWhiteSpace(number) ? number : gardeVoId is null ? prefix + "-unmapped" : prefix + "-" + gardeVoId.Value.ToString(CultureInfo.InvariantCulture);

    private static string DisplayStatus(string status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return "Local";
        }

        var value = status.Replace("_", " ", StringComparison.Ordinal).ToLowerInvariant();
        return AustralianCulture.TextInfo.ToTitleCase(value);
    }

    private static string StatusTone(string status) => status.ToUpperInvariant() switch
    {
        "AUTHORISED" or "PAID" or "ACTIVE" or "OK" => "success",
        "VOIDED" or "DELETED" or "ARCHIVED" => "danger",
        "DRAFT" or "SUBMITTED" => "warning",
        _ => "sync"
    };

    private static string FormatRawMoney(string value) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount.ToString("C", AustralianCulture) : SafeText(value, "-");

    private static string FormatRawDate(string value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date)
            ? date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : SafeText(value, "No date");

    private static string FirstXmlText(string rawXml, IReadOnlyList<string> elementNames, string fallback)
    {
        try
        {
            var element = XElement.Parse(rawXml);
            foreach (var elementName in elementNames)
            {
                var value = element.Descendants(elementName).FirstOrDefault()?.Value;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
        }
        catch (XmlException)
        {
            return fallback;
        }

        return fallback;
    }

    private static string SafeText(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;
}
