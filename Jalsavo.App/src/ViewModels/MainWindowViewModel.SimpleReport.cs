/*
 * Keeps the header text, date, filter and paging state of a general report screen on the main
 * window view model. Each [ObservableProperty] field gets a generated public property, named
 * without the underscore and with a capital first letter, that raises property-change
 * notifications so bindings refresh on each assignment.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel
{
    [ObservableProperty]
    private string _simpleReportTitle;

    [ObservableProperty]
    private string _simpleReportBreadcrumb;

    [ObservableProperty]
    private string _simpleReportSubtitle;

    [ObservableProperty]
    private string _simpleReportHarness;

    [ObservableProperty]
    private string _simpleReportGeneratedAt;

    [ObservableProperty]
    private string _simpleReportActionSummary;

    [ObservableProperty]
    private string _simpleReportPeriod;

    /// <summary>
    /// The three picker dates are nullable, so an unset picker holds null rather than a date.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? _simpleReportFromDatePickerDate;

    [ObservableProperty]
    private DateTimeOffset? _simpleReportToDatePickerDate;

    [ObservableProperty]
    private DateTimeOffset? _simpleReportAsAtDatePickerDate;

    [ObservableProperty]
    private string _simpleReportAccountingBasis;

    [ObservableProperty]
    private string _simpleReportCompareWith;

    [ObservableProperty]
    private string _simpleReportAccountFilter;

    [ObservableProperty]
    private string _simpleReportAccountTypeFilter;

    [ObservableProperty]
    private string _simpleReportContactFilter;

    [ObservableProperty]
    private string _simpleReportSourceTypeFilter;

    [ObservableProperty]
    private string _simpleReportTrackingFilter;

    [ObservableProperty]
    private string _simpleReportTransactionStatusFilter;

    [ObservableProperty]
    private string _simpleReportAmountRange;

    [ObservableProperty]
    private string _simpleReportSearchText;

    /// <summary>
    /// The page number starts at the int default of 0, while the page size is held as a string and
    /// so must be parsed for any numeric use.
    /// </summary>
    [ObservableProperty]
    private int _simpleReportCurrentPage;

    [ObservableProperty]
    private string _simpleReportPageSize;
}
