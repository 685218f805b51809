/*
 * Holds main-window UI state as fields marked [ObservableProperty], from which the
 * CommunityToolkit.Mvvm source generator builds public properties that raise change notifications
 * for bindings. The fields cover asset edit details, an asset workflow editor, an item detail
 * modal with tabs, filter text for the sales/purchase and report catalog lists, and item note and
 * overlay text. Every string starts empty, each flag starts false and the tab index starts at
 * zero.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Jalsavo.Contracts;
using Jalsavo.Domain;
using Jalsavo.Import.Qbo;
using Jalsavo.Integration.GardeVo;
using Jalsavo.Integration.Xero;
using Jalsavo.Persistence.Sqlite;
using Jalsavo.Reporting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;

namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Each generated property drops the leading underscore and capitalises the first letter, so
    /// _assetEditLocation becomes AssetEditLocation; assigning a value equal to the current one
    /// raises no change event.
    /// </summary>
    [ObservableProperty] private string _assetEditLocation = string.Empty;
    [ObservableProperty] private string _assetEditDepartment = string.Empty;
    [ObservableProperty] private string _assetEditCostCentre = string.Empty;
    [ObservableProperty] private string _assetEditSupplier = string.Empty;
    [ObservableProperty] private string _assetEditWarranty = string.Empty;
    [ObservableProperty] private string _assetEditSerialNumber = string.Empty;
    /// <summary>
    /// Starts false, so the workflow editor begins closed until something sets
    /// IsAssetWorkflowEditorOpen.
    /// </summary>
    [ObservableProperty] private bool _isAssetWorkflowEditorOpen;
    [ObservableProperty] private string _assetWorkflowKind = string.Empty;
    [ObservableProperty] private string _assetWorkflowTitle = string.Empty;
    [ObservableProperty] private string _assetWorkflowStatus = string.Empty;
    [ObservableProperty] private string _assetWorkflowEffectiveDate = string.Empty;
    [ObservableProperty] private string _assetWorkflowAssignedTo = string.Empty;
    [ObservableProperty] private string _assetWorkflowLocation = string.Empty;
    [ObservableProperty] private string _assetWorkflowDepartment = string.Empty;
    [ObservableProperty] private string _assetWorkflowCostCentre = string.Empty;
    [ObservableProperty] private string _assetWorkflowDepreciationMethod = string.Empty;
    /// <summary>
    /// Residual value, useful life, depreciation amount and disposal proceeds are held as strings,
    /// so any text can be assigned to them.
    /// </summary>
    [ObservableProperty] private string _assetWorkflowResidualValue = string.Empty;
    [ObservableProperty] private string _assetWorkflowUsefulLife = string.Empty;
    [ObservableProperty] private string _assetWorkflowDepreciationAmount = string.Empty;
    [ObservableProperty] private string _assetWorkflowDisposalProceeds = string.Empty;
    [ObservableProperty] private string _assetWorkflowDisposalReason = string.Empty;
    [ObservableProperty] private string _assetWorkflowNote = string.Empty;
    [ObservableProperty] private bool _isItemDetailModalOpen;
    /// <summary>
    /// Zero-based, so the default of 0 selects the first tab of the item detail modal.
    /// </summary>
    [ObservableProperty] private int _itemDetailSelectedTabIndex;
    /// <summary>
    /// The filter values start as empty strings.
    /// </summary>
    [ObservableProperty] private string _salesPurchaseStatusFilter = string.Empty;
    [ObservableProperty] private string _salesPurchaseCapabilityFilter = string.Empty;
    [ObservableProperty] private string _salesPurchaseMappingFilter = string.Empty;
    [ObservableProperty] private string _reportCatalogStatusFilter = string.Empty;
    [ObservableProperty] private string _reportCatalogHarnessFilter = string.Empty;
    /// <summary>
    /// The note and overlay code also start as empty strings.
    /// </summary>
    [ObservableProperty] private string _itemNoteText = string.Empty;
    [ObservableProperty] private string _itemOverlayCode = string.Empty;
}
