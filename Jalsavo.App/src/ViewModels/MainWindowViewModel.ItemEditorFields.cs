/*
 * Holds the item editor's state as observable fields. The CommunityToolkit.Mvvm source generator
 * turns each [ObservableProperty] field into a public property that raises change notification, so
 * bound views refresh when it is set; for example, _itemOverlayName becomes ItemOverlayName. No
 * logic lives here: other code of the view model reads and assigns these values.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Starts as "Item" rather than empty, so a new view model shows visible text instead of a
    /// blank.
    /// </summary>
    [ObservableProperty] private string _itemOverlayName = "Item";
    [ObservableProperty] private string _itemOverlayCategory = string.Empty;
    [ObservableProperty] private string _itemOverlayUnit = string.Empty;
    [ObservableProperty] private string _itemOverlaySku = string.Empty;
    [ObservableProperty] private string _itemOverlayBarcode = string.Empty;
    [ObservableProperty] private string _itemOverlaySalesDescription = string.Empty;
    [ObservableProperty] private string _itemOverlayPurchaseDescription = string.Empty;
    /// <summary>
    /// Prices are kept as raw text, not numbers; nothing here parses or checks them.
    /// </summary>
    [ObservableProperty] private string _itemOverlaySalesUnitPrice = string.Empty;
    [ObservableProperty] private string _itemOverlayPurchaseUnitPrice = string.Empty;
    [ObservableProperty] private string _itemOverlaySalesAccountCode = string.Empty;
    [ObservableProperty] private string _itemOverlayPurchaseAccountCode = string.Empty;
    [ObservableProperty] private string _itemOverlaySalesTaxType = string.Empty;
    [ObservableProperty] private string _itemOverlayPurchaseTaxType = string.Empty;
    [ObservableProperty] private string _itemOverlayInventoryAccountCode = string.Empty;
    [ObservableProperty] private string _itemOverlayCostOfGoodsSoldAccountCode = string.Empty;
    /// <summary>
    /// The sold, bought and tracked flags start true and the archived flag starts false.
    /// </summary>
    [ObservableProperty] private bool _itemOverlayIsSold = true;
    [ObservableProperty] private bool _itemOverlayIsBought = true;
    [ObservableProperty] private bool _itemOverlayIsTracked = true;
    [ObservableProperty] private bool _itemOverlayIsArchived;
    /// <summary>
    /// Starts false; nothing here sets it.
    /// </summary>
    [ObservableProperty] private bool _isItemEditMode;
    /// <summary>
    /// Title, subtitle and save label are plain stored strings, not values computed from the edit
    /// mode.
    /// </summary>
    [ObservableProperty] private string _itemEditorTitle = "Item";
    [ObservableProperty] private string _itemEditorSubtitle = "Item";
    [ObservableProperty] private string _itemEditorSaveLabel = "Save";
    /// <summary>
    /// Every status and display string starts empty until assigned.
    /// </summary>
    [ObservableProperty] private string _itemValidationStatus = string.Empty;
    [ObservableProperty] private string _itemReviewStatus = string.Empty;
    [ObservableProperty] private string _itemOverlayStatus = string.Empty;
    [ObservableProperty] private string _itemStatusDisplay = string.Empty;
    [ObservableProperty] private string _itemTypeDisplay = string.Empty;
    [ObservableProperty] private string _itemDescriptionDisplay = string.Empty;
    [ObservableProperty] private string _itemSalesUsageTitle = string.Empty;
    [ObservableProperty] private string _itemSalesUsageCount = string.Empty;
    [ObservableProperty] private string _itemSalesUsageAmount = string.Empty;
}
