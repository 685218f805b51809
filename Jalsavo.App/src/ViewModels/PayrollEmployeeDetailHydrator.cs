/*
 * Fills the payroll workspace's employee editor from a selected list row. An optional overlay
 * dictionary can supply values, and when there is no overlay the newest imported payroll snapshots
 * in the local company database supply them instead. ApplyEditorFields first sets every editable
 * field from the overlay, falling back to values taken from the row. It then blanks the fields
 * that only source data can supply. Only when the overlay is null does it find the employee's
 * snapshot and pass one shared context through salary, bank, tax, pay template, leave and opening
 * balance steps, each reading the raw XML and embedded JSON with tolerant helpers.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Stateless helper. Every value it computes is written straight into the passed
/// PayrollWorkspaceViewModel, so the view model carries the result.
/// </summary>
internal static class PayrollEmployeeDetailHydrator
{
    /// <summary>
    /// Entry point. Overlay keys win when present; otherwise each field falls back to a value
    /// derived from the row. The source projection overrides fields only when overlay is null.
    /// </summary>
    public static void ApplyEditorFields(
        PayrollWorkspaceViewModel payroll,
        WorkItemRowViewModel row,
        IReadOnlyDictionary<string, string>? overlay,
        LocalCompanyFileDatabase database,
        string temporalSourceSystem)
    {
        var displayName = ReadPayrollOverlayString(overlay, "displayName", row.Name);
        // Example: "Mary Ann Smith" gives first name "Mary" and last name "Ann Smith". A single
        // word such as "Cher" leaves the last name empty, and a blank display name leaves both
        // empty. The firstName and lastName overlay keys are read on their own, so they can
        // disagree with displayName.
        var nameParts = displayName.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        payroll.PayrollEmployeeFirstName = ReadPayrollOverlayString(overlay, "firstName", nameParts.FirstOrDefault() ?? displayName);
        payroll.PayrollEmployeeLastName = ReadPayrollOverlayString(overlay, "lastName", nameParts.Length > 1 ? string.Join(' ', nameParts.Skip(1)) : string.Empty);
        payroll.PayrollEmployeePreferredName = ReadPayrollOverlayString(overlay, "preferredName", string.Empty);
        payroll.PayrollEmployeeNumber = ReadPayrollOverlayString(overlay, "employeeNumber", row.RowReferenceDisplay);
        // The row's PaymentState column is the email fallback. Any text starting with "No email"
        // (ignoring case) becomes an empty editable value instead of being shown as an address.
        payroll.PayrollEmployeeEmail = ReadPayrollOverlayString(overlay, "email", NormalizeEditableMissingText(row.PaymentState, "No email"));
        payroll.PayrollEmployeePhone = ReadPayrollOverlayString(overlay, "phone", string.Empty);
        payroll.PayrollEmployeeAddress = ReadPayrollOverlayString(overlay, "address", string.Empty);
        payroll.PayrollEmployeeEmergencyContact = ReadPayrollOverlayString(overlay, "emergencyContact", string.Empty);
        // A row value of "-" means no value here and becomes empty. The same rule applies to
        // Amount and DueState below.
        payroll.PayrollEmployeeEmploymentType = ReadPayrollOverlayString(overlay, "employmentType", row.AmountPaid == "-" ? string.Empty : row.AmountPaid);
        payroll.PayrollEmployeeDepartment = ReadPayrollOverlayString(overlay, "department", string.Empty);
        payroll.PayrollEmployeeRole = ReadPayrollOverlayString(overlay, "role", string.Empty);
        payroll.PayrollEmployeeManager = ReadPayrollOverlayString(overlay, "manager", string.Empty);
        payroll.PayrollEmployeeStatus = ReadPayrollOverlayString(overlay, "status", row.Status);
        payroll.PayrollEmployeeStartDate = ReadPayrollOverlayString(overlay, "startDate", row.SentState == "Unknown" ? string.Empty : row.SentState);
        payroll.PayrollEmployeeEndDate = ReadPayrollOverlayString(overlay, "endDate", string.Empty);
        payroll.PayrollEmployeePayrollCalendar = ReadPayrollOverlayString(overlay, "payrollCalendar", row.Amount == "-" ? string.Empty : row.Amount);
        // The row's Amount becomes the salary only when the row Type contains "salary" (ignoring
        // case). Note that Amount also feeds the payroll calendar fallback above.
        payroll.PayrollEmployeeSalary = ReadPayrollOverlayString(overlay, "salary", row.Type.Contains("salary", StringComparison.OrdinalIgnoreCase) ? row.Amount : string.Empty);
        payroll.PayrollEmployeeHourlyRate = ReadPayrollOverlayString(overlay, "hourlyRate", string.Empty);
        payroll.PayrollEmployeePayFrequency = ReadPayrollOverlayString(overlay, "payFrequency", string.Empty);
        payroll.PayrollEmployeePayTemplate = ReadPayrollOverlayString(overlay, "payTemplate", row.LocalOperationalStatus);
        payroll.PayrollEmployeeEarningsRate = ReadPayrollOverlayString(overlay, "earningsRate", string.Empty);
        payroll.PayrollEmployeeDeductions = ReadPayrollOverlayString(overlay, "deductions", string.Empty);
        payroll.PayrollEmployeeLeaveAccruals = ReadPayrollOverlayString(overlay, "leaveAccruals", string.Empty);
        payroll.PayrollEmployeeSuperConfiguration = ReadPayrollOverlayString(overlay, "superConfiguration", string.Empty);
        payroll.PayrollEmployeeTaxCategory = ReadPayrollOverlayString(overlay, "taxCategory", string.Empty);
        payroll.PayrollEmployeeTaxScale = ReadPayrollOverlayString(overlay, "taxScale", string.Empty);
        payroll.PayrollEmployeeTaxIdentifier = ReadPayrollOverlayString(overlay, "taxIdentifier", string.Empty);
        payroll.PayrollEmployeeResidency = ReadPayrollOverlayString(overlay, "residency", string.Empty);
        payroll.PayrollEmployeeDeclarationStatus = ReadPayrollOverlayString(overlay, "declarationStatus", row.SourceStatus == "Imported" ? "Imported declaration evidence" : string.Empty);
        payroll.PayrollEmployeeAccountName = ReadPayrollOverlayString(overlay, "accountName", string.Empty);
        payroll.PayrollEmployeeBsb = ReadPayrollOverlayString(overlay, "bsb", string.Empty);
        payroll.PayrollEmployeeAccountNumber = ReadPayrollOverlayString(overlay, "accountNumber", string.Empty);
        payroll.PayrollEmployeeSplitPayments = ReadPayrollOverlayString(overlay, "splitPayments", row.DueState == "-" ? string.Empty : row.DueState);
        payroll.PayrollEmployeeLeaveAdjustments = ReadPayrollOverlayString(overlay, "leaveAdjustments", string.Empty);
        // The note text is always reset, even when the overlay has entries, so a note is never
        // carried over from the previous selection.
        payroll.PayrollEmployeeNoteText = string.Empty;

        // Runs on both paths, so source-only fields such as date of birth and leave balances are
        // emptied even when an overlay is used. Without this step, values from the previously
        // shown employee would stay on the shared view model.
        var sourceContext = ClearPayrollEmployeeSourceProjection(payroll);
        if (overlay is null)
        {
            ApplyPayrollEmployeeSourceProjection(payroll, row, database, temporalSourceSystem, sourceContext);
        }
    }

    /// <summary>
    /// Blanks every field that only the source projection sets and returns an empty context for
    /// that projection to fill. The context is created here so both paths go through one reset
    /// point.
    /// </summary>
    private static PayrollEmployeeSourceContext ClearPayrollEmployeeSourceProjection(PayrollWorkspaceViewModel payroll)
    {
        var sourceContext = new PayrollEmployeeSourceContext();
        payroll.PayrollEmployeeDateOfBirth = string.Empty;
        payroll.PayrollEmployeeGender = string.Empty;
        payroll.PayrollEmployeeMobile = string.Empty;
        payroll.PayrollEmployeeSourceId = string.Empty;
        payroll.PayrollEmployeeIncomeType = string.Empty;
        payroll.PayrollEmployeeStp2Qualified = string.Empty;
        payroll.PayrollEmployeeApproveLeave = string.Empty;
        payroll.PayrollEmployeeApproveTimesheets = string.Empty;
        payroll.PayrollEmployeeBankSummary = string.Empty;
        payroll.PayrollEmployeeAnnualLeave = string.Empty;
        payroll.PayrollEmployeeSickLeave = string.Empty;
        payroll.PayrollEmployeeLongServiceLeave = string.Empty;
        payroll.PayrollEmployeeOpeningEarnings = string.Empty;
        payroll.PayrollEmployeeOpeningTax = string.Empty;
        payroll.PayrollEmployeeOpeningSuper = string.Empty;
        payroll.PayrollEmployeeTaxDebt = string.Empty;
        payroll.PayrollEmployeeTaxFreeThreshold = string.Empty;
        payroll.PayrollEmployeeLeaveLoading = string.Empty;
        payroll.PayrollEmployeeTaxFileNumber = string.Empty;
        return sourceContext;
    }

    /// <summary>
    /// Overrides the editor fields from the matched PayrollEmployee snapshot. It fills the context
    /// first (raw XML, embedded SourceJson, employee id) because the sub-projections read it. The
    /// salary and bank steps need EmployeeId, and the rest read SourceJson. If no snapshot matches,
    /// the row-derived values stay as they are.
    /// </summary>
    private static void ApplyPayrollEmployeeSourceProjection(
        PayrollWorkspaceViewModel payroll,
        WorkItemRowViewModel row,
        LocalCompanyFileDatabase database,
        string temporalSourceSystem,
        PayrollEmployeeSourceContext context)
    {
        var snapshot = FindLatestPayrollEmployeeSnapshot(row, database, temporalSourceSystem);
        if (snapshot is null)
        {
            return;
        }

        context.RawXml = ExtractRawXml(snapshot.PayloadJson);
        context.SourceJson = ReadXmlText(context.RawXml, "SourceJson") ?? string.Empty;
        context.EmployeeId = ReadXmlText(context.RawXml, "EmployeeId", "EmployeeID") ?? string.Empty;
        // DisplayIfSet keeps the row-derived value when the XML element is missing or blank, so
        // source data only replaces a field when it holds text.
        payroll.PayrollEmployeeFirstName = DisplayIfSet(ReadXmlText(context.RawXml, "FirstName") ?? string.Empty, payroll.PayrollEmployeeFirstName);
        payroll.PayrollEmployeeLastName = DisplayIfSet(ReadXmlText(context.RawXml, "LastName") ?? string.Empty, payroll.PayrollEmployeeLastName);
        payroll.PayrollEmployeeEmail = DisplayIfSet(ReadXmlText(context.RawXml, "EmailAddress", "Email") ?? string.Empty, payroll.PayrollEmployeeEmail);
        payroll.PayrollEmployeePhone = DisplayIfSet(ReadXmlText(context.RawXml, "Phone") ?? string.Empty, payroll.PayrollEmployeePhone);
        payroll.PayrollEmployeeMobile = DisplayIfSet(ReadXmlText(context.RawXml, "Mobile") ?? string.Empty, payroll.PayrollEmployeeMobile);
        payroll.PayrollEmployeeDateOfBirth = FormatPayrollDate(ReadXmlText(context.RawXml, "DateOfBirth") ?? string.Empty);
        payroll.PayrollEmployeeGender = DisplayIfSet(ReadXmlText(context.RawXml, "Gender") ?? string.Empty, "Not captured");
        // The address is replaced wholesale. When the XML has no address parts the result is
        // empty, which matches the empty fallback used on this no-overlay path.
        payroll.PayrollEmployeeAddress = BuildPayrollAddress(context.RawXml);
        // Status comes from the XML if present, else the current value, and is then title-cased.
        // Example: "ACTIVE" becomes "Active". A blank result shows as "Imported".
        payroll.PayrollEmployeeStatus = DisplayStatus(ReadXmlText(context.RawXml, "Status", "EmploymentStatus") ?? payroll.PayrollEmployeeStatus);
        payroll.PayrollEmployeeStartDate = FormatPayrollDate(ReadXmlText(context.RawXml, "StartDate") ?? payroll.PayrollEmployeeStartDate);
        payroll.PayrollEmployeeEndDate = FormatPayrollDate(ReadXmlText(context.RawXml, "EndDate", "TerminationDate") ?? payroll.PayrollEmployeeEndDate);
        // Precedence: JSON TaxDeclaration.EmploymentBasis, then JSON EmploymentType, then XML
        // EmploymentType, EmploymentBasis or RegionCode, then the existing value.
        payroll.PayrollEmployeeEmploymentType = FirstJsonString(context.SourceJson, "TaxDeclaration.EmploymentBasis", "EmploymentType") ?? ReadXmlText(context.RawXml, "EmploymentType", "EmploymentBasis", "RegionCode") ?? payroll.PayrollEmployeeEmploymentType;
        payroll.PayrollEmployeeIncomeType = FirstJsonString(context.SourceJson, "IncomeType") ?? "Not captured";
        // The XML flag is preferred over the JSON one. Either is shown as Yes, No or "Not
        // captured".
        payroll.PayrollEmployeeStp2Qualified = FormatBool(ReadXmlText(context.RawXml, "IsSTP2Qualified") ?? FirstJsonString(context.SourceJson, "IsSTP2Qualified"));
        payroll.PayrollEmployeeApproveLeave = FormatBool(FirstJsonString(context.SourceJson, "IsAuthorisedToApproveLeave"));
        payroll.PayrollEmployeeApproveTimesheets = FormatBool(FirstJsonString(context.SourceJson, "IsAuthorisedToApproveTimesheets"));
        // Shows the source employee id, or the snapshot's EntityId when the XML carries none.
        payroll.PayrollEmployeeSourceId = DisplayIfSet(context.EmployeeId, snapshot.EntityId);
        // The calendar id is looked up in the XML first, then in JSON, and is then swapped for the
        // calendar's name when a PayrollCalendar snapshot matches.
        var payrollCalendarId = ReadXmlText(context.RawXml, "PayrollCalendarId", "PayrollCalendarID") ?? FirstJsonString(context.SourceJson, "PayrollCalendarID") ?? string.Empty;
        payroll.PayrollEmployeePayrollCalendar = ResolvePayrollCalendarName(payroll, payrollCalendarId, database, temporalSourceSystem);
        ApplyPayrollEmployeeSalaryAndWageProjection(payroll, database, temporalSourceSystem, context);
        ApplyPayrollEmployeeBankProjection(payroll, database, temporalSourceSystem, context);
        ApplyPayrollEmployeeTaxProjection(payroll, context);
        ApplyPayrollEmployeePayTemplateProjection(payroll, context);
        ApplyPayrollEmployeeLeaveProjection(payroll, context);
        ApplyPayrollEmployeeOpeningBalanceProjection(payroll, context);
    }

    /// <summary>
    /// Returns the first PayrollEmployee snapshot, in the order LatestPayrollSnapshots yields them,
    /// whose XML matches the row. If two employees share a name or email, the earlier snapshot
    /// wins.
    /// </summary>
    private static EntitySnapshotRecord? FindLatestPayrollEmployeeSnapshot(WorkItemRowViewModel row, LocalCompanyFileDatabase database, string temporalSourceSystem)
    {
        return MainWindowViewModel.LatestPayrollSnapshots(database, temporalSourceSystem, "PayrollEmployee")
            .FirstOrDefault(snapshot => PayrollSourceRawXmlMatchesEmployee(ExtractRawXml(snapshot.PayloadJson), row));
    }

    /// <summary>
    /// Matches either on "FirstName LastName" against row.Name, or on the XML email against
    /// row.PaymentState (the same column used as the email fallback). Both comparisons ignore case.
    /// Example: FirstName "Jo" with no LastName trims to "Jo" and matches a row named "jo". Blank
    /// names or emails never match, which stops empty fields from pairing.
    /// </summary>
    private static bool PayrollSourceRawXmlMatchesEmployee(string rawXml, WorkItemRowViewModel row)
    {
        var firstName = ReadXmlText(rawXml, "FirstName") ?? string.Empty;
        var lastName = ReadXmlText(rawXml, "LastName") ?? string.Empty;
        var displayName = (firstName + " " + lastName).Trim();
        var email = ReadXmlText(rawXml, "EmailAddress", "Email") ?? string.Empty;
        return (!string.IsNullOrWhiteSpace(displayName) && string.Equals(displayName, row.Name, StringComparison.OrdinalIgnoreCase))
               || (!string.IsNullOrWhiteSpace(email) && string.Equals(email, row.PaymentState, StringComparison.OrdinalIgnoreCase));
    }

    private static void ApplyPayrollEmployeeSalaryAndWageProjection(PayrollWorkspaceViewModel payroll, LocalCompanyFileDatabase database, string temporalSourceSystem, PayrollEmployeeSourceContext context)
    {
        // Picks the entry with the greatest EffectiveFrom (or StartDate) text using ordinal string
        // ordering. Entries with neither element sort as empty strings, so they come after any
        // dated entry.
        var latest = LatestPayrollSnapshotsForEmployee("PayrollSalaryAndWages", database, temporalSourceSystem, context)
            .OrderByDescending(snapshot => ReadXmlText(ExtractRawXml(snapshot.PayloadJson), "EffectiveFrom", "StartDate") ?? string.Empty, StringComparer.Ordinal)
            .FirstOrDefault();
        if (latest is null)
        {
            return;
        }

        var rawXml = ExtractRawXml(latest.PayloadJson);
        var annualSalary = ReadXmlText(rawXml, "AnnualSalary") ?? string.Empty;
        var ratePerUnit = ReadXmlText(rawXml, "RatePerUnit", "Rate") ?? string.Empty;
        // Salary and hourly rate keep their earlier values when the source element is blank. Pay
        // frequency is always replaced, so it becomes empty when NumberOfUnitsPerWeek is absent.
        payroll.PayrollEmployeeSalary = !string.IsNullOrWhiteSpace(annualSalary) ? FormatPayrollMoney(annualSalary) : payroll.PayrollEmployeeSalary;
        payroll.PayrollEmployeeHourlyRate = !string.IsNullOrWhiteSpace(ratePerUnit) ? FormatPayrollMoney(ratePerUnit) : payroll.PayrollEmployeeHourlyRate;
        payroll.PayrollEmployeePayFrequency = FormatUnitsPerWeek(ReadXmlText(rawXml, "NumberOfUnitsPerWeek") ?? string.Empty);
        payroll.PayrollEmployeeEarningsRate = ReadXmlText(rawXml, "EarningsRateId", "EarningsRateID", "EarningsRate") ?? payroll.PayrollEmployeeEarningsRate;
    }

    private static void ApplyPayrollEmployeeBankProjection(PayrollWorkspaceViewModel payroll, LocalCompanyFileDatabase database, string temporalSourceSystem, PayrollEmployeeSourceContext context)
    {
        // All bank account snapshots for the employee, in the order they are returned. The first
        // one supplies the single-account editor fields.
        var snapshots = LatestPayrollSnapshotsForEmployee("PayrollEmployeeBankAccount", database, temporalSourceSystem, context).ToArray();
        if (snapshots.Length == 0)
        {
            return;
        }

        var firstRaw = ExtractRawXml(snapshots[0].PayloadJson);
        payroll.PayrollEmployeeAccountName = ReadXmlText(firstRaw, "AccountName") ?? payroll.PayrollEmployeeAccountName;
        payroll.PayrollEmployeeBsb = FormatBsbDisplay(ReadXmlText(firstRaw, "Bsb", "BSB") ?? string.Empty);
        // The editable account number is shown in full. Only the summary below masks it.
        payroll.PayrollEmployeeAccountNumber = ReadXmlText(firstRaw, "AccountNumber") ?? string.Empty;
        // One account shows its split (Remainder, Fixed amount or captured). Several accounts show
        // a count instead, e.g. 3 gives "3 payment accounts".
        payroll.PayrollEmployeeSplitPayments = snapshots.Length == 1
            ? PayrollPaymentSplitDisplay(firstRaw)
            : $"{snapshots.Length:N0} payment accounts";
        // Example summary: "Everyday ***5678 (Remainder); Savings ***4321 (Fixed ($200.00))". An
        // account with no name is labelled "Bank account".
        payroll.PayrollEmployeeBankSummary = string.Join(
            "; ",
            snapshots.Select(snapshot =>
            {
                var rawXml = ExtractRawXml(snapshot.PayloadJson);
                var accountName = ReadXmlText(rawXml, "AccountName") ?? "Bank account";
                var accountNumber = MaskPayrollAccountNumber(ReadXmlText(rawXml, "AccountNumber") ?? string.Empty);
                var split = PayrollPaymentSplitDisplay(rawXml);
                return $"{accountName} {accountNumber} ({split})";
            }));
    }

    /// <summary>
    /// Reads only the embedded SourceJson's TaxDeclaration object. Missing paths keep the earlier
    /// values, except the flags and the file number, which get display defaults.
    /// </summary>
    private static void ApplyPayrollEmployeeTaxProjection(PayrollWorkspaceViewModel payroll, PayrollEmployeeSourceContext context)
    {
        payroll.PayrollEmployeeTaxCategory = FirstJsonString(context.SourceJson, "TaxDeclaration.TaxScaleType") ?? payroll.PayrollEmployeeTaxCategory;
        payroll.PayrollEmployeeTaxScale = FirstJsonString(context.SourceJson, "TaxDeclaration.WorkCondition") ?? payroll.PayrollEmployeeTaxScale;
        payroll.PayrollEmployeeTaxFileNumber = FirstJsonString(context.SourceJson, "TaxDeclaration.TaxFileNumber") ?? "Masked by default";
        // The tax identifier always mirrors the tax file number shown above, including the "Masked
        // by default" placeholder.
        payroll.PayrollEmployeeTaxIdentifier = payroll.PayrollEmployeeTaxFileNumber;
        payroll.PayrollEmployeeResidency = FirstJsonString(context.SourceJson, "TaxDeclaration.ResidencyStatus") ?? payroll.PayrollEmployeeResidency;
        // The status becomes "Tax declaration captured" whenever the declaration carries a
        // non-blank UpdatedDateUTC. Otherwise the row-derived status stays.
        payroll.PayrollEmployeeDeclarationStatus = !string.IsNullOrWhiteSpace(FirstJsonString(context.SourceJson, "TaxDeclaration.UpdatedDateUTC"))
            ? "Tax declaration captured"
            : payroll.PayrollEmployeeDeclarationStatus;
        // Only the first non-blank of the three debt flags is used. Example: HasLoanOrStudentDebt
        // false shows "No" even if HasHELPDebt is true, because "false" is non-blank and ends the
        // search.
        payroll.PayrollEmployeeTaxDebt = FormatBool(FirstJsonString(context.SourceJson, "TaxDeclaration.HasLoanOrStudentDebt", "TaxDeclaration.HasHELPDebt", "TaxDeclaration.HasSFSSDebt"));
        payroll.PayrollEmployeeTaxFreeThreshold = FormatBool(FirstJsonString(context.SourceJson, "TaxDeclaration.TaxFreeThresholdClaimed"));
        payroll.PayrollEmployeeLeaveLoading = FormatBool(FirstJsonString(context.SourceJson, "TaxDeclaration.EligibleToReceiveLeaveLoading"));
    }

    /// <summary>
    /// Counts the pay template arrays in SourceJson. A missing or non-array path counts as 0.
    /// </summary>
    private static void ApplyPayrollEmployeePayTemplateProjection(PayrollWorkspaceViewModel payroll, PayrollEmployeeSourceContext context)
    {
        var earningsCount = JsonArrayCount(context.SourceJson, "PayTemplate.EarningsLines");
        var deductionsCount = JsonArrayCount(context.SourceJson, "PayTemplate.DeductionLines");
        var reimbursementsCount = JsonArrayCount(context.SourceJson, "PayTemplate.ReimbursementLines");
        var superCount = JsonArrayCount(context.SourceJson, "PayTemplate.SuperLines");
        var leaveCount = JsonArrayCount(context.SourceJson, "PayTemplate.LeaveLines");
        // Example: 2 earnings lines and 1 super line give "2 earnings, 0 deductions, 0
        // reimbursements, 1 super, 0 leave". If every count is 0, the row-derived template text
        // stays.
        payroll.PayrollEmployeePayTemplate = earningsCount + deductionsCount + reimbursementsCount + superCount + leaveCount > 0
            ? $"{earningsCount:N0} earnings, {deductionsCount:N0} deductions, {reimbursementsCount:N0} reimbursements, {superCount:N0} super, {leaveCount:N0} leave"
            : payroll.PayrollEmployeePayTemplate;
        // Unlike leave and super, deductions are overwritten with "None captured" when there are
        // no lines.
        payroll.PayrollEmployeeDeductions = deductionsCount > 0 ? $"{deductionsCount:N0} deduction lines" : "None captured";
        payroll.PayrollEmployeeLeaveAccruals = leaveCount > 0 ? $"{leaveCount:N0} leave accrual lines" : payroll.PayrollEmployeeLeaveAccruals;
        payroll.PayrollEmployeeSuperConfiguration = superCount > 0 ? $"{superCount:N0} super contribution lines" : payroll.PayrollEmployeeSuperConfiguration;
    }

    private static void ApplyPayrollEmployeeLeaveProjection(PayrollWorkspaceViewModel payroll, PayrollEmployeeSourceContext context)
    {
        // Each balance becomes text such as "Annual Leave: 76.5 Hours". A missing name, unit count
        // or unit type falls back to "Leave", "0" or "units".
        var balances = JsonArrayValues(context.SourceJson, "LeaveBalances", item =>
        {
            var leaveName = JsonElementString(item, "LeaveName") ?? "Leave";
            var units = JsonElementString(item, "NumberOfUnits") ?? "0";
            var unitType = JsonElementString(item, "TypeOfUnits") ?? "units";
            return $"{leaveName}: {FormatPayrollNumber(units)} {unitType}";
        }).ToArray();
        // Categories are chosen by substring on the whole formatted text, and the first match
        // wins. "Personal" also counts as sick leave. Each category with no match shows "Not
        // captured".
        payroll.PayrollEmployeeAnnualLeave = balances.FirstOrDefault(item => item.Contains("Annual", StringComparison.OrdinalIgnoreCase)) ?? "Not captured";
        payroll.PayrollEmployeeSickLeave = balances.FirstOrDefault(item => item.Contains("Sick", StringComparison.OrdinalIgnoreCase) || item.Contains("Personal", StringComparison.OrdinalIgnoreCase)) ?? "Not captured";
        payroll.PayrollEmployeeLongServiceLeave = balances.FirstOrDefault(item => item.Contains("Long", StringComparison.OrdinalIgnoreCase)) ?? "Not captured";
    }

    /// <summary>
    /// Opening tax is a single JSON value. Earnings and super take the first non-blank Amount in
    /// their line arrays. All three are formatted as AUD currency, or left empty when absent.
    /// </summary>
    private static void ApplyPayrollEmployeeOpeningBalanceProjection(PayrollWorkspaceViewModel payroll, PayrollEmployeeSourceContext context)
    {
        payroll.PayrollEmployeeOpeningTax = FormatPayrollMoney(FirstJsonString(context.SourceJson, "OpeningBalances.Tax") ?? string.Empty);
        payroll.PayrollEmployeeOpeningEarnings = FirstJsonArrayAmount(context.SourceJson, "OpeningBalances.EarningsLines", "Amount");
        payroll.PayrollEmployeeOpeningSuper = FirstJsonArrayAmount(context.SourceJson, "OpeningBalances.SuperLines", "Amount");
    }

    /// <summary>
    /// Returns the latest snapshots of the given type whose XML EmployeeId equals the context id,
    /// ignoring case. A blank id returns nothing, so unmatched employees never pick up another
    /// employee's records.
    /// </summary>
    private static IReadOnlyList<EntitySnapshotRecord> LatestPayrollSnapshotsForEmployee(string entityType, LocalCompanyFileDatabase database, string temporalSourceSystem, PayrollEmployeeSourceContext context)
    {
        if (string.IsNullOrWhiteSpace(context.EmployeeId)) return Array.Empty<EntitySnapshotRecord>();
        return MainWindowViewModel.LatestPayrollSnapshots(database, temporalSourceSystem, entityType)
            .Where(snapshot => string.Equals(ReadXmlText(ExtractRawXml(snapshot.PayloadJson), "EmployeeId", "EmployeeID"), context.EmployeeId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>
    /// A blank id keeps the current calendar text. An id with no matching calendar snapshot is
    /// shown raw. A match with a blank Name or CalendarName also falls back to the id.
    /// </summary>
    private static string ResolvePayrollCalendarName(PayrollWorkspaceViewModel payroll, string calendarId, LocalCompanyFileDatabase database, string temporalSourceSystem)
    {
        if (string.IsNullOrWhiteSpace(calendarId)) return payroll.PayrollEmployeePayrollCalendar;
        var match = MainWindowViewModel.LatestPayrollSnapshots(database, temporalSourceSystem, "PayrollCalendar")
            .Select(snapshot => ExtractRawXml(snapshot.PayloadJson))
            .FirstOrDefault(rawXml => string.Equals(ReadXmlText(rawXml, "PayrollCalendarId", "PayrollCalendarID", "CalendarId", "CalendarID"), calendarId, StringComparison.OrdinalIgnoreCase));
        return match is null ? calendarId : DisplayIfSet(ReadXmlText(match, "Name", "CalendarName") ?? string.Empty, calendarId);
    }

    /// <summary>
    /// Builds up to five lines joined by newlines: three address lines, a combined "City, Region,
    /// PostalCode" line, then the country. Example: City "Springfield", Region "ST" and no postcode
    /// give "Springfield, ST". With no parts at all the result is an empty string.
    /// </summary>
    private static string BuildPayrollAddress(string rawXml)
    {
        var parts = new List<string>();
        AddIfPresent(parts, ReadXmlText(rawXml, "AddressLine1"));
        AddIfPresent(parts, ReadXmlText(rawXml, "AddressLine2"));
        AddIfPresent(parts, ReadXmlText(rawXml, "AddressLine3"));
        var suburb = string.Join(", ", new[]
        {
            ReadXmlText(rawXml, "City"),
            ReadXmlText(rawXml, "Region"),
            ReadXmlText(rawXml, "PostalCode")
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        AddIfPresent(parts, suburb);
        AddIfPresent(parts, ReadXmlText(rawXml, "Country"));
        return parts.Count == 0 ? string.Empty : string.Join(Environment.NewLine, parts);
    }

    /// <summary>
    /// Skips null or whitespace values and trims the ones it keeps.
    /// </summary>
    private static void AddIfPresent(ICollection<string> values, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) values.Add(value.Trim());
    }

    /// <summary>
    /// Lower-cases the text before title-casing, because ToTitleCase leaves all-caps words
    /// unchanged. Example: "on leave" becomes "On Leave".
    /// </summary>
    private static string DisplayStatus(string status)
    {
        return string.IsNullOrWhiteSpace(status) ? "Imported" : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(status.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// Any value containing "nil" (ignoring case) is treated as no date. Parsable dates are shown
    /// as dd/MM/yyyy. Anything else is returned trimmed, not dropped.
    /// </summary>
    private static string FormatPayrollDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Contains("nil", StringComparison.OrdinalIgnoreCase)) return string.Empty;
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)
            ? date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : value.Trim();
    }

    /// <summary>
    /// Parses with the invariant culture and formats as en-AU currency. Example: "85000" becomes
    /// "$85,000.00". Text that does not parse is returned trimmed.
    /// </summary>
    private static string FormatPayrollMoney(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount)
            ? amount.ToString("C", CultureInfo.GetCultureInfo("en-AU"))
            : value.Trim();
    }

    /// <summary>
    /// Keeps up to two decimals and drops trailing zeros. Examples: "38.00" becomes "38", "7.500"
    /// becomes "7.5", and "1.236" becomes "1.24". Text that does not parse is returned trimmed.
    /// </summary>
    private static string FormatPayrollNumber(string value)
    {
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var number)
            ? number.ToString("0.##", CultureInfo.InvariantCulture)
            : value.Trim();
    }

    /// <summary>
    /// Example: "37.50" becomes "37.5 units/week". A blank value gives an empty string instead of a
    /// bare suffix.
    /// </summary>
    private static string FormatUnitsPerWeek(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : FormatPayrollNumber(value) + " units/week";
    }

    /// <summary>
    /// Case-insensitive "true" or "false" become Yes or No, and blank becomes "Not captured". Any
    /// other text is passed through trimmed.
    /// </summary>
    private static string FormatBool(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "Not captured";
        if (value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)) return "Yes";
        if (value.Trim().Equals("false", StringComparison.OrdinalIgnoreCase)) return "No";
        return value.Trim();
    }

    /// <summary>
    /// Keeps only the digits. Exactly six digits are shown as "123-456", whatever separators the
    /// input used. Otherwise the trimmed original is shown, or "Masked by default" when it is
    /// blank.
    /// </summary>
    private static string FormatBsbDisplay(string value)
    {
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length == 6 ? digits[..3] + "-" + digits[3..] : DisplayIfSet(value ?? string.Empty, "Masked by default");
    }

    private static string MaskPayrollAccountNumber(string value)
    {
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        // Example: "12 3456 789" has digits "123456789" and shows "***6789". One to four digits
        // are all kept after "***", and no digits gives "Masked by default".
        return digits.Length <= 4 ? string.IsNullOrWhiteSpace(digits) ? "Masked by default" : "***" + digits : "***" + digits[^4..];
    }

    /// <summary>
    /// Remainder "true" wins over any amount. An amount gives e.g. "Fixed ($250.00)". Neither gives
    /// a generic captured label.
    /// </summary>
    private static string PayrollPaymentSplitDisplay(string rawXml)
    {
        if (string.Equals(ReadXmlText(rawXml, "Remainder"), "true", StringComparison.OrdinalIgnoreCase)) return "Remainder";
        var amount = ReadXmlText(rawXml, "Amount");
        return string.IsNullOrWhiteSpace(amount) ? "Payment split captured" : "Fixed (" + FormatPayrollMoney(amount) + ")";
    }

    /// <summary>
    /// Tries each dotted path in order and returns the first non-blank scalar. A JSON false counts
    /// as a value and stops the search. Each path parses the JSON again.
    /// </summary>
    private static string? FirstJsonString(string? json, params string[] paths)
    {
        foreach (var path in paths)
        {
            var value = JsonString(json, path);
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }

        return null;
    }

    /// <summary>
    /// Returns strings as-is, numbers as their raw text (so 38.50 stays "38.50"), and booleans as
    /// "true" or "false". Objects, arrays, null, missing paths and unparsable JSON all give null.
    /// </summary>
    private static string? JsonString(string? json, string path)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            return TryGetJsonPath(document.RootElement, path, out var element)
                ? element.ValueKind switch
                {
                    JsonValueKind.String => element.GetString(),
                    JsonValueKind.Number => element.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => null
                }
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns 0 for blank or unparsable JSON, a missing path, or a value that is not an array.
    /// </summary>
    private static int JsonArrayCount(string? json, string path)
    {
        if (string.IsNullOrWhiteSpace(json)) return 0;
        try
        {
            using var document = JsonDocument.Parse(json);
            return TryGetJsonPath(document.RootElement, path, out var element) && element.ValueKind == JsonValueKind.Array ? element.GetArrayLength() : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// A lazy iterator: the JSON is parsed only when the caller enumerates. The document is
    /// disposed when enumeration ends, so selectors must turn each element into a string rather
    /// than keep the JsonElement.
    /// </summary>
    private static IEnumerable<string> JsonArrayValues(string? json, string path, Func<JsonElement, string> selector)
    {
        if (string.IsNullOrWhiteSpace(json)) yield break;
        using var document = JsonDocument.Parse(json);
        if (!TryGetJsonPath(document.RootElement, path, out var element) || element.ValueKind != JsonValueKind.Array) yield break;
        foreach (var item in element.EnumerateArray()) yield return selector(item);
    }

    /// <summary>
    /// Same scalar-to-string mapping as JsonString, but for one property directly on an array item.
    /// </summary>
    private static string? JsonElementString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var property)
            ? property.ValueKind switch
            {
                JsonValueKind.String => property.GetString(),
                JsonValueKind.Number => property.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => null
            }
            : null;
    }

    /// <summary>
    /// Returns the first non-blank property value in the array, formatted as money, or an empty
    /// string when no item has one.
    /// </summary>
    private static string FirstJsonArrayAmount(string? json, string path, string propertyName)
    {
        var value = JsonArrayValues(json, path, item => JsonElementString(item, propertyName) ?? string.Empty).FirstOrDefault(item => !string.IsNullOrWhiteSpace(item));
        return string.IsNullOrWhiteSpace(value) ? string.Empty : FormatPayrollMoney(value);
    }

    /// <summary>
    /// Walks dotted segments with case-sensitive TryGetProperty, failing as soon as a segment is
    /// missing or the current value is not an object. Example: "TaxDeclaration.TaxFileNumber" needs
    /// both levels to be objects with those exact names.
    /// </summary>
    private static bool TryGetJsonPath(JsonElement root, string path, out JsonElement element)
    {
        element = root;
        foreach (var part in path.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(part, out element)) return false;
        }

        return true;
    }

    /// <summary>
    /// Pulls the top-level "RawXml" string out of a snapshot payload. Blank or unparsable payloads,
    /// a missing property, or a non-string value all give an empty string.
    /// </summary>
    internal static string ExtractRawXml(string payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson)) return string.Empty;
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            return document.RootElement.TryGetProperty("RawXml", out var rawXmlElement) ? rawXmlElement.GetString() ?? string.Empty : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Parses the XML on every call and tries each local name in order, ignoring namespace and
    /// case. For each name it takes the first descendant in document order. If that element is
    /// blank, it moves on to the next name rather than the next element with the same name.
    /// Malformed XML gives null.
    /// </summary>
    private static string? ReadXmlText(string rawXml, params string[] localNames)
    {
        if (string.IsNullOrWhiteSpace(rawXml)) return null;
        try
        {
            var document = XDocument.Parse(rawXml);
            foreach (var name in localNames)
            {
                var value = document.Descendants().FirstOrDefault(element => string.Equals(element.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))?.Value;
                // The Value of an element concatenates all nested text, so a container element
                // would return its children's text run together.
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Trims a non-blank value. The fallback is returned unchanged.
    /// </summary>
    private static string DisplayIfSet(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    private static string NormalizeEditableMissingText(string value, string missingPrefix)
    {
        return value.StartsWith(missingPrefix, StringComparison.OrdinalIgnoreCase) ? string.Empty : value;
    }

    /// <summary>
    /// A key that is present wins even when its value is an empty string. This lets an overlay
    /// deliberately clear a field that the row would otherwise fill.
    /// </summary>
    private static string ReadPayrollOverlayString(IReadOnlyDictionary<string, string>? payload, string key, string fallback)
    {
        return payload is not null && payload.TryGetValue(key, out var value) ? value : fallback;
    }

    /// <summary>
    /// Per-call state shared by the source sub-projections. EmployeeId gates the salary and bank
    /// lookups, and SourceJson feeds the tax, template, leave and opening balance steps.
    /// </summary>
    private sealed class PayrollEmployeeSourceContext
    {
        public string RawXml { get; set; } = string.Empty;
        public string SourceJson { get; set; } = string.Empty;
        public string EmployeeId { get; set; } = string.Empty;
    }
}
