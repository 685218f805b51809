/*
 * Supplies payroll calendar and next-pay-day rows by reading two section row lists from the shell.
 * A missing list is treated as empty, and a count and a next-pay-date text are derived from the
 * two lists.
 */
using System.Globalization;

namespace Jalsavo.App.ViewModels;

public sealed class PayrollCalendarViewModel(MainWindowViewModel shell)
{
    const string CalendarsSectionKey = "Payroll:Calendars";
    const string NextPayDaySectionKey = "Payroll:Next Pay Day";

    public IReadOnlyList<WorkItemRowViewModel> CalendarRows =>
        shell.GetSectionRows(CalendarsSectionKey) ?? Array.Empty<WorkItemRowViewModel>();

    public IReadOnlyList<WorkItemRowViewModel> NextPayDayRows =>
        shell.GetSectionRows(NextPayDaySectionKey) ?? Array.Empty<WorkItemRowViewModel>();

    public string CalendarCountDisplay =>
        CalendarRows.Count.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Falls back in order: the first next-pay-day row's Name, then the first calendar row's
    /// SentState, then the literal "No date".
    /// </summary>
    public string NextPayDateDisplay =>
        NextPayDayRows.FirstOrDefault()?.Name
            ?? CalendarRows.FirstOrDefault()?.SentState
            ?? "No date";
}
