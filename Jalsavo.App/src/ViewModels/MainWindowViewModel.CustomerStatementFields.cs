/*
 * Holds the main window's bindable state for the import wizard, new company setup, search and
 * filtering, customer statement options and aged receivables. Each private field marked
 * ObservableProperty is turned by the CommunityToolkit source generator into a public property
 * that raises PropertyChanged when its value changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The generated property name drops the underscore and capitalises the first letter, so
    /// bindings use IsImportSourceWizardOpen rather than this field name.
    /// </summary>
    [ObservableProperty]
    private bool _isImportSourceWizardOpen;

    /// <summary>
    /// The generated setter compares old and new values and raises change notification only when
    /// they differ, so setting the same step index again does nothing.
    /// </summary>
    [ObservableProperty]
    private int _newCompanySetupStepIndex;

    [ObservableProperty]
    private string _newCompanyBusinessProfile;

    [ObservableProperty]
    private bool _newCompanyIncludeStarterItems;

    [ObservableProperty]
    private string _newCompanyInvoiceNumberPrefix;

    [ObservableProperty]
    private string _newCompanyBillNumberPrefix;

    [ObservableProperty]
    private string _newCompanyJournalNumberPrefix;

    [ObservableProperty]
    private string _searchText;

    [ObservableProperty]
    private string _linkedListFilterSectionKey;

    [ObservableProperty]
    private string _linkedListFilterMode;

    [ObservableProperty]
    private string _linkedListFilterValue;

    [ObservableProperty]
    private string _linkedListFilterLabel;

    [ObservableProperty]
    private CustomerStatementCustomerOptionViewModel? _customerStatementSelectedCustomer;

    /// <summary>
    /// Nullable so the bound date picker can hold no selected date.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? _customerStatementAsAtDatePickerDate;

    [ObservableProperty]
    private string _customerStatementMode;

    [ObservableProperty]
    private string _customerStatementAgeingPeriods;

    [ObservableProperty]
    private string _customerStatementDateBasis;

    /// <summary>
    /// These three include flags start true, so unpaid invoices, partial payments and credit notes
    /// are included until switched off; the other statement flags start false.
    /// </summary>
    [ObservableProperty]
    private bool _customerStatementIncludeUnpaidInvoices = true;

    [ObservableProperty]
    private bool _customerStatementIncludePartialPayments = true;

    [ObservableProperty]
    private bool _customerStatementIncludeCreditNotes = true;

    [ObservableProperty]
    private bool _customerStatementIncludeZeroBalanceInvoices;

    [ObservableProperty]
    private bool _customerStatementRunOpenBalanceOnly;

    [ObservableProperty]
    private bool _customerStatementRunOverdueOnly;

    [ObservableProperty]
    private bool _customerStatementRunMissingEmailOnly;

    [ObservableProperty]
    private string _customerStatementGroupBy;

    [ObservableProperty]
    private string _customerStatementCurrency;

    [ObservableProperty]
    private string _customerStatementGeneratedAt;

    [ObservableProperty]
    private string _customerStatementWarning;

    [ObservableProperty]
    private string _agedReceivablesPreset;

    /// <summary>
    /// Kept nullable like the statement date, so this picker can also be left empty.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? _agedReceivablesAsAtDatePickerDate;
}
