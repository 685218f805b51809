/*
 * Collects the names of the payroll workspace view model's employee detail properties in one
 * shared array of strings. These cover the header text, the masked bank, tax and address displays,
 * the pay day and payslip values, the tab card collections, and the payslip and leave rows. Each
 * entry comes from nameof against the aliased view model type, so the strings are fixed at compile
 * time and a renamed or removed property fails the build rather than leaving a stale name. The
 * alias only changes how the type is written here; nameof yields the bare member name, such as
 * "PayrollEmployeeInitials", either way.
 */
using Jalsavo.Contracts;
using OperationalDataWorkspaceViewModel = Jalsavo.App.ViewModels.PayrollWorkspaceViewModel;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Holds no state beyond the array and has no methods, so code that needs the list reads the field
/// directly; being internal, it is visible only within its own assembly.
/// </summary>
internal static class PayrollEmployeeDetailNotifications
{
    /// <summary>
    /// Built once, before first use, and the field cannot be reassigned; each name appears once, so
    /// going through the array touches each listed property a single time. The order runs from
    /// header through pay, tax, tabs, inspector and rows, but nothing here depends on it.
    /// HasPayrollEmployeePayslipRows and PayrollEmployeePayslipEmptyMessage sit beside
    /// PayrollEmployeePayslipRows, keeping the payslip list and its empty-state text in the same
    /// set.
    /// </summary>
    public static readonly string[] PropertyNames =
    {
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeDisplayName),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeNumberDisplay),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeStatusDisplay),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeEmploymentTypeDisplay),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeInitials),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeBreadcrumb),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeIdentityLine),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeHeaderDepartment),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeHeaderManager),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeHeaderStartDate),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeHeaderCalendar),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeHeaderLocation),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeOverlayBadge),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeLocalOverlayBadge),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeOverlayState),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeePayDisplay),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeBankMaskedDisplay),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeTaxMaskedDisplay),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeAddressMaskedDisplay),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeePayCardNote),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeNextPayDayValue),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeNextPayDayNote),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeLatestPayslipValue),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeLatestPayslipNote),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeAnnualLeaveSummary),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeBankCardValue),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeTaxStatusDisplay),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeTaxStatusNote),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeOrdinaryHoursDisplay),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeReviewState),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeLocalNotesCount),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeOperationalCards),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeSummaryTabCards),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeEmploymentTabCards),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeePaySetupTabCards),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeTaxTabCards),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeLeaveTabCards),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeBankingTabCards),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeEarningsHistoryTabCards),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeActivityTabCards),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeHistoryTabCards),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeSourceAuditTabCards),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeInspectorCards),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeePayslipRows),
        nameof(OperationalDataWorkspaceViewModel.HasPayrollEmployeePayslipRows),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeePayslipEmptyMessage),
        nameof(OperationalDataWorkspaceViewModel.PayrollEmployeeLeaveRows)
    };
}
