/*
 * Holds the option state for simple reports and the dashboard filters on the main window view
 * model. The CommunityToolkit source generator turns each [ObservableProperty] field into a public
 * property that raises change notifications, so bound views see every edit. No methods are
 * declared here; each field simply starts at the default shown.
 */
using System;
using System.IO.Compression;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.Domain;
using Jalsavo.Contracts;
using Jalsavo.Import.GardeVo;
using Jalsavo.Import.Qbo;
using Jalsavo.Integration.GardeVo;
using Jalsavo.Integration.Xero;
using Jalsavo.Persistence.Sqlite;
using Avalonia.Platform.Storage;

namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The generated property drops the underscore and capitalizes the first letter, so this field
    /// is exposed as SimpleReportShowAccountCodes; renaming a field renames its property and breaks
    /// bindings to the old name.
    /// </summary>
    [ObservableProperty]
    private bool _simpleReportShowAccountCodes = true;

    [ObservableProperty]
    private bool _simpleReportShowZeroBalances;

    [ObservableProperty]
    private bool _simpleReportIncludeArchivedAccounts;

    [ObservableProperty]
    private bool _simpleReportShowMovementColumns = true;

    [ObservableProperty]
    private bool _simpleReportIncludeOpeningBalances = true;

    [ObservableProperty]
    private bool _simpleReportIncludeSystemJournals;

    [ObservableProperty]
    private bool _simpleReportIncludeReconciled = true;

    [ObservableProperty]
    private string _simpleReportTaxMode = SimpleReportTaxModes.Review;

    [ObservableProperty]
    private string _simpleReportTaxJurisdiction = SimpleReportTaxJurisdictions.Unspecified;

    /// <summary>
    /// Unlike the tax mode and jurisdiction, these string filters start as literal text rather than
    /// shared constants, so a value compared against them must match this spelling exactly.
    /// </summary>
    [ObservableProperty]
    private string _simpleReportTaxPeriod = "All imported periods";

    [ObservableProperty]
    private string _simpleReportTaxTypeFilter = "All";

    [ObservableProperty]
    private string _simpleReportTaxRateFilter = "All";

    [ObservableProperty]
    private string _simpleReportTaxScheme = "All";

    [ObservableProperty]
    private string _simpleReportTaxCurrency = "All";

    [ObservableProperty]
    private bool _simpleReportIncludeSalesInvoices = true;

    [ObservableProperty]
    private bool _simpleReportIncludePurchaseBills = true;

    [ObservableProperty]
    private bool _simpleReportIncludeCreditNotes = true;

    [ObservableProperty]
    private bool _simpleReportIncludeManualJournals = true;

    [ObservableProperty]
    private bool _simpleReportIncludeCashBasisAdjustments = true;

    [ObservableProperty]
    private bool _simpleReportIncludeZeroRatedTaxLines;

    [ObservableProperty]
    private bool _simpleReportIncludeImportedSourceEvidence;

    [ObservableProperty]
    private bool _simpleReportIncludeExceptions = true;

    [ObservableProperty]
    private string _simpleReportCashFlowMethod = SimpleReportCashFlowMethods.Indirect;

    [ObservableProperty]
    private string _simpleReportBankAccountFilter = "All";

    /// <summary>
    /// These dashboard strings have no initializer, so each starts as null until something assigns
    /// it.
    /// </summary>
    [ObservableProperty]
    private string _dashboardPeriod;

    /// <summary>
    /// Nullable so the bound date picker can hold no selected date.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? _dashboardAsAtDatePickerDate;

    [ObservableProperty]
    private string _dashboardActivityDateRange;

    [ObservableProperty]
    private string _dashboardActivityCategory;

    [ObservableProperty]
    private string _dashboardActivityTypeFilter;

    [ObservableProperty]
    private string _dashboardActivitySource;
}
