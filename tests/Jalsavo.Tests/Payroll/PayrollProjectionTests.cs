/*
 * Builds a fixed set of payroll entity snapshots, each wrapping raw XML in the JSON payload the
 * datapack importer stores. The tests run them through PayrollProjectionService and check the row
 * sections it yields, looked up by section key. Each test calls Project afresh, so the tests share
 * only the static snapshot array. The checks cover name order, how dates and amounts are shown,
 * and how pay runs, calendars and payslips are matched to each other. They also confirm that an
 * unreadable payload and sections with no snapshots still leave a usable projection.
 */
using System.Text.Json;
using Jalsavo.App.ViewModels;
using Jalsavo.Application.Payroll;

namespace Jalsavo.Tests.Payroll;

public sealed class PayrollProjectionTests
{
    // The payload shape the datapack importer stores for each imported record.
    private static PayrollEntitySnapshot Snapshot(string entityType, string section, string id, int gardeVoId, string rawXml) =>
        new(entityType, id, JsonSerializer.Serialize(new { SectionName = section, RecordElementName = entityType, SourceKey = id, GardeVoId = gardeVoId, XeroId = (string?)null, RawXml = rawXml }));

    /// <summary>
    /// Employees are listed out of name order (Zoe before Adam), so the name sort is what puts Adam
    /// first. Adam has no email, which produces the "No email" text. The last entry's payload is
    /// not JSON at all, yet every test still expects the other sections to project.
    /// </summary>
    private static readonly PayrollEntitySnapshot[] Snapshots =
    [
        Snapshot("PayrollEmployee", "PayrollEmployees", "e2", 2, "<XeroPayrollEmployee><EmployeeId>e2</EmployeeId><FirstName>Zoe</FirstName><LastName>Young</LastName><EmailAddress>zoe@example.test</EmailAddress><Status>ACTIVE</Status><StartDate>2024-02-01</StartDate></XeroPayrollEmployee>"),
        Snapshot("PayrollEmployee", "PayrollEmployees", "e1", 1, "<XeroPayrollEmployee><EmployeeId>e1</EmployeeId><FirstName>Adam</FirstName><LastName>Ash</LastName><Status>TERMINATED</Status></XeroPayrollEmployee>"),
        Snapshot("PayrollCalendar", "PayrollCalendars", "c1", 3, "<XeroPayrollCalendar><PayrollCalendarId>c1</PayrollCalendarId><Name>Fortnightly</Name><CalendarType>FORTNIGHTLY</CalendarType><PaymentDate>2025-07-16</PaymentDate></XeroPayrollCalendar>"),
        Snapshot("PayrollPayRun", "PayrollPayRuns", "run-0001-abcdef", 4, "<XeroPayrollPayRun><PayRunId>run-0001-abcdef</PayRunId><PayrollCalendarId>c1</PayrollCalendarId><PeriodStartDate>2025-06-30</PeriodStartDate><PeriodEndDate>2025-07-13</PeriodEndDate><PaymentDate>2025-07-14</PaymentDate><Status>POSTED</Status><Wages>5000.00</Wages><Tax>1100.00</Tax><NetPay>3900.00</NetPay></XeroPayrollPayRun>"),
        Snapshot("PayrollPayslip", "PayrollPayslips", "s1", 5, "<XeroPayrollPayslip><PayslipId>s1</PayslipId><PayRunId>run-0001-abcdef</PayRunId><EmployeeId>e2</EmployeeId><EmployeeName>Zoe Young</EmployeeName><PaymentDate>2025-07-15</PaymentDate><NetPay>2100.50</NetPay><Tax>600</Tax></XeroPayrollPayslip>"),
        Snapshot("PayrollPayslip", "PayrollPayslips", "s2", 6, "<XeroPayrollPayslip><PayslipId>s2</PayslipId><PayRunId>run-0001-abcdef</PayRunId><EmployeeId>e1</EmployeeId><EmployeeName>Adam Ash</EmployeeName><NetPay>1799.50</NetPay></XeroPayrollPayslip>"),
        new("PayrollPayslip", "broken", "not json")
    ];

    /// <summary>
    /// Flattens the projection into a map from section key to rows. ToDictionary throws on a
    /// duplicate key, so each section key must appear only once.
    /// </summary>
    private static Dictionary<string, IReadOnlyList<PayrollProjectionRow>> Project() =>
        new PayrollProjectionService().ProjectRows(Snapshots).ToDictionary(section => section.SectionKey, section => section.Rows);

    [Fact]
    public void EmployeesAreListedByNameWithStatusAndTheirLastPayslip()
    {
        var employees = Project()["Payroll:Employees"];

        Assert.Equal(["Adam Ash", "Zoe Young"], employees.Select(row => row.Name));
        // Index 1 is Zoe because the rows are sorted by name and Adam Ash comes first.
        var zoe = employees[1];
        // EMP-0002 matches the GardeVoId 2 of e2's snapshot, padded to four digits, and the ACTIVE
        // status is shown as "Active".
        Assert.Equal(("EMP-0002", "Active", "success"), (zoe.Reference, zoe.Status, zoe.Tone));
        // Employee rows reuse generic columns: PaymentState holds the email, SentState the start
        // date and AmountDue the payment date of the employee's latest payslip. ISO dates are
        // shown day first, so 2024-02-01 becomes 01/02/2024.
        Assert.Equal(("zoe@example.test", "01/02/2024", "15/07/2025"), (zoe.PaymentState, zoe.SentState, zoe.AmountDue));
        Assert.Equal(("Terminated", "No email", "Missing bank"), (employees[0].Status, employees[0].PaymentState, employees[0].DueState));
    }

    [Fact]
    public void PayRunsAndPayslipsCarryTheirAmountsCalendarAndPaymentDate()
    {
        var rows = Project();

        var run = Assert.Single(rows["Payroll:Pay Runs"]);
        Assert.Equal(("Fortnightly", "$3,900.00", "Posted"), (run.Name, run.Amount, run.Status));
        // The period is shown as "start - end". Wages go in AmountPaid and tax in
        // LocalOperationalStatus. CapabilityState holds the payslip count, 2, because s1 and s2
        // both point at this run. The display reference is a shortened run-0001-abcdef. The run's
        // Name, "Fortnightly", comes from calendar c1 through its PayrollCalendarId.
        Assert.Equal(("30/06/2025 - 13/07/2025", "14/07/2025", "$5,000.00", "$1,100.00", "2", "run-0001"),
            (run.SentState, run.PaymentState, run.AmountPaid, run.LocalOperationalStatus, run.CapabilityState, run.DisplayReference));

        var payslips = rows["Payroll:Payslips"];
        // Order() makes the check independent of the order the payslip rows come back in.
        Assert.Equal(["s1", "s2"], payslips.Select(row => row.Reference).Order());
        var zoe = payslips.Single(row => row.Reference == "s1");
        // Name holds the short pay run reference and Type the employee name. s1's own PaymentDate
        // 2025-07-15 and Tax 600 appear as 15/07/2025 and $600.00.
        Assert.Equal(("run-0001", "Zoe Young", "$2,100.50", "15/07/2025", "$600.00"), (zoe.Name, zoe.Type, zoe.Amount, zoe.SentState, zoe.PaymentState));
        // s2 has no PaymentDate of its own, so it takes its pay run's 14/07/2025.
        Assert.Equal("14/07/2025", payslips.Single(row => row.Reference == "s2").SentState);
    }

    [Fact]
    public void CalendarsAndPayRunsGiveTheNextPayDayAndSectionsWithoutSnapshotsStayEmpty()
    {
        var rows = Project();

        var calendar = Assert.Single(rows["Payroll:Calendars"]);
        // Name holds the raw CalendarType, and Type holds the calendar's Name.
        Assert.Equal(("FORTNIGHTLY", "Fortnightly", "16/07/2025"), (calendar.Name, calendar.Type, calendar.SentState));
        // Next Pay Day also reads pay runs; the newer pay run of the same calendar gives the date.
        var next = Assert.Single(rows["Payroll:Next Pay Day"]);
        Assert.Equal(("14/07/2025", "Available"), (next.Name, next.Status));
        // No snapshots exist for these sections, yet their keys are still present with empty row
        // lists, so the lookups do not throw.
        Assert.Empty(rows["Payroll:Bank Accounts"]);
        Assert.Empty(rows["Payroll:Timesheets"]);
    }
}
