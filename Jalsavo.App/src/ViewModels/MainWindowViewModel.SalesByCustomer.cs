/*
 * Holds the sales-by-customer report options and status text on the main window view model, where
 * each [ObservableProperty] field yields a generated public property that raises change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel
{
    [ObservableProperty]
    private string _salesByCustomerCurrency;

    [ObservableProperty]
    private string _salesByCustomerInvoiceStatus;

    /// <summary>
    /// Credit notes start included; the other two switches start false, the bool default.
    /// </summary>
    [ObservableProperty]
    private bool _salesByCustomerIncludeCreditNotes = true;

    [ObservableProperty]
    private bool _salesByCustomerIncludeOverpayments;

    [ObservableProperty]
    private bool _salesByCustomerIncludeZeroSalesCustomers;

    [ObservableProperty]
    private string _salesByCustomerGroupBy;

    [ObservableProperty]
    private string _salesByCustomerGeneratedAt;

    [ObservableProperty]
    private string _salesByCustomerActionSummary;
}
