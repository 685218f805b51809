/*
 * Holds the bindable settings and status text for the aged receivables, aged payables and
 * sales-by-customer report screens as fields of the main window view model. Each
 * [ObservableProperty] field makes the CommunityToolkit.Mvvm source generator emit a public
 * property, named without the underscore and with its first letter upper-cased, that raises change
 * notification when set. Views therefore bind to those generated properties, not to the fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The starting bucket text comes from a PerthFieldValidator constant rather than being written
    /// here.
    /// </summary>
    [ObservableProperty]
    private string _agedReceivablesAgeingPeriods = PerthFieldValidator.AgedReceivablesDefaultBuckets;

    [ObservableProperty]
    private string _agedReceivablesContactFilter = string.Empty;

    [ObservableProperty]
    private string _agedReceivablesContactGroupFilter = string.Empty;

    [ObservableProperty]
    private string _agedReceivablesCurrency = "All Currencies";

    [ObservableProperty]
    private bool _agedReceivablesIncludeZeroBalanceContacts;

    [ObservableProperty]
    private bool _agedReceivablesShowPercentOverdue;

    [ObservableProperty]
    private bool _agedReceivablesShowContactCode;

    [ObservableProperty]
    private bool _agedReceivablesShowInvoiceCount;

    /// <summary>
    /// This is the only bool field in this file that starts true; every other flag defaults to
    /// false.
    /// </summary>
    [ObservableProperty]
    private bool _agedReceivablesShowCreditBalances = true;

    [ObservableProperty]
    private string _agedReceivablesGeneratedAt = string.Empty;

    [ObservableProperty]
    private string _agedReceivablesReportBasis = "As At Date / Excludes void or draft invoices";

    [ObservableProperty]
    private string _agedReceivablesProjectionWarning = string.Empty;

    /// <summary>
    /// Holds a report button identifier as plain text, starting at the aged receivables detail
    /// button.
    /// </summary>
    [ObservableProperty]
    private string _salesReportsSelectedReportId = "BtnAgedReceivablesDetail";

    /// <summary>
    /// Nullable, so the bound date picker can start with no date selected.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? _agedPayablesAsAtDatePickerDate;

    [ObservableProperty]
    private string _agedPayablesAgeingPeriods = PerthFieldValidator.AgedPayablesDefaultBuckets;

    [ObservableProperty]
    private string _agedPayablesSupplierFilter = string.Empty;

    [ObservableProperty]
    private string _agedPayablesSupplierGroupFilter = string.Empty;

    [ObservableProperty]
    private string _agedPayablesCurrency = "All Currencies";

    [ObservableProperty]
    private bool _agedPayablesIncludeZeroBalanceSuppliers;

    [ObservableProperty]
    private bool _agedPayablesShowPercentOverdue;

    [ObservableProperty]
    private bool _agedPayablesShowSupplierCode;

    [ObservableProperty]
    private bool _agedPayablesShowBillCount;

    [ObservableProperty]
    private string _agedPayablesGeneratedAt = string.Empty;

    [ObservableProperty]
    private string _agedPayablesActionSummary = string.Empty;

    /// <summary>
    /// Works like the sales report selection, but starts at the aged payables checkpoint button.
    /// </summary>
    [ObservableProperty]
    private string _purchaseReportsSelectedReportId = "BtnAgedPayablesCheckpoint";

    /// <summary>
    /// The from and to dates are independent nullable values; nothing in this file keeps one before
    /// the other.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? _salesByCustomerFromDatePickerDate;

    [ObservableProperty]
    private DateTimeOffset? _salesByCustomerToDatePickerDate;

    [ObservableProperty]
    private string _salesByCustomerCompareWith = "No Comparison";

    [ObservableProperty]
    private string _salesByCustomerCustomerFilter = string.Empty;

    [ObservableProperty]
    private string _salesByCustomerCustomerGroupFilter = string.Empty;
}
