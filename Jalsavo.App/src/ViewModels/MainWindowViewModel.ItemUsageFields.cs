/*
 * Holds the bindable state for the selected item's detail panels, the company-file chooser, the
 * start screen and the new-company form. Each field carries CommunityToolkit's
 * [ObservableProperty], so the source generator emits a public property that raises
 * PropertyChanged when its value changes, and the view binds to those properties.
 */
using System.Text.Json;

using Jalsavo.Application;
using Jalsavo.Domain;
using Jalsavo.Import.GardeVo;
using Jalsavo.Import.Qbo;
using Jalsavo.Integration.GardeVo;
using Jalsavo.Integration.Xero;
using Jalsavo.Persistence.Sqlite;
using Jalsavo.Reporting;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;

using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The generated property name drops the underscore and capitalises the next letter, so
    /// _itemPurchaseUsageTitle becomes ItemPurchaseUsageTitle, and bindings must use that name.
    /// </summary>
    [ObservableProperty] private string _itemPurchaseUsageTitle;
    [ObservableProperty] private string _itemPurchaseUsageCount;
    [ObservableProperty] private string _itemPurchaseUsageAmount;

    /// <summary>
    /// Prices, classification and buy/sell flags are held as display strings, so numbers and
    /// booleans must be formatted to text before assignment.
    /// </summary>
    [ObservableProperty] private string _itemSalesPriceDisplay;
    [ObservableProperty] private string _itemPurchaseCostDisplay;
    [ObservableProperty] private string _itemClassificationDisplay;
    [ObservableProperty] private string _itemSellFlagDisplay;
    [ObservableProperty] private string _itemBuyFlagDisplay;

    [ObservableProperty] private string _itemUsageSummary;
    [ObservableProperty] private string _itemUsageFirstUsed;
    [ObservableProperty] private string _itemUsageLastUsed;
    [ObservableProperty] private string _itemAccountingWarnings;
    [ObservableProperty] private string _itemSourceEvidenceTitle;
    [ObservableProperty] private string _itemSourceEvidenceDetail;
    [ObservableProperty] private string _itemLocalChangesDetail;
    [ObservableProperty] private string _itemLocalChangesRevision;
    [ObservableProperty] private string _itemLocalChangesModified;
    [ObservableProperty] private string _itemSyncMappingDetail;
    [ObservableProperty] private string _itemNotesDetail;
    [ObservableProperty] private string _itemAttachmentsDetail;
    /// <summary>
    /// Only assignment through the generated SelectedCompanyFile property raises the change
    /// notification; writing this field directly leaves bound views stale.
    /// </summary>
    [ObservableProperty]
    private CompanyFileOptionViewModel _selectedCompanyFile;
    [ObservableProperty]
    private bool _isCompanyOpen;
    [ObservableProperty]
    private bool _isStartScreenVisible;
    [ObservableProperty] private string _startScreenStatus;
    /// <summary>
    /// The new-company inputs are held as bound text, so values such as the financial-year start
    /// are strings, not parsed dates.
    /// </summary>
    [ObservableProperty] private string _newCompanyOrganisationName;
    [ObservableProperty] private string _newCompanyCountryRegion;
    [ObservableProperty] private string _newCompanyBaseCurrency;
    [ObservableProperty] private string _newCompanyFinancialYearStart;
    [ObservableProperty] private string _newCompanyTaxModeRegion;
    [ObservableProperty] private string _newCompanyFileLocation;
    [ObservableProperty]
    private bool _isNewCompanySetupOpen;
}
