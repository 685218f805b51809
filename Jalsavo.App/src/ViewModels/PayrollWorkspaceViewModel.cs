/*
 * Backs the payroll employee detail modal and the payroll list register. Generated observable
 * string fields hold one employee's payroll values. Read-only properties turn them into header
 * text, KPI cards and tab cards, falling back to the shell's selected reference row or to fixed
 * placeholder text when a field is blank. The card lists are rebuilt on every get, and computed
 * properties raise no change events of their own, so the view refreshes only when the shell calls
 * NotifyEmployeeDetailChanged, NotifyListLayoutChanged or NotifyRegisterChanged. Commands and
 * register state are forwarded to EmployeeDetail or to the shell, which owns selection, search,
 * paging, overlays and the sensitive-reveal audit.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Payroll employee detail, edit drafts, read-only overlay, KPIs, tabs, and the payroll register.
/// </summary>
public sealed partial class PayrollWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// The shell supplies the selected reference row, section rows, overlay lookups, the saved note
    /// and the reveal audit. Every derived property below reads it live, so results change as soon
    /// as the shell's state does.
    /// </summary>
    private readonly MainWindowViewModel _shell;

    /// <summary>
    /// Backs the generated IsPayrollEmployeeDetailModalOpen property, which the view binds for
    /// modal visibility. Nothing in this class sets it.
    /// </summary>
    [ObservableProperty]
    private bool _isPayrollEmployeeDetailModalOpen;

    /// <summary>
    /// Edit flag for the modal. Its generated change hook at the bottom also raises
    /// IsPayrollEmployeeReadMode, so bindings on the two always see opposite values.
    /// </summary>
    [ObservableProperty]
    private bool _isPayrollEmployeeEditMode;

    public MainWindowViewModel Shell => _shell;

    [ObservableProperty]
    private string _payrollEmployeeEditorTitle = "Payroll employee";

    [ObservableProperty]
    private string _payrollEmployeeEditorSubtitle = "Operational payroll employee workspace.";

    /// <summary>
    /// Starts as a prompt to pick an employee. The Activity, Audit and Source Evidence cards show
    /// this same text as the review state.
    /// </summary>
    [ObservableProperty]
    private string _payrollEmployeeOverlayStatus = "Select an employee to review payroll setup.";

    [ObservableProperty]
    private string _payrollEmployeeValidationStatus = "Ready.";

    /// <summary>
    /// Draft note text for the editor. The "Local notes" count and the Activity note read the
    /// shell's SelectedPayrollEmployeeNote instead of this field.
    /// </summary>
    [ObservableProperty]
    private string _payrollEmployeeNoteText = string.Empty;

    /// <summary>
    /// First and last name are joined into PayrollEmployeeDisplayName. That name feeds the
    /// initials, the breadcrumb and the text matching that finds payslip and leave rows.
    /// </summary>
    [ObservableProperty]
    private string _payrollEmployeeFirstName = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeLastName = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeePreferredName = string.Empty;

    /// <summary>
    /// Shown through PayrollEmployeeNumberDisplay. That display value is also the number
    /// RowsForPayrollEmployee looks for in a row's Reference.
    /// </summary>
    [ObservableProperty]
    private string _payrollEmployeeNumber = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeEmail = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeePhone = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeAddress = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeEmergencyContact = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeEmploymentType = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeDepartment = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeRole = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeManager = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeStatus = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeStartDate = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeEndDate = string.Empty;

    /// <summary>
    /// The calendar name chooses which Next Pay Day row applies. It also serves as the fallback
    /// note when no row or no parsable date exists.
    /// </summary>
    [ObservableProperty]
    private string _payrollEmployeePayrollCalendar = string.Empty;

    /// <summary>
    /// Salary wins over the hourly rate in both the pay display and the pay card note. The hourly
    /// rate is used only when the salary is blank.
    /// </summary>
    [ObservableProperty]
    private string _payrollEmployeeSalary = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeHourlyRate = string.Empty;

    /// <summary>
    /// Pay frequency is shown as captured in the setup cards. OrdinaryHoursDisplay rewrites its
    /// "units/week" unit for the Ordinary hours metric.
    /// </summary>
    [ObservableProperty]
    private string _payrollEmployeePayFrequency = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeePayTemplate = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeEarningsRate = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeDeductions = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeLeaveAccruals = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeSuperConfiguration = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeTaxCategory = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeTaxScale = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeTaxIdentifier = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeResidency = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeDeclarationStatus = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeAccountName = string.Empty;

    /// <summary>
    /// BSB prefixes the bank card value only when an account number is present. Otherwise the bank
    /// card shows PayrollEmployeeBankSummary.
    /// </summary>
    [ObservableProperty]
    private string _payrollEmployeeBsb = string.Empty;

    /// <summary>
    /// Only the digits of the account number reach the screen unmasked, and only the last four of
    /// them (see MaskPayrollAccountNumber).
    /// </summary>
    [ObservableProperty]
    private string _payrollEmployeeAccountNumber = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeSplitPayments = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeLeaveAdjustments = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeDateOfBirth = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeGender = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeMobile = string.Empty;

    /// <summary>
    /// Identity line source ID. It is cut to eight characters for display and falls back to the
    /// selected row's Reference when blank.
    /// </summary>
    [ObservableProperty]
    private string _payrollEmployeeSourceId = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeIncomeType = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeStp2Qualified = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeApproveLeave = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeApproveTimesheets = string.Empty;

    /// <summary>
    /// Fallback text for the Bank Account card, used only when no account number is captured.
    /// </summary>
    [ObservableProperty]
    private string _payrollEmployeeBankSummary = string.Empty;

    /// <summary>
    /// Raw annual leave text. It is reduced to the amount after a colon for the KPI card, and shown
    /// whole in the tab cards.
    /// </summary>
    [ObservableProperty]
    private string _payrollEmployeeAnnualLeave = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeSickLeave = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeLongServiceLeave = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeOpeningEarnings = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeOpeningTax = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeOpeningSuper = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeTaxDebt = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeTaxFreeThreshold = string.Empty;

    [ObservableProperty]
    private string _payrollEmployeeLeaveLoading = string.Empty;

    /// <summary>
    /// The tax file number drives three things: the masked tax identifier, the "TFN on file" note
    /// and the Tax Status value, through HasSensitiveValue.
    /// </summary>
    [ObservableProperty]
    private string _payrollEmployeeTaxFileNumber = string.Empty;

    /// <summary>
    /// _shell is assigned first so that this instance already has its shell when it is handed to
    /// EmployeeDetail. The three child view models share the same shell, so selection and overlays
    /// look the same in each of them.
    /// </summary>
    internal PayrollWorkspaceViewModel(MainWindowViewModel shell)
    {
        _shell = shell;
        EmployeeDetail = new EmployeeDetailViewModel(this, shell);
        PayRuns = new PayRunViewModel(shell);
        Calendars = new PayrollCalendarViewModel(shell);
    }

    public EmployeeDetailViewModel EmployeeDetail { get; }
    public PayRunViewModel PayRuns { get; }

    public PayrollCalendarViewModel Calendars { get; }

    /// <summary>
    /// Inverse of IsPayrollEmployeeEditMode. Its change event is raised from
    /// OnIsPayrollEmployeeEditModeChanged.
    /// </summary>
    public bool IsPayrollEmployeeReadMode => !IsPayrollEmployeeEditMode;

    public string PayrollEmployeeDisplayName
    {
        get
        {
            // Only non-blank name parts are joined, so "Ana" plus a blank last name gives "Ana"
            // with no trailing space. When both are blank the name falls back to the selected
            // row's Name, or to "No employee selected" when nothing is selected.
            var combined = string.Join(
                " ",
                new[] { PayrollEmployeeFirstName, PayrollEmployeeLastName }
                    .Where(part => !string.IsNullOrWhiteSpace(part)));
            return DisplayIfSet(combined, _shell.SelectedReferenceDetailRow?.Name ?? "No employee selected");
        }
    }

    /// <summary>
    /// Falls back first to the selected row's reference display and then to "-". The same value is
    /// used as the employee number when matching rows.
    /// </summary>
    public string PayrollEmployeeNumberDisplay => DisplayIfSet(
        PayrollEmployeeNumber,
        _shell.SelectedReferenceDetailRow?.RowReferenceDisplay ?? "-");

    public string PayrollEmployeeStatusDisplay => DisplayIfSet(
        PayrollEmployeeStatus,
        _shell.SelectedReferenceDetailRow?.Status ?? "-");

    public string PayrollEmployeeEmploymentTypeDisplay => DisplayIfSet(
        PayrollEmployeeEmploymentType,
        _shell.SelectedReferenceDetailRow?.AmountPaid ?? "-");

    /// <summary>
    /// Built from the display name. With no selection, "No employee selected" yields "NE" from its
    /// first two words.
    /// </summary>
    public string PayrollEmployeeInitials => InitialsFor(PayrollEmployeeDisplayName);

    public string PayrollEmployeeBreadcrumb => $"Payroll > Employees > {PayrollEmployeeDisplayName}";

    /// <summary>
    /// The payroll ID comes from the source ID, else the selected row's Reference, else "-". It is
    /// then cut to eight characters, so "abcdef123456" appears as "abcdef12".
    /// </summary>
    public string PayrollEmployeeIdentityLine =>
        $"{PayrollEmployeeNumberDisplay} - Payroll ID: {ShortPayrollId(DisplayIfSet(PayrollEmployeeSourceId, _shell.SelectedReferenceDetailRow?.Reference ?? "-"))}";

    public string PayrollEmployeeHeaderDepartment =>
        DisplayIfSet(PayrollEmployeeDepartment, "Department not captured");

    public string PayrollEmployeeHeaderManager =>
        $"Reports to: {DisplayIfSet(PayrollEmployeeManager, "Not captured")}";

    public string PayrollEmployeeHeaderStartDate =>
        $"Started {DisplayIfSet(PayrollEmployeeStartDate, "Not captured")}";

    public string PayrollEmployeeHeaderCalendar =>
        DisplayIfSet(PayrollEmployeePayrollCalendar, "Payroll calendar not captured");

    /// <summary>
    /// Picks the first address line that contains a comma. See SummarizePayrollLocation.
    /// </summary>
    public string PayrollEmployeeHeaderLocation => SummarizePayrollLocation(PayrollEmployeeAddress);

    /// <summary>
    /// Shows "Overlay" when the shell row reports local overlays or the shell has an overlay for
    /// its reference. With no row selected, the lifted nullable comparison is false and only the
    /// overlay lookup counts.
    /// </summary>
    public string PayrollEmployeeOverlayBadge =>
        _shell.SelectedReferenceDetailRow?.LocalOverlayCount > 0 || PayrollEmployeeHasOverlay
            ? "Overlay"
            : "Source";

    public string PayrollEmployeeLocalOverlayBadge => PayrollEmployeeHasOverlay
        ? "Local changes"
        : "None";

    public string PayrollEmployeeOverlayState => PayrollEmployeeHasOverlay
        ? "Local payroll employee overlay exists. Imported source evidence remains unchanged."
        : "No local payroll employee overlay has been saved for this employee.";

    /// <summary>
    /// Returns the raw captured text without trimming. An hourly rate is shown in the same slot as
    /// a salary, and PayrollEmployeePayCardNote tells the two apart.
    /// </summary>
    public string PayrollEmployeePayDisplay
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(PayrollEmployeeSalary))
            {
                return PayrollEmployeeSalary;
            }

            if (!string.IsNullOrWhiteSpace(PayrollEmployeeHourlyRate))
            {
                return PayrollEmployeeHourlyRate;
            }

            return "Not captured";
        }
    }

    public string PayrollEmployeeBankMaskedDisplay => "Masked by default";

    public string PayrollEmployeeTaxMaskedDisplay => MaskPayrollTaxIdentifier(PayrollEmployeeTaxFileNumber);

    public string PayrollEmployeeAddressMaskedDisplay =>
        string.IsNullOrWhiteSpace(PayrollEmployeeAddress) ? "Not captured" : "Masked by default";

    /// <summary>
    /// The latest payslip is simply the first matching row. No sorting happens here, so it depends
    /// on the order in which the shell returns the section rows.
    /// </summary>
    private WorkItemRowViewModel? PayrollEmployeeLatestPayslipRow => PayrollEmployeePayslipRows.FirstOrDefault();

    private WorkItemRowViewModel? PayrollEmployeeNextPayDayRow
    {
        get
        {
            // Returns null when the shell has no "Payroll:Next Pay Day" section. An empty section
            // also gives null, through FirstOrDefault.
            var rows = _shell.GetSectionRows("Payroll:Next Pay Day");
            if (rows is null)
            {
                return null;
            }

            var calendar = PayrollEmployeePayrollCalendar;
            // Takes the first row whose reference display, type or payment state contains the
            // calendar name, ignoring case. A blank calendar matches nothing, so it falls through
            // to the first row of the section.
            return rows.FirstOrDefault(row =>
                       !string.IsNullOrWhiteSpace(calendar) &&
                       (row.RowReferenceDisplay.Contains(calendar, StringComparison.OrdinalIgnoreCase) ||
                        row.Type.Contains(calendar, StringComparison.OrdinalIgnoreCase) ||
                        row.PaymentState.Contains(calendar, StringComparison.OrdinalIgnoreCase)))
                   ?? rows.FirstOrDefault();
        }
    }

    public string PayrollEmployeePayCardNote
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(PayrollEmployeeSalary))
            {
                return "Base salary";
            }

            return !string.IsNullOrWhiteSpace(PayrollEmployeeHourlyRate)
                ? "Hourly rate"
                : "Pay setup not captured";
        }
    }

    /// <summary>
    /// The chosen row's Name is treated as the pay day. The note below parses that same Name as a
    /// date.
    /// </summary>
    public string PayrollEmployeeNextPayDayValue => DisplayIfSet(PayrollEmployeeNextPayDayRow?.Name ?? string.Empty, "Not scheduled");

    public string PayrollEmployeeNextPayDayNote
    {
        get
        {
            var row = PayrollEmployeeNextPayDayRow;
            // With no row the note is the calendar name. Otherwise it is a relative hint such as
            // "In 3 days", or the calendar name again when Name does not parse as a date.
            return row is null
                ? DisplayIfSet(PayrollEmployeePayrollCalendar, "Calendar not captured")
                : RelativePayrollDateHint(row.Name);
        }
    }

    /// <summary>
    /// On payslip rows, SentState holds the payment date and DueState holds the net pay. The Latest
    /// Payslip card below uses the same column mapping.
    /// </summary>
    public string PayrollEmployeeLatestPayslipValue =>
        DisplayIfSet(PayrollEmployeeLatestPayslipRow?.SentState ?? string.Empty, "No payslip");

    public string PayrollEmployeeLatestPayslipNote
    {
        get
        {
            var payslip = PayrollEmployeeLatestPayslipRow;
            return payslip is null
                ? "No payslip in source snapshot"
                : $"Net: {DisplayIfSet(payslip.DueState, "Not captured")}";
        }
    }

    public string PayrollEmployeeAnnualLeaveSummary => LeaveBalanceSummary(PayrollEmployeeAnnualLeave);

    public string PayrollEmployeeBankCardValue
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(PayrollEmployeeAccountNumber))
            {
                // With BSB "123-456" and account "9876 5432" this gives "BSB 123-456 ***5432".
                // With a blank BSB it gives "Bank ***5432".
                return $"{(string.IsNullOrWhiteSpace(PayrollEmployeeBsb) ? "Bank" : $"BSB {PayrollEmployeeBsb}")} {MaskPayrollAccountNumber(PayrollEmployeeAccountNumber)}";
            }

            return DisplayIfSet(PayrollEmployeeBankSummary, "Not captured");
        }
    }

    public string PayrollEmployeeTaxStatusDisplay
    {
        get
        {
            // "Unknown" requires all three signs to be absent: no real TFN, a blank category, and
            // declaration text without the word "captured". Any one of them present gives
            // "Taxable".
            if (!HasSensitiveValue(PayrollEmployeeTaxFileNumber) &&
                string.IsNullOrWhiteSpace(PayrollEmployeeTaxCategory) &&
                !PayrollEmployeeDeclarationStatus.Contains("captured", StringComparison.OrdinalIgnoreCase))
            {
                return "Unknown";
            }

            return "Taxable";
        }
    }

    public string PayrollEmployeeTaxStatusNote
    {
        get
        {
            // Uses the same HasSensitiveValue test as the status. Placeholder text in the TFN
            // field therefore shows the declaration status instead of "TFN on file".
            return HasSensitiveValue(PayrollEmployeeTaxFileNumber)
                ? "TFN on file"
                : DisplayIfSet(PayrollEmployeeDeclarationStatus, "Tax details not captured");
        }
    }

    public string PayrollEmployeeOrdinaryHoursDisplay
    {
        get
        {
            // Replaces the unit text ignoring case, so "38 units/week" becomes "38 hrs / week".
            // Text without that unit is shown unchanged.
            return string.IsNullOrWhiteSpace(PayrollEmployeePayFrequency)
                ? "Not captured"
                : PayrollEmployeePayFrequency.Replace("units/week", "hrs / week", StringComparison.OrdinalIgnoreCase);
        }
    }

    private DetailCardViewModel PayrollEmployeeLatestPayslipCard
    {
        get
        {
            var payslip = PayrollEmployeeLatestPayslipRow;
            // Without a payslip the card has three placeholder metrics. With one it has seven,
            // mapped from the row's columns. Pay period is always "Not captured" because no row
            // column is mapped to it.
            return payslip is null
                ? DetailCard(
                    "Latest Payslip",
                    new DetailMetricViewModel("Pay run", "No payslip"),
                    new DetailMetricViewModel("Payment date", "Not captured"),
                    new DetailMetricViewModel("Net pay", "Not captured"))
                : DetailCard(
                    "Latest Payslip",
                    new DetailMetricViewModel("Pay run", payslip.Name),
                    new DetailMetricViewModel("Pay period", "Not captured"),
                    new DetailMetricViewModel("Payment date", payslip.SentState),
                    new DetailMetricViewModel("Tax", payslip.PaymentState),
                    new DetailMetricViewModel("Super", payslip.LocalOperationalStatus),
                    new DetailMetricViewModel("Deductions", payslip.AmountPaid),
                    new DetailMetricViewModel("Net pay", payslip.DueState));
        }
    }

    /// <summary>
    /// Any saved local overlay counts as reviewed. There is no separate review flag here.
    /// </summary>
    public string PayrollEmployeeReviewState =>
        PayrollEmployeeHasOverlay ? "Reviewed locally" : "Needs review";

    /// <summary>
    /// An employee keeps a single saved note, so the count is only ever "0 notes" or "1 note".
    /// </summary>
    public string PayrollEmployeeLocalNotesCount =>
        string.IsNullOrWhiteSpace(_shell.SelectedPayrollEmployeeNote) ? "0 notes" : "1 note";

    /// <summary>
    /// Six KPI cards in a fixed order, built again on each get. The Annual Leave and Bank Account
    /// notes are fixed text.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<StatusCardViewModel> PayrollEmployeeOperationalCards =>
        new[]
        {
            new StatusCardViewModel("Salary / Wage", PayrollEmployeePayDisplay, PayrollEmployeePayCardNote, "success", string.Empty),
            new StatusCardViewModel("Next Pay Day", PayrollEmployeeNextPayDayValue, PayrollEmployeeNextPayDayNote, "sync", string.Empty),
            new StatusCardViewModel("Latest Payslip", PayrollEmployeeLatestPayslipValue, PayrollEmployeeLatestPayslipNote, "sync", string.Empty),
            new StatusCardViewModel("Annual Leave", PayrollEmployeeAnnualLeaveSummary, "Available", "warning", string.Empty),
            new StatusCardViewModel("Bank Account", PayrollEmployeeBankCardValue, "Primary account", "success", string.Empty),
            new StatusCardViewModel("Tax Status", PayrollEmployeeTaxStatusDisplay, PayrollEmployeeTaxStatusNote, "sync", string.Empty)
        };

    /// <summary>
    /// Date of birth and address go through SensitiveMetric. This class picks the masked text, and
    /// the raw value is handed to the shell to reveal later.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<DetailCardViewModel> PayrollEmployeeSummaryTabCards =>
        new[]
        {
            DetailCard(
                "Employee Profile",
                new DetailMetricViewModel("Full name", PayrollEmployeeDisplayName),
                new DetailMetricViewModel("Employee number", PayrollEmployeeNumberDisplay),
                new DetailMetricViewModel("Email", DisplayIfSet(PayrollEmployeeEmail, "No email captured")),
                new DetailMetricViewModel("Phone", DisplayIfSet(PayrollEmployeePhone, "No phone captured")),
                new DetailMetricViewModel("Mobile", DisplayIfSet(PayrollEmployeeMobile, "No mobile captured")),
                SensitiveMetric("Date of birth", string.IsNullOrWhiteSpace(PayrollEmployeeDateOfBirth) ? "Not captured" : "Masked by default", "DateOfBirth", PayrollEmployeeDateOfBirth),
                SensitiveMetric("Address", PayrollEmployeeAddressMaskedDisplay, "Address", PayrollEmployeeAddress)),
            DetailCard(
                "Employment",
                new DetailMetricViewModel("Employment type", PayrollEmployeeEmploymentTypeDisplay),
                new DetailMetricViewModel("Department", DisplayIfSet(PayrollEmployeeDepartment, "Not captured")),
                new DetailMetricViewModel("Role", DisplayIfSet(PayrollEmployeeRole, "Not captured")),
                new DetailMetricViewModel("Reports to", DisplayIfSet(PayrollEmployeeManager, "Not captured")),
                new DetailMetricViewModel("Start date", DisplayIfSet(PayrollEmployeeStartDate, "Not captured")),
                new DetailMetricViewModel("Employment status", PayrollEmployeeStatusDisplay),
                new DetailMetricViewModel("Payroll calendar", DisplayIfSet(PayrollEmployeePayrollCalendar, "Not captured"))),
            DetailCard(
                "Pay Setup",
                new DetailMetricViewModel("Pay template", DisplayIfSet(PayrollEmployeePayTemplate, "Template not set")),
                new DetailMetricViewModel("Pay frequency", DisplayIfSet(PayrollEmployeePayFrequency, "Not captured")),
                new DetailMetricViewModel("Base salary / hourly rate", PayrollEmployeePayDisplay),
                new DetailMetricViewModel("Ordinary hours", PayrollEmployeeOrdinaryHoursDisplay),
                new DetailMetricViewModel("Super", DisplayIfSet(PayrollEmployeeSuperConfiguration, "Not captured"))),
            DetailCard(
                "Leave Balances",
                new DetailMetricViewModel("Annual leave", DisplayIfSet(PayrollEmployeeAnnualLeave, "Not captured")),
                new DetailMetricViewModel("Sick leave", DisplayIfSet(PayrollEmployeeSickLeave, "Not captured")),
                new DetailMetricViewModel("Long service leave", DisplayIfSet(PayrollEmployeeLongServiceLeave, "Not captured"))),
            PayrollEmployeeLatestPayslipCard
        };

    public System.Collections.Generic.IReadOnlyList<DetailCardViewModel> PayrollEmployeeEmploymentTabCards =>
        new[]
        {
            DetailCard(
                "Employment Lifecycle",
                new DetailMetricViewModel("Employment type", PayrollEmployeeEmploymentTypeDisplay),
                new DetailMetricViewModel("Status", PayrollEmployeeStatusDisplay),
                new DetailMetricViewModel("Start date", DisplayIfSet(PayrollEmployeeStartDate, "Not captured")),
                new DetailMetricViewModel("End date", DisplayIfSet(PayrollEmployeeEndDate, "Not captured")),
                new DetailMetricViewModel("Department", DisplayIfSet(PayrollEmployeeDepartment, "Not captured")),
                new DetailMetricViewModel("Role", DisplayIfSet(PayrollEmployeeRole, "Not captured")),
                new DetailMetricViewModel("Manager", DisplayIfSet(PayrollEmployeeManager, "Not captured")),
                new DetailMetricViewModel("Payroll calendar", DisplayIfSet(PayrollEmployeePayrollCalendar, "Not captured")),
                new DetailMetricViewModel("Income type", DisplayIfSet(PayrollEmployeeIncomeType, "Not captured")),
                new DetailMetricViewModel("STP2 qualified", DisplayIfSet(PayrollEmployeeStp2Qualified, "Not captured")),
                new DetailMetricViewModel("Authorised to approve leave", DisplayIfSet(PayrollEmployeeApproveLeave, "Not captured")),
                new DetailMetricViewModel("Authorised to approve timesheets", DisplayIfSet(PayrollEmployeeApproveTimesheets, "Not captured")))
        };

    /// <summary>
    /// The "Salary / wage" metric passes PayrollEmployeePayDisplay as its hidden value, so it
    /// reveals the hourly rate when no salary is captured.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<DetailCardViewModel> PayrollEmployeePaySetupTabCards =>
        new[]
        {
            DetailCard(
                "Pay Template",
                new DetailMetricViewModel("Template", DisplayIfSet(PayrollEmployeePayTemplate, "Template not set")),
                new DetailMetricViewModel("Pay frequency", DisplayIfSet(PayrollEmployeePayFrequency, "Not captured")),
                SensitiveMetric("Salary / wage", "Masked by default", "PayRate", PayrollEmployeePayDisplay),
                SensitiveMetric("Hourly rate", "Masked by default", "PayRate", PayrollEmployeeHourlyRate),
                new DetailMetricViewModel("Ordinary earnings", DisplayIfSet(PayrollEmployeeEarningsRate, "Not captured")),
                new DetailMetricViewModel("Pay calendar", DisplayIfSet(PayrollEmployeePayrollCalendar, "Not captured"))),
            DetailCard(
                "Payroll Components",
                new DetailMetricViewModel("Earnings rates", DisplayIfSet(PayrollEmployeeEarningsRate, "Not captured")),
                new DetailMetricViewModel("Deductions", DisplayIfSet(PayrollEmployeeDeductions, "None captured")),
                new DetailMetricViewModel("Leave accruals", DisplayIfSet(PayrollEmployeeLeaveAccruals, "Not captured")),
                new DetailMetricViewModel("Super contributions", DisplayIfSet(PayrollEmployeeSuperConfiguration, "Not captured")))
        };

    public System.Collections.Generic.IReadOnlyList<DetailCardViewModel> PayrollEmployeeTaxTabCards =>
        new[]
        {
            DetailCard(
                "Tax Configuration",
                new DetailMetricViewModel("Tax declaration", DisplayIfSet(PayrollEmployeeDeclarationStatus, "Not captured")),
                new DetailMetricViewModel("Tax category", DisplayIfSet(PayrollEmployeeTaxCategory, "Not captured")),
                new DetailMetricViewModel("Tax scale", DisplayIfSet(PayrollEmployeeTaxScale, "Not captured")),
                SensitiveMetric("Tax identifier", PayrollEmployeeTaxMaskedDisplay, "TaxIdentity", PayrollEmployeeTaxFileNumber),
                new DetailMetricViewModel("Residency", DisplayIfSet(PayrollEmployeeResidency, "Not captured")),
                new DetailMetricViewModel("Employment basis", PayrollEmployeeEmploymentTypeDisplay),
                new DetailMetricViewModel("Loan/student debt", DisplayIfSet(PayrollEmployeeTaxDebt, "Not captured")),
                new DetailMetricViewModel("Tax-free threshold", DisplayIfSet(PayrollEmployeeTaxFreeThreshold, "Not captured")),
                new DetailMetricViewModel("Leave loading", DisplayIfSet(PayrollEmployeeLeaveLoading, "Not captured")))
        };

    public System.Collections.Generic.IReadOnlyList<DetailCardViewModel> PayrollEmployeeLeaveTabCards =>
        new[]
        {
            DetailCard(
                "Balances",
                new DetailMetricViewModel("Annual leave", DisplayIfSet(PayrollEmployeeAnnualLeave, "Not captured")),
                new DetailMetricViewModel("Sick leave", DisplayIfSet(PayrollEmployeeSickLeave, "Not captured")),
                new DetailMetricViewModel("Long service leave", DisplayIfSet(PayrollEmployeeLongServiceLeave, "Not captured")),
                new DetailMetricViewModel("Opening adjustments", DisplayIfSet(PayrollEmployeeLeaveAdjustments, "Not captured"))),
            DetailCard(
                "Applications",
                new DetailMetricViewModel("Visible applications", PayrollEmployeeLeaveRows.Count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)),
                new DetailMetricViewModel("Actions", "Create/approve/reject are planned until payroll workflows land"),
                new DetailMetricViewModel("Source", "Imported leave evidence remains read-only"))
        };

    /// <summary>
    /// Account name and BSB fall back to "Masked by default" only when blank. Captured values are
    /// shown as they are; only the account number goes through masking and the reveal path.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<DetailCardViewModel> PayrollEmployeeBankingTabCards =>
        new[]
        {
            DetailCard(
                "Payment Setup",
                new DetailMetricViewModel("Payment method", "Bank transfer"),
                new DetailMetricViewModel("Account name", DisplayIfSet(PayrollEmployeeAccountName, "Masked by default")),
                new DetailMetricViewModel("BSB", DisplayIfSet(PayrollEmployeeBsb, "Masked by default")),
                SensitiveMetric("Account number", MaskPayrollAccountNumber(PayrollEmployeeAccountNumber), "BankPayment", PayrollEmployeeAccountNumber),
                new DetailMetricViewModel("Split payments", DisplayIfSet(PayrollEmployeeSplitPayments, "None captured")))
        };

    public System.Collections.Generic.IReadOnlyList<DetailCardViewModel> PayrollEmployeeEarningsHistoryTabCards =>
        new[]
        {
            DetailCard(
                "Earnings History",
                new DetailMetricViewModel("Opening gross earnings", DisplayIfSet(PayrollEmployeeOpeningEarnings, "Not captured")),
                new DetailMetricViewModel("Opening tax", DisplayIfSet(PayrollEmployeeOpeningTax, "Not captured")),
                new DetailMetricViewModel("Opening super", DisplayIfSet(PayrollEmployeeOpeningSuper, "Not captured")),
                new DetailMetricViewModel("Hours", "Available where timesheets/payslips captured hours"))
        };

    public System.Collections.Generic.IReadOnlyList<DetailCardViewModel> PayrollEmployeeActivityTabCards =>
        new[]
        {
            DetailCard(
                "Activity",
                new DetailMetricViewModel("Employee opened", System.DateTime.Now.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)),
                new DetailMetricViewModel("Note", DisplayIfSet(_shell.SelectedPayrollEmployeeNote, "No note saved")),
                new DetailMetricViewModel("Local overlay", PayrollEmployeeLocalOverlayBadge),
                new DetailMetricViewModel("Sensitive reveal", _shell.LastPayrollSensitiveRevealSummary),
                new DetailMetricViewModel("Review", PayrollEmployeeOverlayStatus))
        };

    /// <summary>
    /// Activity card followed by the source and audit cards. With no selection only the Activity
    /// card remains, because the audit list is empty.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<DetailCardViewModel> PayrollEmployeeHistoryTabCards =>
        PayrollEmployeeActivityTabCards.Concat(PayrollEmployeeSourceAuditTabCards).ToArray();

    public System.Collections.Generic.IReadOnlyList<DetailCardViewModel> PayrollEmployeeSourceAuditTabCards
    {
        get
        {
            // No selected reference row means no source to describe, so an empty list is returned
            // rather than placeholder cards.
            var row = _shell.SelectedReferenceDetailRow;
            if (row is null)
            {
                return System.Array.Empty<DetailCardViewModel>();
            }

            return new[]
            {
                DetailCard(
                    "Source Evidence",
                    new DetailMetricViewModel("Source employee ID", row.Reference),
                    new DetailMetricViewModel("Import batch", "GardeVo Demo Company (AU) 2026-05-27"),
                    new DetailMetricViewModel("Captured date", row.SentState),
                    new DetailMetricViewModel("Source system", "Xero Payroll via GardeVo")),
                DetailCard(
                    "Audit",
                    new DetailMetricViewModel("Reveal events", _shell.PayrollSensitiveRevealEvents.Count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)),
                    new DetailMetricViewModel("Local overlay", PayrollEmployeeLocalOverlayBadge),
                    new DetailMetricViewModel("Review state", PayrollEmployeeOverlayStatus)),
                DetailCard(
                    "Snapshot History",
                    new DetailMetricViewModel("Snapshot", "Latest observed source row"),
                    new DetailMetricViewModel("Capability", row.CapabilityState),
                    new DetailMetricViewModel("Mapping", row.RemoteSyncStatus))
            };
        }
    }

    public System.Collections.Generic.IReadOnlyList<DetailCardViewModel> PayrollEmployeeInspectorCards
    {
        get
        {
            // Same guard as the source audit: the inspector shows nothing until the shell has a
            // selected reference row.
            var row = _shell.SelectedReferenceDetailRow;
            if (row is null)
            {
                return System.Array.Empty<DetailCardViewModel>();
            }

            // The collection expression builds a four-card list typed as IReadOnlyList.
            return
            [
                DetailCard(
                    "Review & Notes",
                    new DetailMetricViewModel("Review state", PayrollEmployeeReviewState),
                    new DetailMetricViewModel("Last reviewed", PayrollEmployeeOverlayModifiedDisplay),
                    new DetailMetricViewModel("Local notes", PayrollEmployeeLocalNotesCount),
                    new DetailMetricViewModel("Revision", PayrollEmployeeOverlayRevisionDisplay),
                    new DetailMetricViewModel("Overlay", PayrollEmployeeLocalOverlayBadge)),
                DetailCard(
                    "Source & Audit",
                    new DetailMetricViewModel("Source state", row.SourceStatus),
                    new DetailMetricViewModel("Source employee ID", row.Reference),
                    new DetailMetricViewModel("Imported", row.SentState),
                    new DetailMetricViewModel("Imported from", "Xero Payroll")),
                DetailCard(
                    "Security",
                    new DetailMetricViewModel("Sensitive data", "Masked by default"),
                    new DetailMetricViewModel("Reveal audit", _shell.LastPayrollSensitiveRevealSummary)),
                DetailCard(
                    "Sync & Mapping",
                    new DetailMetricViewModel("Mapping", row.RemoteSyncStatus),
                    new DetailMetricViewModel("Push status", "No write-back configured"))
            ];
        }
    }

    /// <summary>
    /// Filtered again on every access, so HasPayrollEmployeePayslipRows and
    /// PayrollEmployeeLatestPayslipRow each run their own pass over the section.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<WorkItemRowViewModel> PayrollEmployeePayslipRows =>
        RowsForPayrollEmployee("Payroll:Payslips");

    public bool HasPayrollEmployeePayslipRows => PayrollEmployeePayslipRows.Count > 0;

    public string PayrollEmployeePayslipEmptyMessage => "No payslips were found for this employee in the current payroll source snapshot.";

    public System.Collections.Generic.IReadOnlyList<WorkItemRowViewModel> PayrollEmployeeLeaveRows =>
        RowsForPayrollEmployee("Payroll:Leave Applications");

    /// <summary>
    /// Overlays are keyed by the selected row's Reference, not by PayrollEmployeeSourceId. An
    /// edited source ID does not change which overlay is found.
    /// </summary>
    private bool PayrollEmployeeHasOverlay =>
        _shell.SelectedReferenceDetailRow is not null &&
        _shell.HasPayrollEmployeeOverlay(_shell.SelectedReferenceDetailRow.Reference);

    /// <summary>
    /// The revision is formatted with invariant grouping, so 1234 becomes "1,234". Without a
    /// selection or a stored revision it shows "None".
    /// </summary>
    private string PayrollEmployeeOverlayRevisionDisplay =>
        _shell.SelectedReferenceDetailRow is not null &&
        _shell.TryGetPayrollEmployeeOverlayRevision(_shell.SelectedReferenceDetailRow.Reference, out var revision)
            ? revision.ToString("N0", CultureInfo.InvariantCulture)
            : "None";

    /// <summary>
    /// The shell supplies the modified time already formatted as a string. It is shown unchanged.
    /// </summary>
    private string PayrollEmployeeOverlayModifiedDisplay =>
        _shell.SelectedReferenceDetailRow is not null &&
        _shell.TryGetPayrollEmployeeOverlayModifiedAt(_shell.SelectedReferenceDetailRow.Reference, out var modifiedAt)
            ? modifiedAt
            : "Not modified locally";

    private IReadOnlyList<WorkItemRowViewModel> RowsForPayrollEmployee(string workspaceKey)
    {
        // The display name is a fallback chain, so the blank check below only triggers when the
        // selected row's own Name is whitespace. Otherwise the name, or the placeholder text, is
        // matched.
        var employee = PayrollEmployeeDisplayName;
        var rows = _shell.GetSectionRows(workspaceKey);
        if (rows is null || string.IsNullOrWhiteSpace(employee))
        {
            return System.Array.Empty<WorkItemRowViewModel>();
        }

        // Materialised into an array so callers can use Count and index without enumerating the
        // query again.
        return rows
            .Where(row => PayrollEmployeeRowMatches(row, employee, PayrollEmployeeNumberDisplay))
            .ToArray();
    }

    /// <summary>
    /// A row matches when the employee name appears in its Name, Type or reference display, or when
    /// a non-blank employee number appears in its Reference. All tests are case-insensitive
    /// substring checks.
    /// </summary>
    private static bool PayrollEmployeeRowMatches(WorkItemRowViewModel row, string employeeName, string employeeNumber)
    {
        return row.Name.Contains(employeeName, StringComparison.OrdinalIgnoreCase) ||
               row.Type.Contains(employeeName, StringComparison.OrdinalIgnoreCase) ||
               row.RowReferenceDisplay.Contains(employeeName, StringComparison.OrdinalIgnoreCase) ||
               (!string.IsNullOrWhiteSpace(employeeNumber) &&
                row.Reference.Contains(employeeNumber, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Computed properties raise no events of their own. Any new derived property must be listed in
    /// PayrollEmployeeDetailNotifications.PropertyNames, or the view will keep its old value after
    /// the employee or its fields change.
    /// </summary>
    internal void NotifyEmployeeDetailChanged()
    {
        foreach (var propertyName in PayrollEmployeeDetailNotifications.PropertyNames)
        {
            OnPropertyChanged(propertyName);
        }
    }

    /// <summary>
    /// Wraps the metrics in an ObservableCollection, in the order they were passed, as
    /// DetailCardViewModel expects.
    /// </summary>
    private static DetailCardViewModel DetailCard(string title, params DetailMetricViewModel[] metrics) =>
        new(title, new ObservableCollection<DetailMetricViewModel>(metrics));

    /// <summary>
    /// Delegates to the shell, which builds a metric that can be revealed and audited. fieldClass
    /// groups the value, for example "PayRate". None of the calls in this class pass fieldName.
    /// </summary>
    private DetailMetricViewModel SensitiveMetric(string label, string maskedValue, string fieldClass, string sensitiveValue, string? fieldName = null) =>
        _shell.CreatePayrollSensitiveMetric(label, maskedValue, fieldClass, sensitiveValue, fieldName);

    private static string InitialsFor(string value)
    {
        // Takes the first letter of up to two space-separated words, upper-cased with invariant
        // rules. "ana maria lopez" gives "AM".
        var parts = value
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => part.Length > 0)
            .Take(2)
            .Select(part => char.ToUpperInvariant(part[0]).ToString(System.Globalization.CultureInfo.InvariantCulture))
            .ToArray();

        // Falls back to "PE" when the name has no words.
        return parts.Length == 0 ? "PE" : string.Join(string.Empty, parts);
    }

    private static string SummarizePayrollLocation(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return "Location not captured";
        }

        // Splits only on Environment.NewLine, drops a line that equals "AUSTRALIA" in any case,
        // and keeps the first remaining line with a comma. "1 Main St", "Springfield, NSW 2000"
        // gives "Springfield, NSW 2000".
        return address
                  .Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                  .Where(line => !line.Equals("AUSTRALIA", StringComparison.OrdinalIgnoreCase))
                  .FirstOrDefault(line => line.Contains(',', StringComparison.Ordinal))
               ?? "Location not captured";
    }

    private string RelativePayrollDateHint(string value)
    {
        // The exact day-first pattern is tried first, so a two-digit day and month are read as
        // dd/MM. Only if that fails does the general invariant parse run.
        if (DateTime.TryParseExact(value, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ||
            DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out date))
        {
            // Subtracts calendar dates, so the time of day is ignored. A date three days ahead
            // gives "In 3 days", and two days back gives "2 days ago".
            var days = (date.Date - DateTime.Today).Days;
            return days switch
            {
                0 => "Today",
                > 0 => $"In {days:N0} days",
                _ => $"{Math.Abs(days):N0} days ago"
            };
        }

        // Unparsable text shows the calendar name, or "Date not captured" when no calendar is set.
        return DisplayIfSet(PayrollEmployeePayrollCalendar, "Date not captured");
    }

    private static string LeaveBalanceSummary(string value)
    {
        // Blank text and text already saying "not captured" both become the standard "Not
        // captured".
        if (string.IsNullOrWhiteSpace(value) ||
            value.Contains("not captured", StringComparison.OrdinalIgnoreCase))
        {
            return "Not captured";
        }

        // Keeps only the text after the first colon. "Annual Leave: 76.0 Hours" becomes "76.0
        // Hours"; text without a colon is kept whole.
        var amount = value.Contains(':', StringComparison.Ordinal)
            ? value[(value.IndexOf(':', StringComparison.Ordinal) + 1)..].Trim()
            : value.Trim();

        // Shortens units ignoring case, so "76.0 Hours" becomes "76.0 hrs" and "1 Hour" becomes "1
        // hr".
        return amount
            .Replace("Hours", "hrs", StringComparison.OrdinalIgnoreCase)
            .Replace("Hour", "hr", StringComparison.OrdinalIgnoreCase);
    }

    private static string MaskPayrollAccountNumber(string value)
    {
        // Keeps digits only, so "12-345 678" becomes "12345678" and masks to "***5678". A null
        // value is treated as empty.
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length <= 4)
        {
            // Four or fewer digits are all shown after the stars, so "12" becomes "***12". No
            // digits at all gives "Masked by default".
            return string.IsNullOrWhiteSpace(digits) ? "Masked by default" : $"***{digits}";
        }

        return $"***{digits[^4..]}";
    }

    private static string MaskPayrollTaxIdentifier(string value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        // Blank or placeholder text is not treated as an identifier and never gets star masking.
        if (!HasSensitiveValue(trimmed))
        {
            return "Masked by default";
        }

        // A value that already contains '*' is assumed to be masked and is returned unchanged.
        if (trimmed.Contains('*', StringComparison.Ordinal))
        {
            return trimmed;
        }

        // Nine or more digits show only the last three in a grouped form, so "123 456 789" becomes
        // "***-***-789". Shorter values show the last three characters of the trimmed text, and
        // three or fewer characters become "***".
        var digits = new string(trimmed.Where(char.IsDigit).ToArray());
        if (digits.Length >= 9)
        {
            return $"***-***-{digits[^3..]}";
        }

        return trimmed.Length <= 3 ? "***" : $"***{trimmed[^3..]}";
    }

    /// <summary>
    /// Treats blank text and any text containing "masked", "not captured", "none captured" or "no "
    /// (ignoring case) as no value. Because these are substring tests, any captured text that
    /// contains one of those phrases also counts as absent.
    /// </summary>
    private static bool HasSensitiveValue(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        !value.Contains("masked", StringComparison.OrdinalIgnoreCase) &&
        !value.Contains("not captured", StringComparison.OrdinalIgnoreCase) &&
        !value.Contains("none captured", StringComparison.OrdinalIgnoreCase) &&
        !value.Contains("no ", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank input gives "Payroll". Otherwise at most the first eight characters are kept.
    /// </summary>
    private static string ShortPayrollId(string value) =>
        string.IsNullOrWhiteSpace(value)
            ? "Payroll"
            : value.Length <= 8 ? value : value[..8];

    /// <summary>
    /// Trims the captured value but never the fallback. Whitespace-only values count as unset.
    /// </summary>
    private static string DisplayIfSet(string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Each command comes from EmployeeDetail, so bindings on this workspace run the same command
    /// instances that the child view model owns.
    /// </summary>
    public IRelayCommand EditPayrollEmployeeCommand => EmployeeDetail.EditPayrollEmployeeCommand;

    public IRelayCommand AddPayrollEmployeeNoteCommand => EmployeeDetail.AddPayrollEmployeeNoteCommand;

    public IRelayCommand MarkPayrollEmployeeReviewedCommand => EmployeeDetail.MarkPayrollEmployeeReviewedCommand;

    public IRelayCommand ViewPayrollEmployeePayslipsCommand => EmployeeDetail.ViewPayrollEmployeePayslipsCommand;

    public IRelayCommand ViewPayrollEmployeePayRunsCommand => EmployeeDetail.ViewPayrollEmployeePayRunsCommand;

    public IRelayCommand MorePayrollEmployeeActionsCommand => EmployeeDetail.MorePayrollEmployeeActionsCommand;

    public IRelayCommand SavePayrollEmployeeDraftCommand => EmployeeDetail.SavePayrollEmployeeDraftCommand;

    public IRelayCommand ValidatePayrollEmployeeCommand => EmployeeDetail.ValidatePayrollEmployeeCommand;

    public IRelayCommand SavePayrollEmployeeChangesCommand => EmployeeDetail.SavePayrollEmployeeChangesCommand;

    public IRelayCommand DiscardPayrollEmployeeChangesCommand => EmployeeDetail.DiscardPayrollEmployeeChangesCommand;

    public IRelayCommand CancelPayrollEmployeeEditCommand => EmployeeDetail.CancelPayrollEmployeeEditCommand;

    public IRelayCommand ClosePayrollEmployeeDetailModalCommand => EmployeeDetail.ClosePayrollEmployeeDetailModalCommand;

    /// <summary>
    /// Follows the shell's current section. It changes only when NotifyListLayoutChanged is raised.
    /// </summary>
    public bool IsPayrollListLayout => _shell.CurrentSection.IsPayrollSurface;

    /// <summary>
    /// The register is shown only on payroll sections that list work items. The "Payroll:Payroll
    /// Reports" workspace is left out with an ordinal, case-sensitive match.
    /// </summary>
    public bool IsRegisterVisible =>
        _shell.CurrentSection.IsPayrollSurface &&
        _shell.CurrentSection.ShowsWorkItemList &&
        !string.Equals(CurrentWorkspaceKey, "Payroll:Payroll Reports", StringComparison.Ordinal);

    public string RegisterHeading => _shell.CurrentSection.Heading;

    public string RegisterDescription => _shell.CurrentSection.Description;

    public string RegisterSearchText
    {
        // The getter and setter pass straight through to the shell's SearchText. The change event
        // for this name is raised only by NotifyRegisterChanged, not when the value is set.
        get => _shell.SearchText;
        set => _shell.SearchText = value;
    }

    public IReadOnlyList<WorkItemRowViewModel> RegisterPageRows => _shell.CurrentSectionPageRows;

    /// <summary>
    /// Selection lives on the shell, so choosing a row here is the same as selecting it in the
    /// shell's work item list.
    /// </summary>
    public WorkItemRowViewModel? RegisterSelectedRow
    {
        get => _shell.SelectedWorkItemRow;
        set => _shell.SelectedWorkItemRow = value;
    }

    public string RegisterPageSummary => _shell.WorkItemPageSummary;

    public string RegisterPageContext => _shell.WorkItemPageContext;

    public bool CanPreviousRegisterPage => _shell.CanPreviousWorkItemPage;

    public bool CanNextRegisterPage => _shell.CanNextWorkItemPage;

    public IRelayCommand PreviousRegisterPageCommand => _shell.PreviousWorkItemPageCommand;

    public IRelayCommand NextRegisterPageCommand => _shell.NextWorkItemPageCommand;

    /// <summary>
    /// The workspace key of the current section chooses every column label and decides whether the
    /// register is hidden.
    /// </summary>
    private string CurrentWorkspaceKey => _shell.CurrentSection.WorkspaceKey;

    /// <summary>
    /// Each label is looked up again from PayrollListColumnLabelProvider for the current workspace
    /// key. Nothing is cached, which is why NotifyListLayoutChanged must raise each label.
    /// </summary>
    public string PayrollReferenceColumnLabel => PayrollListColumnLabelProvider.Reference(CurrentWorkspaceKey);

    public string PayrollPrimaryColumnLabel => PayrollListColumnLabelProvider.Primary(CurrentWorkspaceKey);

    public string PayrollStatusColumnLabel => PayrollListColumnLabelProvider.Status(CurrentWorkspaceKey);

    public string PayrollWhenColumnLabel => PayrollListColumnLabelProvider.When(CurrentWorkspaceKey);

    public string PayrollDetailColumnLabel => PayrollListColumnLabelProvider.Detail(CurrentWorkspaceKey);

    public string PayrollAmountColumnLabel => PayrollListColumnLabelProvider.Amount(CurrentWorkspaceKey);

    public string PayrollNextColumnLabel => PayrollListColumnLabelProvider.Next(CurrentWorkspaceKey);

    public string PayrollOpenColumnLabel => PayrollListColumnLabelProvider.Open(CurrentWorkspaceKey);

    public string PayrollPrivacyColumnLabel => PayrollListColumnLabelProvider.Privacy(CurrentWorkspaceKey);

    public string PayrollModeColumnLabel => PayrollListColumnLabelProvider.Mode(CurrentWorkspaceKey);

    /// <summary>
    /// Call this when the shell's current section changes, because the layout flag and all ten
    /// column labels are computed and raise no events themselves.
    /// </summary>
    internal void NotifyListLayoutChanged()
    {
        OnPropertyChanged(nameof(IsPayrollListLayout));
        OnPropertyChanged(nameof(PayrollReferenceColumnLabel));
        OnPropertyChanged(nameof(PayrollPrimaryColumnLabel));
        OnPropertyChanged(nameof(PayrollStatusColumnLabel));
        OnPropertyChanged(nameof(PayrollWhenColumnLabel));
        OnPropertyChanged(nameof(PayrollDetailColumnLabel));
        OnPropertyChanged(nameof(PayrollAmountColumnLabel));
        OnPropertyChanged(nameof(PayrollNextColumnLabel));
        OnPropertyChanged(nameof(PayrollOpenColumnLabel));
        OnPropertyChanged(nameof(PayrollPrivacyColumnLabel));
        OnPropertyChanged(nameof(PayrollModeColumnLabel));
    }

    internal void NotifyRegisterChanged()
    {
        // IsRegisterVisible is raised first, then the method returns early while the register is
        // hidden. A hidden register's bindings are not refreshed; when it becomes visible, the
        // same call refreshes them all.
        OnPropertyChanged(nameof(IsRegisterVisible));
        if (!IsRegisterVisible)
        {
            return;
        }

        OnPropertyChanged(nameof(RegisterHeading));
        OnPropertyChanged(nameof(RegisterDescription));
        OnPropertyChanged(nameof(RegisterSearchText));
        OnPropertyChanged(nameof(RegisterPageRows));
        OnPropertyChanged(nameof(RegisterSelectedRow));
        OnPropertyChanged(nameof(RegisterPageSummary));
        OnPropertyChanged(nameof(RegisterPageContext));
        OnPropertyChanged(nameof(CanPreviousRegisterPage));
        OnPropertyChanged(nameof(CanNextRegisterPage));
    }

    /// <summary>
    /// The reveal command belongs to the shell, which records each reveal in the audit shown by the
    /// Security and Audit cards.
    /// </summary>
    public ICommand RevealPayrollSensitiveMetricCommand => _shell.RevealPayrollSensitiveMetricCommand;

    /// <summary>
    /// The generated property only notifies its own name. This hook keeps the inverse read-mode
    /// binding in step.
    /// </summary>
    partial void OnIsPayrollEmployeeEditModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsPayrollEmployeeReadMode));
    }
}
