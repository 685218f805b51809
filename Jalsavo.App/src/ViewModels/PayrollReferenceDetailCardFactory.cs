/*
 * Builds the detail cards for a selected payroll row, choosing a layout from the current section's
 * workspace key. Build is the only entry point. It routes to one per-section builder, and each
 * builder maps the row's generic columns onto labels that suit that section, then ends with the
 * shared source-evidence card. The bank-account, salary and payslip builders also fetch the row's
 * raw snapshot XML from the shell, pull single elements out with ReadXmlText, and pass masked or
 * formatted values to the shell's sensitive-metric factory. The helpers at the end mask account
 * numbers, format amounts as Australian currency and build the extra cards for report harnesses.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Jalsavo.App.ViewModels;

internal static class PayrollReferenceDetailCardFactory
{
    /// <summary>
    /// Returns an ordered list of cards for the row. The same row property means different things
    /// in different sections. For example, SentState is a start date for employees, a BSB for bank
    /// accounts and a period for leave. Any change to a label has to be checked against what that
    /// section actually loads into the column.
    /// </summary>
    public static IReadOnlyList<DetailCardViewModel> Build(MainWindowViewModel shell, WorkItemRowViewModel row)
    {
        // Employees are handled before the switch and build their cards inline. Their sensitive
        // values (DOB, address, tax ID and bank info) come from shell.DetailMetricValue, with the
        // second argument as the text for that field. They do not come from row columns.
        if (shell.CurrentSection.WorkspaceKey == "Payroll:Employees")
        {
            return
            [
                DetailCard("Personal Details",
                    ("Employee", row.Name),
                    ("Employee number", row.RowReferenceDisplay),
                    ("Email", row.PaymentState),
                    ("DOB", shell.DetailMetricValue("DOB", "Masked by default")),
                    ("Address", shell.DetailMetricValue("Address", "Masked in lists"))),
                DetailCard("Employment",
                    ("Status", row.Status),
                    ("Start date", row.SentState),
                    ("Employment", row.AmountPaid),
                    ("Source employee ID", row.Reference)),
                DetailCard("Pay Template",
                    ("State", row.LocalOperationalStatus),
                    ("Capability", "Read-only source evidence")),
                DetailCard("Payment Info",
                    ("Bank/payment", row.DueState),
                    ("Sensitive handling", shell.DetailMetricValue("Bank/payment info", "Masked by default"))),
                DetailCard("Tax",
                    ("TFN/tax ID", shell.DetailMetricValue("TFN/tax ID", "Masked by default")),
                    ("Tax declaration", "Source evidence where imported")),
                DetailCard("Leave",
                    ("Leave state", row.AmountDue),
                    ("Applications", "Review imported leave evidence")),
                DetailCard("Payslips",
                    ("Last payslip", row.AmountDue),
                    ("Payslip values", "Masked/detail-only where imported")),
                DetailCard("Notes / Review",
                    ("Local review", row.LocalOperationalStatus),
                    ("Source mutation", "Not allowed")),
                DetailCard("Activity",
                    ("Viewed locally", System.DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)),
                    ("Sensitive reveal", shell.LastPayrollSensitiveRevealSummary)),
                SourceEvidenceCard(row)
            ];
        }

        // Keys are matched exactly and case-sensitively. Any key that is not listed, including a
        // misspelt one, falls through to the generic cards rather than throwing.
        return shell.CurrentSection.WorkspaceKey switch
        {
            "Payroll:Bank Accounts" => PayrollBankAccountReferenceCards(shell, row),
            "Payroll:Salary & Wages" => PayrollSalaryWageReferenceCards(shell, row),
            "Payroll:Leave Applications" =>
            [
                DetailCard("Leave",
                    ("Employee", row.Type),
                    ("Leave type", row.Name),
                    ("Status", row.Status),
                    ("Period", row.SentState),
                    ("Units/hours", row.AmountPaid),
                    ("Pay run", row.LocalOperationalStatus)),
                DetailCard("Activity", ("Review state", row.LocalOperationalStatus)),
                SourceEvidenceCard(row)
            ],
            "Payroll:Pay Runs" =>
            [
                DetailCard("Pay Run Summary",
                    ("Calendar", row.Name),
                    ("Status", row.Status),
                    ("Period", row.SentState),
                    ("Payment date", row.PaymentState),
                    ("Gross", row.AmountPaid),
                    ("Tax", row.LocalOperationalStatus),
                    ("Net", row.AmountDue),
                    ("Payslips", row.CapabilityState)),
                DetailCard("Payslips", ("Count", row.CapabilityState)),
                SourceEvidenceCard(row)
            ],
            "Payroll:Payslips" => PayrollPayslipReferenceCards(shell, row),
            "Payroll:Pay Templates" => PayrollPayTemplateReferenceCards(shell, row),
            "Payroll:Pay Items" => PayrollPayItemReferenceCards(shell, row),
            "Payroll:Next Pay Day" => PayrollNextPayDayReferenceCards(shell, row),
            "Payroll:Timesheets" => PayrollTimesheetReferenceCards(shell, row),
            "Payroll:Calendars" => PayrollCalendarReferenceCards(shell, row),
            "Payroll:Super Funds" => PayrollSuperFundReferenceCards(shell, row),
            "Payroll:Payroll Settings" => PayrollSettingsReferenceCards(shell, row),
            "Payroll:Payroll Reports" => PayrollReportReferenceCards(shell, row),
            _ => PayrollGenericReferenceCards(shell, row)
        };
    }

    /// <summary>
    /// The account number is read from the raw XML rather than from the row, so the masked and
    /// unmasked forms both come from the same snapshot value.
    /// </summary>
    private static IReadOnlyList<DetailCardViewModel> PayrollBankAccountReferenceCards(MainWindowViewModel shell, WorkItemRowViewModel row)
    {
        // The row's Reference is the lookup key for the snapshot. If the XML is missing, malformed
        // or has no non-blank AccountNumber element, the value becomes an empty string, so the
        // mask falls back to "Masked by default" and the revealable value is empty.
        var accountRaw = ReadXmlText(shell.PayrollSnapshotRawXmlFor("PayrollEmployeeBankAccount", row.Reference), "AccountNumber") ?? string.Empty;
        return
        [
            DetailCard("Payment Info",
                ("Employee", row.Type),
                ("Account name", row.Name),
                ("BSB", row.SentState),
                shell.CreatePayrollSensitiveMetric("Account number", MaskPayrollAccountNumber(accountRaw), "BankPayment", accountRaw),
                ("Split", row.Status),
                ("Statement text", row.AmountPaid)),
            DetailCard("Notes / Review",
                ("Review state", row.LocalOperationalStatus),
                ("Reveal", "Audited explicit action")),
            DetailCard("Activity",
                ("Viewed locally", System.DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture))),
            SourceEvidenceCard(row)
        ];
    }

    /// <summary>
    /// Shows one pay figure, either the annual salary or the per-unit rate, and it is never shown
    /// unmasked in the card's own text.
    /// </summary>
    private static IReadOnlyList<DetailCardViewModel> PayrollSalaryWageReferenceCards(MainWindowViewModel shell, WorkItemRowViewModel row)
    {
        var raw = shell.PayrollSnapshotRawXmlFor("PayrollSalaryAndWages", row.Reference);
        var annual = ReadXmlText(raw, "AnnualSalary") ?? string.Empty;
        // Names are tried in order, so a non-blank RatePerUnit element wins over Rate.
        var rate = ReadXmlText(raw, "RatePerUnit", "Rate") ?? string.Empty;
        // A non-blank annual salary takes priority over the rate. For example, AnnualSalary
        // "85000" with RatePerUnit "40" displays the formatted 85000. If both are empty, the
        // revealable value is an empty string.
        var displayRate = !string.IsNullOrWhiteSpace(annual) ? FormatPayrollMoney(annual) : FormatPayrollMoney(rate);
        return
        [
            DetailCard("Salary & Wages",
                ("Employee", row.Type),
                ("Type", row.Name),
                ("Effective date", row.SentState),
                shell.CreatePayrollSensitiveMetric("Annual / rate", "Masked by default", "PayRate", displayRate),
                ("Frequency", row.LocalOperationalStatus)),
            DetailCard("Activity", ("Pay rate privacy", "Sensitive payroll data")),
            SourceEvidenceCard(row)
        ];
    }

    /// <summary>
    /// Tax, deductions and net are read from the payslip snapshot and masked. Super and the other
    /// fields come straight from row columns. Each ReadXmlText call parses the same raw XML again.
    /// </summary>
    private static IReadOnlyList<DetailCardViewModel> PayrollPayslipReferenceCards(MainWindowViewModel shell, WorkItemRowViewModel row)
    {
        var raw = shell.PayrollSnapshotRawXmlFor("PayrollPayslip", row.Reference);
        return
        [
            DetailCard("Payslip Summary",
                ("Employee", row.RowReferenceDisplay),
                ("Pay run", row.Name),
                ("Payment date", row.SentState),
                shell.CreatePayrollSensitiveMetric("Tax", "Masked by default", "PayslipAmount", FormatPayrollMoney(ReadXmlText(raw, "Tax") ?? string.Empty)),
                shell.CreatePayrollSensitiveMetric("Deductions", "Masked by default", "PayslipAmount", FormatPayrollMoney(ReadXmlText(raw, "Deductions") ?? string.Empty)),
                ("Super", row.LocalOperationalStatus),
                shell.CreatePayrollSensitiveMetric("Net", "Masked by default", "PayslipAmount", FormatPayrollMoney(ReadXmlText(raw, "NetPay") ?? string.Empty))),
            SourceEvidenceCard(row)
        ];
    }

    /// <summary>
    /// Pay templates, pay items, next pay day, timesheets, calendars, super funds and settings read
    /// only row columns and fixed text. No snapshot XML is consulted in these builders.
    /// </summary>
    private static IReadOnlyList<DetailCardViewModel> PayrollPayTemplateReferenceCards(MainWindowViewModel shell, WorkItemRowViewModel row)
    {
        return
        [
            DetailCard("Pay Template",
                ("Employee", row.Type),
                ("Template", row.Name),
                ("Status", row.Status),
                ("Source", row.SourceStatus)),
            DetailCard("Earnings",
                ("Earnings lines", row.AmountPaid),
                ("Frequency / default", row.PaymentState)),
            DetailCard("Leave / Super / Deductions",
                ("Leave", row.AmountDue),
                ("Super", row.LocalOperationalStatus),
                ("Deductions", row.DueState)),
            DetailCard("Evidence Boundary",
                ("Source record", "Read only"),
                ("Privacy", "Payroll setup values remain protected evidence")),
            DetailCard("Activity",
                ("Viewed locally", System.DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)),
                ("Capability", row.CapabilityState)),
            SourceEvidenceCard(row)
        ];
    }

    private static IReadOnlyList<DetailCardViewModel> PayrollPayItemReferenceCards(MainWindowViewModel shell, WorkItemRowViewModel row)
    {
        return
        [
            DetailCard("Pay Item",
                ("Name", row.Name),
                ("Reference", row.RowReferenceDisplay),
                ("Type", row.Type),
                ("Status", row.Status)),
            DetailCard("Rate / Code",
                ("Rate / code", row.PaymentState),
                ("Category", row.SentState)),
            DetailCard("Tax / Super",
                ("Tax / super", row.AmountPaid),
                ("Source", row.SourceStatus)),
            DetailCard("Usage",
                ("Local use", row.DueState),
                ("Mapping", row.RemoteSyncStatus)),
            DetailCard("Activity",
                ("Viewed locally", System.DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)),
                ("Capability", row.CapabilityState)),
            SourceEvidenceCard(row)
        ];
    }

    private static IReadOnlyList<DetailCardViewModel> PayrollNextPayDayReferenceCards(MainWindowViewModel shell, WorkItemRowViewModel row)
    {
        return
        [
            DetailCard("Next Pay Day",
                ("Next date", row.Name),
                ("State", row.Status),
                ("People", row.AmountPaid)),
            DetailCard("Calendar",
                ("Calendar", row.PaymentState),
                ("Calendar state", row.SentState)),
            DetailCard("Related Pay Run", ("Pay-run link", row.DueState)),
            DetailCard("Projection",
                ("Basis", "Imported payroll calendar or pay-run evidence"),
                ("Confidence", row.SourceStatus),
                ("Capability", row.CapabilityState)),
            DetailCard("Activity",
                ("Viewed locally", System.DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)),
                ("Local workflow", row.LocalOperationalStatus)),
            SourceEvidenceCard(row)
        ];
    }

    private static IReadOnlyList<DetailCardViewModel> PayrollTimesheetReferenceCards(MainWindowViewModel shell, WorkItemRowViewModel row)
    {
        return
        [
            DetailCard("Timesheet",
                ("Timesheet", row.Name),
                ("Status", row.Status),
                ("Source", row.SourceStatus)),
            DetailCard("Employee / Period",
                ("Employee", row.Type),
                ("Period", row.SentState)),
            DetailCard("Hours",
                ("Hours", row.AmountPaid),
                ("Amount", row.Amount)),
            DetailCard("Pay Run Link",
                ("Pay run", row.DueState),
                ("Mapping", row.RemoteSyncStatus)),
            DetailCard("Evidence Boundary", ("Source record", "Read only")),
            DetailCard("Activity",
                ("Viewed locally", System.DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)),
                ("Capability", row.CapabilityState)),
            SourceEvidenceCard(row)
        ];
    }

    private static IReadOnlyList<DetailCardViewModel> PayrollCalendarReferenceCards(MainWindowViewModel shell, WorkItemRowViewModel row)
    {
        return
        [
            DetailCard("Payroll Calendar",
                ("Calendar", row.RowReferenceDisplay),
                ("Name", row.Name),
                ("Status", row.Status),
                ("Source", row.SourceStatus)),
            DetailCard("Frequency",
                ("Frequency", row.Type),
                ("Next pay date", row.SentState),
                ("Start date", row.AmountPaid)),
            DetailCard("Employees",
                ("Assignment", row.PaymentState),
                ("Employee count", row.Amount)),
            DetailCard("Evidence Boundary", ("Source record", "Read only")),
            DetailCard("Activity",
                ("Viewed locally", System.DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)),
                ("Capability", row.CapabilityState)),
            SourceEvidenceCard(row)
        ];
    }

    private static IReadOnlyList<DetailCardViewModel> PayrollSuperFundReferenceCards(MainWindowViewModel shell, WorkItemRowViewModel row)
    {
        return
        [
            DetailCard("Super Fund",
                ("Fund", row.Name),
                ("Type", row.Type),
                ("Status", row.Status)),
            DetailCard("Compliance Identifiers",
                ("ABN / USI", row.SentState),
                ("Source", row.SourceStatus)),
            DetailCard("Employee Usage",
                ("Usage", row.PaymentState),
                ("Assignments", row.AmountPaid)),
            DetailCard("Sensitive Handling",
                ("Sensitive state", row.Amount),
                ("Handling", row.DueState),
                ("Privacy", "Payroll reveal rules apply")),
            DetailCard("Evidence Boundary", ("Source record", "Read only")),
            DetailCard("Activity",
                ("Viewed locally", System.DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)),
                ("Capability", row.CapabilityState)),
            SourceEvidenceCard(row)
        ];
    }

    private static IReadOnlyList<DetailCardViewModel> PayrollSettingsReferenceCards(MainWindowViewModel shell, WorkItemRowViewModel row)
    {
        return
        [
            DetailCard("Payroll Setting",
                ("Setting", row.Name),
                ("Scope", row.Type),
                ("State", row.Status)),
            DetailCard("Value",
                ("Value", row.PaymentState),
                ("Captured", row.SentState)),
            DetailCard("Scope",
                ("Tax / super", row.AmountPaid),
                ("Evidence", row.SourceStatus),
                ("Mapping", row.RemoteSyncStatus)),
            DetailCard("Evidence Boundary", ("Source record", "Read only")),
            DetailCard("Activity",
                ("Viewed locally", System.DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)),
                ("Capability", row.CapabilityState)),
            SourceEvidenceCard(row)
        ];
    }

    /// <summary>
    /// Always starts with the report card and always ends with the same four trailing cards.
    /// Between them sit zero, two or three harness cards, depending on ReportHarness.
    /// </summary>
    private static IReadOnlyList<DetailCardViewModel> PayrollReportReferenceCards(MainWindowViewModel shell, WorkItemRowViewModel row)
    {
        var cards = new List<DetailCardViewModel>
        {
            DetailCard("Payroll Report",
                ("Report", row.Name),
                ("Reference", row.RowReferenceDisplay),
                ("State", row.Status),
                ("Rows", row.Amount))
        };
        // Harness names are compared ordinally and case-sensitively. An unknown or differently
        // cased value adds no harness cards, leaving just the first card plus the trailing set.
        if (System.String.Equals(row.ReportHarness, "ACTIVITY", System.StringComparison.Ordinal))
        {
            cards.Add(ActivityDateRangeCard(row));
            cards.Add(DetailCard("Activity Table",
                ("Rows", row.Amount),
                ("Order", "Payroll activity date descending"),
                ("Filters", "Employee, pay run, leave/super type")));
            cards.Add(DetailCard("Totals",
                ("Primary total", row.Amount),
                ("Posting dependency", "Payroll journals planned")));
        }
        else if (System.String.Equals(row.ReportHarness, "TEMPORAL", System.StringComparison.Ordinal))
        {
            cards.Add(TemporalDateCard(row));
            cards.Add(DetailCard("Comparison Summary",
                ("Rows", row.Amount),
                ("Entity", "Employee"),
                ("Status", row.Status)));
            cards.Add(DetailCard("Changes",
                ("Change rows", "Payroll employee source snapshot changes"),
                ("Evidence", row.SourceStatus)));
            cards.Add(DetailCard("Evidence Links",
                ("Snapshots", row.Amount),
                ("Audit", "Sensitive reveal audit remains separate")));
        }
        else if (System.String.Equals(row.ReportHarness, "EVIDENCE", System.StringComparison.Ordinal))
        {
            // AddRange enumerates the iterator straight away, so both evidence cards are created
            // here in yield order.
            cards.AddRange(EvidenceHarnessCards(row, "Payroll"));
        }
        else if (System.String.Equals(row.ReportHarness, "DASHBOARD", System.StringComparison.Ordinal))
        {
            // The dashboard harness adds its own "Drilldown" card, so this branch ends up with two
            // cards of that title, because the trailing set adds another one.
            cards.AddRange(DashboardHarnessCards(row, "Payroll"));
        }

        // These cards are added after any harness cards, which keeps the source-evidence card last
        // in every report layout.
        cards.AddRange(new[]
        {
            DetailCard("Report Basis",
                ("Source state", row.SourceStatus),
                ("Scope", row.PaymentState),
                ("Availability", row.DueState)),
            DetailCard("Drilldown", ("State", row.LocalOperationalStatus)),
            DetailCard("Activity",
                ("Viewed locally", System.DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)),
                ("Capability", row.CapabilityState)),
            SourceEvidenceCard(row)
        });
        return cards;
    }

    /// <summary>
    /// Fallback for payroll workspace keys that Build does not list. It shows the basic row columns
    /// plus the workflow, activity and source-evidence cards.
    /// </summary>
    private static IReadOnlyList<DetailCardViewModel> PayrollGenericReferenceCards(MainWindowViewModel shell, WorkItemRowViewModel row)
    {
        return
        [
            DetailCard("Payroll Detail",
                ("Name", row.Name),
                ("Status", row.Status),
                ("Date", row.SentState),
                ("Detail", row.PaymentState),
                ("Amount / state", row.AmountPaid)),
            DetailCard("Workflow",
                ("Local review", row.LocalOperationalStatus),
                ("Source mutation", "Not allowed")),
            DetailCard("Activity",
                ("Viewed locally", System.DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)),
                ("Capability", row.CapabilityState)),
            SourceEvidenceCard(row)
        ];
    }

    private static DetailCardViewModel SourceEvidenceCard(WorkItemRowViewModel row)
    {
        // The "Jalsavo" check runs first and ignores case. Such a row is described as a local
        // audited event whatever its evidence tag is. The "SOURCE" tag, by contrast, is compared
        // exactly.
        var imported = row.SourceStatus.Equals("Jalsavo", System.StringComparison.OrdinalIgnoreCase)
            ? "Jalsavo local event is immutable/audited"
            : row.EvidenceTag == "SOURCE"
                ? "Imported evidence is immutable"
                : "Local overlay row";
        // Reference here is the same key the snapshot lookups use, so this card shows which source
        // record the other cards were read from.
        return DetailCard("Source Evidence",
            ("Source state", row.SourceStatus),
            ("Source reference", row.Reference),
            ("Sync / mapping", row.RemoteSyncStatus),
            ("Local overlay", row.LocalOperationalStatus),
            ("Capability", row.CapabilityState),
            ("Read-only", imported));
    }

    /// <summary>
    /// The params array is copied into a new ObservableCollection, so each card owns its own metric
    /// list. Calling with no metrics gives an empty card rather than null.
    /// </summary>
    private static DetailCardViewModel DetailCard(string title, params DetailMetricViewModel[] metrics) =>
        new(title, new ObservableCollection<DetailMetricViewModel>(metrics));

    /// <summary>
    /// Used only by the ACTIVITY report harness. The date range and its basis come from the
    /// SentState and PaymentState columns.
    /// </summary>
    private static DetailCardViewModel ActivityDateRangeCard(WorkItemRowViewModel row) =>
        DetailCard("Date Range",
            ("Default range", row.SentState),
            ("Period basis", row.PaymentState));

    /// <summary>
    /// Used only by the TEMPORAL report harness. SourceStatus is shown here as the snapshot label
    /// as well as in the source-evidence card.
    /// </summary>
    private static DetailCardViewModel TemporalDateCard(WorkItemRowViewModel row) =>
        DetailCard("Temporal Basis",
            ("As at", row.SentState),
            ("Comparison", row.PaymentState),
            ("Snapshot", row.SourceStatus));

    /// <summary>
    /// Lazy iterator that yields the register card first and the links card second. entityLabel is
    /// shown verbatim as the Entity value.
    /// </summary>
    private static IEnumerable<DetailCardViewModel> EvidenceHarnessCards(WorkItemRowViewModel row, string entityLabel)
    {
        yield return DetailCard("Evidence Register",
            ("Entity", entityLabel),
            ("Rows", row.Amount),
            ("Source", row.SourceStatus));
        yield return DetailCard("Evidence Links",
            ("Snapshots", row.Amount),
            ("Mapping", row.RemoteSyncStatus),
            ("Audit", row.LocalOperationalStatus));
    }

    /// <summary>
    /// Lazy iterator that yields the dashboard card and then a drilldown card. scope is shown
    /// verbatim.
    /// </summary>
    private static IEnumerable<DetailCardViewModel> DashboardHarnessCards(WorkItemRowViewModel row, string scope)
    {
        yield return DetailCard("Dashboard",
            ("Scope", scope),
            ("Rows", row.Amount),
            ("State", row.Status));
        yield return DetailCard("Drilldown",
            ("Available", row.LocalOperationalStatus),
            ("Capability", row.CapabilityState));
    }

    /// <summary>
    /// Keeps only the digits, then shows at most the last four after "***". For example, "123-456
    /// 789" gives digits "123456789" (nine long), which displays as "***6789". "12" displays as
    /// "***12", and a value with no digits, null included, displays as "Masked by default".
    /// </summary>
    private static string MaskPayrollAccountNumber(string value)
    {
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length <= 4
            ? digits.Length > 0 ? "***" + digits : "Masked by default"
            : "***" + digits[^4..];
    }

    /// <summary>
    /// Turns a raw amount string into Australian currency text. Blank input returns an empty
    /// string, and input that won't parse is returned trimmed but otherwise unchanged.
    /// </summary>
    private static string FormatPayrollMoney(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // NumberStyles.Any accepts signs, thousands separators, a decimal point, parentheses and
        // exponents under invariant rules. For example, "1,234.5" parses to 1234.5.
        if (!decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var decimalValue))
        {
            return value.Trim();
        }

        // The "C" format with en-AU gives a dollar sign, comma grouping and two decimals, so
        // 1234.5 becomes "$1,234.50".
        return decimalValue.ToString("C", CultureInfo.GetCultureInfo("en-AU"));
    }

    /// <summary>
    /// Returns the trimmed text of the first element whose local name matches one of localNames,
    /// trying the names in the order given. The result is null when the XML is blank or malformed,
    /// or when none of the names yields text.
    /// </summary>
    private static string? ReadXmlText(string rawXml, params string[] localNames)
    {
        if (string.IsNullOrWhiteSpace(rawXml))
        {
            return null;
        }

        try
        {
            // The whole document is parsed on every call, so callers reading several fields parse
            // it once per field.
            var document = XDocument.Parse(rawXml);
            foreach (var name in localNames)
            {
                // Matching uses the local name without its namespace and ignores case, so "netpay"
                // and "NetPay" both match. Only the first element with that name in document order
                // is checked, and Value joins all of its descendant text.
                var value = document.Descendants()
                    .FirstOrDefault(element => string.Equals(element.Name.LocalName, name, System.StringComparison.OrdinalIgnoreCase))?.Value;
                // If that first element is blank, the search moves on to the next name instead of
                // checking later elements with the same name.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
        }
        catch
        {
            // Any parse error is swallowed and reported as null, so callers turn bad XML into an
            // empty string instead of an exception.
            return null;
        }

        return null;
    }
}
