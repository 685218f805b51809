/*
 * Builds the detail metric rows for a selected payroll row, plus two text helpers that the
 * selection coordinator uses for its inspector events. Build yields seven common rows and then
 * rows chosen by the current section's workspace key. Most surface rows come straight from row
 * properties. The bank account, salary and payslip cases instead read values from the raw snapshot
 * XML that the shell returns for the row's reference, then mask or format them and hand them to
 * the shell's sensitive-metric factory. Missing or unreadable XML produces empty values rather
 * than errors.
 */
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Jalsavo.App.ViewModels;

internal static class PayrollReferenceDetailMetricFactory
{
    /// <summary>
    /// Yields lazily in a fixed order, common rows first and surface rows after. Nothing runs until
    /// the caller enumerates, and each enumeration rebuilds the rows and reads the snapshot XML
    /// again.
    /// </summary>
    public static IEnumerable<DetailMetricViewModel> Build(MainWindowViewModel shell, WorkItemRowViewModel row)
    {
        yield return new DetailMetricViewModel("Selected", row.Name);
        yield return new DetailMetricViewModel("Reference", row.Reference);
        yield return new DetailMetricViewModel("Source evidence", row.SourceStatus);
        // The snapshot/import batch text is a fixed literal, not read from the row or the shell.
        yield return new DetailMetricViewModel("Snapshot/import batch", "GardeVo Demo Company (AU) 2026-05-27");
        
        // The pay-run and payslip row builders keep tax and super in this slot.
        yield return new DetailMetricViewModel(
            shell.CurrentSection?.WorkspaceKey switch { "Payroll:Pay Runs" => "Tax", "Payroll:Payslips" => "Super", _ => "Local review/overlay" },
            row.LocalOperationalStatus);
        yield return new DetailMetricViewModel("Sync/mapping", row.RemoteSyncStatus);
        yield return new DetailMetricViewModel("Privacy", "Sensitive payroll fields are masked by default; Reveal records PayrollSensitiveFieldReveal.");

        foreach (var metric in SurfaceSpecificMetrics(shell, row))
        {
            yield return metric;
        }
    }

    /// <summary>
    /// Maps a workspace key to the sentence used in the Sensitive data inspector event; any key not
    /// listed here, including other payroll surfaces, gets the general payroll sentence.
    /// </summary>
    public static string SensitiveHandlingForSurface(string workspaceKey)
    {
        return workspaceKey switch
        {
            "Payroll:Employees" => "DOB, TFN/tax ID, address, pay rates, payslips, and payment info require masked display and audited reveal.",
            "Payroll:Bank Accounts" => "BSB and account numbers are masked by default; reveal is explicit and audited.",
            "Payroll:Salary & Wages" => "Rates and wage amounts are treated as sensitive payroll data.",
            "Payroll:Payslips" => "Gross, tax, deductions, super, leave, and net pay require careful detail-only handling.",
            _ => "Payroll identity, wage, bank, tax, leave, and employment data use masked/default-private handling."
        };
    }

    /// <summary>
    /// Picks one of two fixed sentences by a case-insensitive search for "Planned" in the
    /// capability state: a state such as "planned write-back" gets the imported-evidence sentence,
    /// and every other state, an empty one included, gets the read-only sentence.
    /// </summary>
    public static string CapabilityExplanation(WorkItemRowViewModel row)
    {
        if (!row.CapabilityState.Contains("Planned", StringComparison.OrdinalIgnoreCase))
        {
            return "This payroll row is source-evidence-first and read-only.";
        }

        return "This payroll record is imported evidence. Review its source, mapping, and permitted local notes without changing the source record.";
    }

    /// <summary>
    /// Matches the workspace key exactly and case-sensitively; a key not listed falls through to
    /// the default pair of rows.
    /// </summary>
    private static IEnumerable<DetailMetricViewModel> SurfaceSpecificMetrics(MainWindowViewModel shell, WorkItemRowViewModel row)
    {
        switch (shell.CurrentSection.WorkspaceKey)
        {
            case "Payroll:Employees":
                yield return new DetailMetricViewModel("Detail tabs", "Summary, Employment, Pay Template, Salary & Wages, Taxes, Leave, Payment Info, Payslips, Past Earnings, Notes, Activity, Source Evidence, Local Overlay");
                yield return new DetailMetricViewModel("DOB", "Masked by default");
                yield return new DetailMetricViewModel("TFN/tax ID", "Masked by default");
                yield return new DetailMetricViewModel("Address", "Masked in lists; detail reveal requires audit");
                yield return new DetailMetricViewModel("Bank/payment info", "Masked by default");
                yield break;

            case "Payroll:Bank Accounts":
                // The raw XML is looked up by record type and the row's reference; ReadXmlText
                // returns null for missing or unparsable XML, and the coalesce turns that into an
                // empty string.
                var bankXml = shell.PayrollSnapshotRawXmlFor("PayrollEmployeeBankAccount", row.Reference);
                var bankAccountNumber = ReadXmlText(bankXml, "AccountNumber") ?? string.Empty;
                yield return new DetailMetricViewModel("Account name", row.Name);
                yield return new DetailMetricViewModel("BSB", row.SentState);
                // The masked text keeps only the last four digits, while the value passed on for
                // reveal is the full account text as read from the XML, separators included.
                yield return shell.CreatePayrollSensitiveMetric("Account number", MaskPayrollAccountNumber(bankAccountNumber), "BankPayment", bankAccountNumber);
                yield return new DetailMetricViewModel("Payment split", row.Status);
                yield return new DetailMetricViewModel("Payment method", "Bank transfer");
                yield break;

            case "Payroll:Salary & Wages":
                var wageXml = shell.PayrollSnapshotRawXmlFor("PayrollSalaryAndWages", row.Reference);
                var annualSalary = ReadXmlText(wageXml, "AnnualSalary") ?? string.Empty;
                // Either element name matches, and whichever of RatePerUnit or Rate comes first in
                // document order wins, not the first name in this list.
                var ratePerUnit = ReadXmlText(wageXml, "RatePerUnit", "Rate") ?? string.Empty;
                // A non-blank annual salary takes precedence over the per-unit rate: AnnualSalary
                // 85000 with RatePerUnit 40 displays "$85,000.00". If both are missing, the
                // display is empty.
                var rateDisplay = string.IsNullOrWhiteSpace(annualSalary) ? FormatPayrollMoney(ratePerUnit) : FormatPayrollMoney(annualSalary);
                // The masked text is a fixed label; unlike the account number, no part of the rate
                // shows while masked.
                yield return shell.CreatePayrollSensitiveMetric("Rate", "Masked by default", "PayRate", rateDisplay);
                yield return new DetailMetricViewModel("Effective date", row.SentState);
                yield return new DetailMetricViewModel("Earnings rate", row.PaymentState);
                yield return new DetailMetricViewModel("Pay frequency", row.DueState);
                yield break;

            case "Payroll:Leave Applications":
                yield return new DetailMetricViewModel("Leave type", row.Type);
                yield return new DetailMetricViewModel("Period", row.SentState);
                yield return new DetailMetricViewModel("Units/hours", row.Amount);
                yield return new DetailMetricViewModel("Status", row.Status);
                yield break;

            case "Payroll:Pay Runs":
                yield return new DetailMetricViewModel("Pay period", row.SentState);
                yield return new DetailMetricViewModel("Payment date", row.PaymentState);
                yield return new DetailMetricViewModel("Totals", "Gross/tax/super/net remain source evidence or absent");
                yield break;

            case "Payroll:Payslips":
                // Tax, deductions and net pay each search this XML by element name, so it is
                // parsed once per lookup, and an absent element yields an empty sensitive value.
                var payslipXml = shell.PayrollSnapshotRawXmlFor("PayrollPayslip", row.Reference);
                yield return new DetailMetricViewModel("Pay run", row.Name);
                yield return new DetailMetricViewModel("Payment date", row.SentState);
                yield return shell.CreatePayrollSensitiveMetric("Tax", "Masked by default", "PayslipAmount", FormatPayrollMoney(ReadXmlText(payslipXml, "Tax") ?? string.Empty));
                yield return shell.CreatePayrollSensitiveMetric("Deductions", "Masked by default", "PayslipAmount", FormatPayrollMoney(ReadXmlText(payslipXml, "Deductions") ?? string.Empty));
                yield return shell.CreatePayrollSensitiveMetric("Net pay", "Masked by default", "PayslipAmount", FormatPayrollMoney(ReadXmlText(payslipXml, "NetPay") ?? string.Empty));
                yield break;

            case "Payroll:Pay Templates":
                yield return new DetailMetricViewModel("Template sections", "Earnings, deductions, reimbursements, superannuation, leave accrual");
                yield return new DetailMetricViewModel("Default payment", "Masked bank/payment state");
                yield return new DetailMetricViewModel("Source evidence", row.SourceStatus);
                yield break;

            case "Payroll:Pay Items":
                yield return new DetailMetricViewModel("Pay item category", row.Type);
                yield return new DetailMetricViewModel("Tax/super flags", "Read-only where source provides them");
                yield return new DetailMetricViewModel("Rate/type/code", row.Amount);
                yield break;

            case "Payroll:Next Pay Day":
                yield return new DetailMetricViewModel("Next pay date", row.Amount);
                yield return new DetailMetricViewModel("Calendar", row.PaymentState);
                yield return new DetailMetricViewModel("Projection state", row.Status);
                yield break;

            case "Payroll:Timesheets":
                yield return new DetailMetricViewModel("Period", row.SentState);
                yield return new DetailMetricViewModel("Hours", row.Amount);
                yield return new DetailMetricViewModel("Pay run link", row.DueState);
                yield break;

            case "Payroll:Calendars":
                yield return new DetailMetricViewModel("Calendar", row.Name);
                yield return new DetailMetricViewModel("Pay frequency", row.PaymentState);
                yield return new DetailMetricViewModel("Next pay date", row.Amount);
                yield break;

            case "Payroll:Super Funds":
                yield return new DetailMetricViewModel("Fund identifiers", "ABN/USI shown only where source evidence exists");
                yield return new DetailMetricViewModel("Employee usage", row.PaymentState);
                yield return new DetailMetricViewModel("Sensitive handling", "Super-related employee data follows payroll reveal rules");
                yield break;

            case "Payroll:Payroll Settings":
                yield return new DetailMetricViewModel("Organisation settings", "Read-only source summary");
                yield return new DetailMetricViewModel("Calendars", row.PaymentState);
                yield return new DetailMetricViewModel("Tax/super summary", row.DueState);
                yield break;

            case "Payroll:Payroll Reports":
                yield return new DetailMetricViewModel("Report state", row.Status);
                yield return new DetailMetricViewModel("Availability reason", row.DueState);
                yield break;

            // Any payroll key not listed above gets only these two rows.
            default:
                yield return new DetailMetricViewModel("Operational state", row.Status);
                yield return new DetailMetricViewModel("Read-only boundary", "Imported payroll evidence remains immutable.");
                yield break;
        }
    }

    /// <summary>
    /// Keeps only the digits, then shows the last four behind three asterisks: "12-345 6789"
    /// becomes "123456789" and then "***6789". Four or fewer digits show in full ("12" gives
    /// "***12"), and no digits at all, null included, give the fixed masked label.
    /// </summary>
    private static string MaskPayrollAccountNumber(string value)
    {
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length <= 4
            ? string.IsNullOrWhiteSpace(digits) ? "Masked by default" : "***" + digits
            : "***" + digits[^4..];
    }

    /// <summary>
    /// Parses with the invariant culture and any number style, so "1,234.5" becomes 1234.5 and then
    /// prints as "$1,234.50". Blank input gives an empty string, and text that fails to parse comes
    /// back trimmed but unformatted.
    /// </summary>
    private static string FormatPayrollMoney(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (!decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount))
        {
            return value.Trim();
        }

        // The en-AU culture is fixed here, so the output does not follow the machine's culture.
        return amount.ToString("C", CultureInfo.GetCultureInfo("en-AU"));
    }

    /// <summary>
    /// Returns the trimmed text of the first element, the root included, whose local name matches
    /// any given name case-insensitively. Namespaces are ignored because only LocalName is
    /// compared. Value joins all descendant text, so a matching element with children returns their
    /// combined text.
    /// </summary>
    private static string? ReadXmlText(string rawXml, params string[] localNames)
    {
        if (string.IsNullOrWhiteSpace(rawXml))
        {
            return null;
        }

        // Malformed XML throws during Parse and is swallowed here, so callers get the same null as
        // for missing XML.
        try
        {
            var document = XElement.Parse(rawXml);
            var localNameSet = localNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
            return document
                .DescendantsAndSelf()
                .FirstOrDefault(candidate => localNameSet.Contains(candidate.Name.LocalName))
                ?.Value
                ?.Trim();
        }
        catch
        {
            return null;
        }
    }
}
